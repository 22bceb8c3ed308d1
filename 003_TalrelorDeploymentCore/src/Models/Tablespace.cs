/*
 * Queries an Oracle database's data files and free extents through SQL*Plus with the sys account.
 * Each file is grouped under its tablespace and bucketed by the drive letter its path starts with.
 * LoadTablespaces runs two queries in order: the usage query builds the tablespaces and their
 * files, then the free-space query fills in each file's free bytes by file id. The totals, whether
 * overall or per drive, are sums over those buckets. CreateDatafile numbers a new file one past
 * the highest number parsed from the loaded file names, has SQL*Plus create it, then reads just
 * that file back and adds it, so it relies on the tablespace having been loaded first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Talrelor.Deployment.Lib;
using Talrelor.Lib;

namespace Talrelor.Deployment.Core.Models
{
    /// <summary>
    /// Represents an Oracle Database Tablespace
    /// </summary>
    public class Tablespace
    {
        #region Private data

        /// <summary>
        /// List of Datafiles associated with this Tablespace
        /// </summary>
        private readonly Dictionary<char, List<Datafile>> _dataFiles;

        /// <summary>
        /// The backing store for the Name property
        /// </summary>
        private string _Name;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Tablespace"/> class.
        /// </summary>
        /// <param name="tablespaceName">Name of the tablespace.</param>
        public Tablespace(string tablespaceName)
        {
            // The map starts empty, so every total reads 0 and GetHighestDatafileNumber returns 0
            // until files are added.
            Name = tablespaceName;
            _dataFiles = new Dictionary<char, List<Datafile>>();
        }

        #region Public properties

        /// <summary>
        /// Gets the data_size for all datafiles belonging to this tablespace
        /// </summary>
        /// <value>The data size (in bytes)</value>
        public ulong DataSize
        {
            // Flattens the per-drive lists and sums each file's size in a ulong starting from 0.
            // The other totals below follow the same pattern over a different Datafile field.
            get { return _dataFiles.SelectMany(d => d.Value).Aggregate<Datafile, ulong>(0, (current, file) => current + file.SizeInBytes); }
        }

        /// <summary>
        /// Gets the free_space for all datafiles belonging to this tablespace
        /// </summary>
        /// <value>The free space (in bytes)</value>
        public ulong FreeSpace
        {
            // Sums the free bytes filled in by the second query in LoadTablespaces. A file with no
            // row in dba_free_space keeps whatever FreeSpace it was constructed with.
            get { return _dataFiles.SelectMany(d => d.Value).Aggregate<Datafile, ulong>(0, (current, file) => current + file.FreeSpace); }
        }

        /// <summary>
        /// Gets the maximum size for all datafiles belonging to this tablespace
        /// </summary>
        /// <value>The max size (in bytes)</value>
        public ulong MaxSize
        {
            // Sums each file's maxbytes as read from dba_data_files.
            get { return _dataFiles.SelectMany(d => d.Value).Aggregate<Datafile, ulong>(0, (current, file) => current + file.MaxSizeInBytes); }
        }

        /// <summary>
        /// Gets the maximum usable free space (max_size - data_size) for all datafiles belonging
        /// to this tablespace
        /// </summary>
        /// <value>The usable free space</value>
        public ulong MaxUsableFreeSpace
        {
            get
            {
                // Each file contributes its own MaxUsableFreeSpace as computed by Datafile, so
                // this is a plain sum of per-file values.
                return _dataFiles.SelectMany(d => d.Value).Aggregate<Datafile, ulong>(
                    0,
                    (current, file) => current + file.MaxUsableFreeSpace);
            }
        }

        /// <summary>
        /// Gets the name of the tablespace
        /// </summary>
        /// <value>The name of the tablespace</value>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Gets bytes usable by sql
        /// </summary>
        /// <value>The user bytes</value>
        public ulong UserBytes
        {
            // This is the value ToString prints under "Usable". It is a separate figure from
            // MaxUsableFreeSpace above.
            get { return _dataFiles.SelectMany(d => d.Value).Aggregate<Datafile, ulong>(0, (current, file) => current + file.UserBytes); }
        }

        #endregion

        /// <summary>
        /// Loads information for installed tablespaces
        /// </summary>
        /// <param name="oraSysUser">oracle sys user.</param>
        /// <param name="oraEncSysPw">encrypted sys password.</param>
        /// <returns>A list of tablespaces</returns>
        public static List<Tablespace> LoadTablespaces(string oraSysUser, string oraEncSysPw)
        {
            using (new LogFun())
            {
                var tablespaces = new List<Tablespace>();
                // Decrypted once and reused for both queries. CreateDatafile, by contrast,
                // receives the password already in plain form.
                string sysPw = Crypto.Decrypt(oraEncSysPw);
                // First pass, one row per data file. It must run before the free-space pass, which
                // can only attach values to files created here.
                SqlPlusResults results = LoadTablespaceUsageData(oraSysUser, sysPw);
                foreach (SqlPlusResult tablespaceResults in results)
                {
                    string tablespaceName = tablespaceResults["tablespace_name"];
                    // Tablespaces are matched case-insensitively, so rows for the same name in any
                    // casing collect under the first Tablespace created for it.
                    Tablespace tablespace = tablespaces.FirstOrDefault(t => string.Equals(t.Name, tablespaceName, StringComparison.CurrentCultureIgnoreCase));
                    if (tablespace == null)
                    {
                        tablespace = new Tablespace(tablespaceName);
                        tablespaces.Add(tablespace);
                    }

                    // add this datafile
                    var datafile = new Datafile
                                    {
                                        Filename = tablespaceResults["file_name"],
                                        FileId = uint.Parse(tablespaceResults["file_id"]),
                                        MaxSizeInBytes = ulong.Parse(tablespaceResults["maxbytes"]),
                                        UserBytes = ulong.Parse(tablespaceResults["user_bytes"]),
                                        SizeInBytes = ulong.Parse(tablespaceResults["bytes"])
                                    };
                    // AddDataFile files the entry under the drive letter taken from file_name, so
                    // file_name must be a rooted path. The Parse calls above throw on non-numeric
                    // column text.
                    tablespace.AddDataFile(datafile);
                }

                // Second pass: dba_free_space summed per tablespace and file. Files with no free
                // extents return no row and are left unchanged.
                results = LoadTablespaceFreeSpaceData(oraSysUser, sysPw);
                foreach (SqlPlusResult tablespaceFreeSpaceResults in results)
                {
                    // set free space for a datafile
                    string tablespaceName = tablespaceFreeSpaceResults["tablespace_name"];
                    Tablespace tablespace = tablespaces.FirstOrDefault(t => string.Equals(t.Name, tablespaceName, StringComparison.CurrentCultureIgnoreCase));
                    // A tablespace that appears only in the free-space output is logged and
                    // skipped rather than created.
                    if (tablespace == null)
                    {
                        Logger.Write(LogLevel.Info, Constants.LogArea, string.Format("Found tablespace {0} while reading free_space but not in master list", tablespaceName));
                        continue;
                    }

                    uint fileId = uint.Parse(tablespaceFreeSpaceResults["file_id"]);
                    // Searches for the file id across all drives of this tablespace.
                    Datafile datafile = tablespace.GetDataFileByFileId(fileId);
                    datafile.FreeSpace = ulong.Parse(tablespaceFreeSpaceResults["free_space"]);
                }

                Logger.Write(LogLevel.Info, Constants.LogArea, "----------------------------------- Tablespaces ------------------------------------");
                foreach (Tablespace tablespace in tablespaces)
                {
                    Logger.Debug(tablespace.ToString());
                    foreach (Datafile datafile in tablespace._dataFiles.SelectMany(filesOnDrive => filesOnDrive.Value))
                    {
                        Logger.Debug(datafile.ToString());
                    }
                }

                return tablespaces;
            }
        }

        /// <summary>
        /// Converts this instance to a string
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Counts files across all drives. "Usable" in the text is UserBytes, not
            // MaxUsableFreeSpace.
            int totalFiles = _dataFiles.SelectMany(d => d.Value).Count();
            return string.Format("{0}: Size {1} Max {2} Usable {3} Free {4} {5} datafiles", Name,
                DataSize, MaxSize, UserBytes, FreeSpace, totalFiles);
        }

        /// <summary>
        /// Creates the datafile
        /// </summary>
        /// <param name="driveLetter">The drive letter</param>
        /// <param name="oraSysUser">oracle sys user.</param>
        /// <param name="oraSysPw">sys password.</param>
        public void CreateDatafile(string driveLetter, string oraSysUser, string oraSysPw)
        {
            using (new LogFun(driveLetter))
            {
                // Example: loaded files USERS001.DBF and USERS004.DBF give 4, so the new file is
                // number 5. With nothing loaded, it is number 1.
                int nextDataFileNumber = GetHighestDatafileNumber() + 1;
                // The read-back below filters on this name, so it must equal the path the
                // generated SQL creates. A mismatch returns no rows and nothing is added.
                string datafileName = MakeDatafileName(driveLetter, Name, nextDataFileNumber);
                string sql = DatabaseUtils.GenerateSqlToCreateDatafile(driveLetter, Name, nextDataFileNumber, "400M");
                string fullScript = SqlPlusUtils.AddSqlScriptHeader(sql);
                // Runs the create script with the password exactly as given, without decrypting
                // it.
                SqlPlusUtils.LaunchSqlScript(fullScript, oraSysUser, oraSysPw, true);

                // now read the Tablespace data back in again and reset our Datafiles
                SqlPlusResults results = LoadTablespaceUsageData(oraSysUser, oraSysPw, datafile: datafileName);
                // Rows for the new file are appended to the existing per-drive lists; files
                // already held are left as they are.
                foreach (SqlPlusResult tablespaceResults in results)
                {
                    var datafile = new Datafile
                    {
                        Filename = tablespaceResults["file_name"],
                        FileId = uint.Parse(tablespaceResults["file_id"]),
                        MaxSizeInBytes = ulong.Parse(tablespaceResults["maxbytes"]),
                        UserBytes = ulong.Parse(tablespaceResults["user_bytes"]),
                        SizeInBytes = ulong.Parse(tablespaceResults["bytes"])
                    };

                    // load free space for this Datafile
                    SqlPlusResults datafileResults = LoadTablespaceFreeSpaceData(oraSysUser, oraSysPw, datafile.FileId);
                    // With the file_id filter and the group by, at most one row comes back. If
                    // none does, FreeSpace is not set.
                    foreach (SqlPlusResult tablespaceFreeSpaceResults in datafileResults)
                    {
                        // set free space for this data file
                        datafile.FreeSpace = ulong.Parse(tablespaceFreeSpaceResults["free_space"]);
                    }

                    AddDataFile(datafile);
                }
            }
        }

        /// <summary>
        /// Retrieves the total size for datafiles on the given drive
        /// </summary>
        /// <param name="driveLetter">The drive letter</param>
        /// <returns>The datafiles size in bytes</returns>
        public ulong DataSizeForDisk(char driveLetter)
        {
            using (new LogFun(driveLetter))
            {
                // Keys are the exact first character of each file path, so the lookup is
                // case-sensitive: 'e' does not find files stored under 'E'. A drive with no files
                // gives 0.
                if (!_dataFiles.ContainsKey(driveLetter))
                {
                    return 0;
                }

                ulong totalSize = _dataFiles[driveLetter].Aggregate<Datafile, ulong>(0, (current, file) => current + file.SizeInBytes);
                return totalSize;
            }
        }

        /// <summary>
        /// Retrieves the total maximum for datafiles on the given drive
        /// </summary>
        /// <param name="driveLetter">The drive letter</param>
        /// <returns>The datafiles size in bytes</returns>
        public ulong MaxSizeForDisk(char driveLetter)
        {
            using (new LogFun(driveLetter))
            {
                // Same drive-key rule as DataSizeForDisk, summing maxbytes instead of current
                // size.
                if (!_dataFiles.ContainsKey(driveLetter))
                {
                    return 0;
                }

                ulong totalSize = _dataFiles[driveLetter].Aggregate<Datafile, ulong>(0, (current, file) => current + file.MaxSizeInBytes);
                return totalSize;
            }
        }

        /// <summary>
        /// Gets the datafiles max usable free space for the given drive.
        /// </summary>
        /// <param name="driveLetter">The drive letter</param>
        /// <returns>The max usable free space size in bytes</returns>
        public ulong MaxUsableFreeSpaceForDisk(char driveLetter)
        {
            using (new LogFun(driveLetter))
            {
                // Same drive-key rule, summing each file's MaxUsableFreeSpace.
                if (!_dataFiles.ContainsKey(driveLetter))
                {
                    return 0;
                }

                ulong totalSize = _dataFiles[driveLetter].Aggregate<Datafile, ulong>(
                    0,
                    (current, file) => current + file.MaxUsableFreeSpace);
                return totalSize;
            }
        }

        #region Private methods

        /// <summary>
        /// Makes the name of the datafile
        /// </summary>
        /// <param name="driveLetter">The drive letter, without colon.</param>
        /// <param name="tablespaceName">Name of the tablespace.</param>
        /// <param name="fileNumber">The file number.</param>
        /// <returns>The file name</returns>
        internal static string MakeDatafileName(string driveLetter, string tablespaceName, int fileNumber)
        {
            using (new LogFun(driveLetter, tablespaceName, fileNumber))
            {
                // Example: drive "E", tablespace "USERS" and number 7 give
                // E:\talrelor\oracle\oradata\UNIFI\USERS007.DBF.
                string datapath = string.Format(@"{0}:\talrelor\oracle\oradata\UNIFI\", driveLetter);
                // D3 pads the number to at least three digits; numbers above 999 simply print
                // longer.
                string filename = string.Format("{0}{1:D3}.DBF", tablespaceName, fileNumber);
                return Path.Combine(datapath, filename);
            }
        }

        /// <summary>
        /// Loads the free space information for the tablespaces, optionally for a given datafile
        /// </summary>
        /// <param name="oraSysUser">oracle sys user.</param>
        /// <param name="oraSysPw">sys password.</param>
        /// <param name="fileId">the optional datafile id</param>
        /// <returns>List of results from running the query</returns>
        private static SqlPlusResults LoadTablespaceFreeSpaceData(string oraSysUser, string oraSysPw, uint? fileId = null)
        {
            using (new LogFun())
            {
                // Each fragment ends in a space so the pieces join into valid SQL. The optional
                // where clause has to come before the group by.
                var query = "select tablespace_name, file_id, sum(bytes) free_space from dba_free_space ";
                if (fileId != null)
                {
                    // The id is an unsigned integer, so it is formatted straight into the query
                    // text.
                    var fileIdClause = string.Format("where file_id = {0} ", fileId.Value);
                    query += fileIdClause;
                }

                query += "group by TABLESPACE_NAME, FILE_ID order by TABLESPACE_NAME, FILE_ID;";

                string fullScript = SqlPlusUtils.AddSqlScriptHeader(query);

                string rawOutput = SqlPlusUtils.LaunchSqlScript(fullScript, oraSysUser, oraSysPw, true);
                // These names are the keys callers use to index each result row, in the order the
                // query selects them.
                var results = new SqlPlusResults(
                    rawOutput, 
                    new[] { "tablespace_name", "file_id", "free_space" });
                return results;
            }
        }

        /// <summary>
        /// Loads the tablespace usage data.
        /// </summary>
        /// <param name="oraSysUser">oracle sys user.</param>
        /// <param name="oraSysPw">sys password.</param>
        /// <param name="datafile">The Name of the datafile to filter.</param>
        /// <returns>List of results from running the query</returns>
        public static SqlPlusResults LoadTablespaceUsageData(string oraSysUser, string oraSysPw, string datafile = null)
        {
            using (new LogFun())
            {
                string query = "select tablespace_name, file_name, file_id, maxbytes, user_bytes, bytes from dba_data_files";
                if (!string.IsNullOrEmpty(datafile))
                {
                    // Upper-cases the name and doubles single quotes so it forms a valid SQL
                    // string literal. The comparison is exact, so only a stored name in upper case
                    // matches.
                    query += string.Format(" where file_name='{0}'", datafile.ToUpper().Replace("'", "''"));
                }

                // Sorting by tablespace keeps each tablespace's rows together in the output.
                query += " order by tablespace_name;";

                string fullScript = SqlPlusUtils.AddSqlScriptHeader(query);
                string rawOutput = SqlPlusUtils.LaunchSqlScript(fullScript, oraSysUser, oraSysPw, true);
                var results = new SqlPlusResults(
                    rawOutput,
                    new[] { "tablespace_name", "file_name", "file_id", "maxbytes", "user_bytes", "bytes" });
                return results;
            }
        }

        /// <summary>
        /// Adds the data file with the Tablespace
        /// </summary>
        /// <param name="datafile">The datafile to add.</param>
        private void AddDataFile(Datafile datafile)
        {
            // For "E:\...\X.DBF" the root is "E:\", so the key is 'E'. A relative path gives an
            // empty root, and indexing [0] throws.
            char driveLetter = Path.GetPathRoot(datafile.Filename)[0];
            List<Datafile> datafilesOnDrive;
            if (!_dataFiles.TryGetValue(driveLetter, out datafilesOnDrive))
            {
                datafilesOnDrive = new List<Datafile>();
                _dataFiles.Add(driveLetter, datafilesOnDrive);
            }

            // There is no duplicate check: adding the same file twice lists it twice and counts it
            // twice in every total.
            datafilesOnDrive.Add(datafile);
            Logger.Debug(string.Format("Tablespace {0}: datafile added {1}", Name, datafile.Filename));
        }

        /// <summary>
        /// Gets the a DataFile with the given fileId.
        /// </summary>
        /// <param name="fileId">The file id</param>
        /// <returns>The data file</returns>
        private Datafile GetDataFileByFileId(uint fileId)
        {
            // Returns null when no held file has this id.
            Datafile datafile = _dataFiles
                .SelectMany(d => d.Value)
                .FirstOrDefault(df => df.FileId == fileId);

            return datafile;
        }

        /// <summary>
        /// Gets the highest datafile number associated with the tablespace name.
        /// </summary>
        /// <returns>The max datafile number</returns>
        private int GetHighestDatafileNumber()
        {
            using (new LogFun())
            {
                // Starting at 0 means a tablespace with no files yields 0, so the next file is
                // number 1.
                int maxFileNumber = 0;
                foreach (Datafile datafile in _dataFiles.SelectMany(drDataFils => drDataFils.Value))
                {
                    // Strips the upper-cased tablespace name from the file name, so USERS007 with
                    // Name "users" leaves "007", which parses as 7. Replace is case-sensitive, so
                    // any leftover non-digit text makes int.Parse throw.
                    string fileNumberStr = Path.GetFileNameWithoutExtension(datafile.Filename).Replace(Name.ToUpper(), string.Empty);
                    int fileNumber = int.Parse(fileNumberStr);
                    maxFileNumber = Math.Max(maxFileNumber, fileNumber);
                    Logger.Write(LogLevel.Info, Constants.LogArea, string.Format("File {0} fileNumber {1}, currentFileNumber {2} max {3}", datafile.Filename, fileNumberStr, fileNumber, maxFileNumber));
                }

                Logger.Debug(string.Format("Highest file number for tablespace is {0}", maxFileNumber));
                return maxFileNumber;
            }
        }

        #endregion
    }
}
