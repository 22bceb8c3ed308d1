/*
 * Exports two Oracle schemas with Data Pump's expdp into a single dump or numbered, size-capped
 * chunk files, then writes an info file describing the export; later it rebuilds the schemas from
 * that info file with impdp in several stages. Both ExportDatabase and ImportDatabase first map
 * the dump folder to a fixed Oracle directory object and run Data Pump under a scoped
 * import/export user. The static isChunkingEnabled flag is state they share: export sets it by
 * reading ChunkSize, import sets it from the loaded info file, and both then build the dump file
 * name from it. IsValidImportExportPath checks whether a chosen folder can be reached by the
 * database service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Xml.Linq;

using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Core.Models;
using Talrelor.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// All members are static, so the chunking flag and the cached UNC setting are shared by every
    /// caller in the process.
    /// </summary>
    public class DatabaseImportExport
    {
        /// <summary>
        /// Data Pump name filter that is appended after "exclude=user," in both the metadata-only
        /// and data-only imports, so the listed indexes are never recreated from the dump. The
        /// backslash-escaped quotes keep the inner double quotes intact through command-line
        /// parsing, so impdp receives the IN list as one quoted filter.
        /// </summary>
        private const string BadIndex = @"INDEX:\""IN (\'UDFCOMP_XMLDATA_XMLINDEX\',\'WAMUDFCOMP_XMLDATA_XMLINDEX\',\'WAMCOMMON_XMLINDEX\',\'FTS_CON_ITEMSIGNATURE\',\'FTS_CON_COMMENT\')\""";

        /// <summary>
        /// Line separator used when several sqlplus statements are joined into one script.
        /// </summary>
        private const string Crlf = "\r\n";

        //
        // Oracle user used for exporting database.
        //
        private const string ExportUsername = "unifi_export_user";

        //
        // Oracle user used for importing database.
        //
        private const string ImportUsername = "unifi_import_user";

        //
        // Oracle directory name created for export/import operations.
        //
        private const string SqlDirName = "unifi_temp_dir";

        /// <summary>
        /// Null until AllowUNCPaths is first read; after that the cached value is returned and
        /// later edits to the config are not seen.
        /// </summary>
        private static bool? _allowUNCPaths;

        /// <summary>
        /// Written by the ChunkSize getter during export and by ImportDatabase during import, and
        /// read afterwards to choose between single-file and chunked dump names.
        /// </summary>
        private static bool isChunkingEnabled { get; set; }

        /// <summary>
        /// Reading this property has a side effect: it also resets and then sets isChunkingEnabled,
        /// so the flag is only meaningful after ChunkSize has been read.
        /// </summary>
        public static int ChunkSize
        {
            get
            {
                // Reset first so that every path through the getter leaves the flag false unless a
                // positive size is found.
                isChunkingEnabled = false;

                string chunkSizeString = ConfigurationManager.AppSettings["ExportChunkSizeInGigabytes"];
                int chunkSize = 0;
                // A missing key gives null, which TryParse rejects, so it falls through to the
                // error log and 0. For example "4" returns 4 and turns chunking on, while "0" or
                // "-2" returns 0 with chunking off.
                if (int.TryParse(chunkSizeString, out chunkSize))
                {
                    if (chunkSize <= 0)
                    {
                        Logger.Info("Export chunking disabled.");
                        return 0;
                    }

                    isChunkingEnabled = true;
                    return chunkSize;
                }

                Logger.Error("ExportChunkSizeInGigabytes is not formatted correctly.  Setting to default of no export chunking.");
                return 0;
            }
        }

        public static bool AllowUNCPaths
        {
            get
            {
                if (!_allowUNCPaths.HasValue)
                {
                    string allowUNCPathsString = ConfigurationManager.AppSettings["EnableUNCPaths"];
                    // Only the text "true", in any letter case, enables UNC paths; a missing,
                    // empty or any other value disables them.
                    if (!string.IsNullOrEmpty(allowUNCPathsString) && allowUNCPathsString.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _allowUNCPaths = true;
                    }
                    else
                    {
                        _allowUNCPaths = false;
                    }
                }

                return _allowUNCPaths.Value;
            }
        }

        /// <summary>
        /// Drops both the folder and the extension and appends the %u token, which Data Pump uses
        /// to number each chunk file. For example "D:\Exp\site.udbx" becomes "site%u"; callers then
        /// add ".DMP" to get "site%u.DMP".
        /// </summary>
        private static string GetChunkFileName(string unchunkedFileName)
        {
            string newName = Path.GetFileNameWithoutExtension(unchunkedFileName) + "%u";
            return newName;
        }

        /// <summary>
        /// targetFile is the path of the info file that is written at the end; the dump is placed
        /// beside it with the same base name and a .DMP extension. The optional handler receives
        /// the output of the export user setup, the segment check and expdp.
        /// </summary>
        public static void ExportDatabase(string targetFile, string unifiUser, string unifiPwdEncrypted, string oraUser, string oraPwdEncrypted, DataReceivedEventHandler handler = null)
        {
            string directory = Path.GetDirectoryName(targetFile);
            // Path.GetDirectoryName returns null for a root path such as "C:\", which leaves no
            // folder to hold the dump.
            if (directory == null)
            {
                throw new Exception("Invalid target file name: " + targetFile);
            }

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory); //Create the export target directory if it doesn't exist.
            }

            string oraPwd = string.Empty;
            if (!string.IsNullOrEmpty(oraPwdEncrypted))
            {
                oraPwd = Crypto.Decrypt(oraPwdEncrypted);
            }

            // Maps the dump folder to the fixed directory object name, because expdp writes only
            // into Oracle directory objects, not raw paths.
            DatabaseUtils.CreateOracleImportExportDirectory(oraUser, oraPwd, SqlDirName, directory);

            List<ExportFile> ExportedfileList = new List<ExportFile>();

            ulong totalSize;
            int totalNumberOfFiles = 0;
            // Must be read before isChunkingEnabled is tested below, since this getter is what
            // sets the flag.
            int chunkSize = ChunkSize;

            //
            // Set default export file output, but modify it based on whether the export is a chunked export or not.
            //
            string exportFileName = Path.GetFileName(targetFile);
            if (isChunkingEnabled)
            {
                exportFileName = GetChunkFileName(targetFile);
            }
            // Example: for "D:\Exp\site.udbx" a single-file export writes "site.DMP", and a
            // chunked export writes "site%u.DMP".
            exportFileName = Path.ChangeExtension(exportFileName, ".DMP");

            //
            // First, create the import/export user "unifi_export_user", and grant it 
            // permissions to export the "everest", and "watersunifi1" schemas.
            //
            using (var exportUser = new OracleImportExportUser(ExportUsername, oraUser, oraPwdEncrypted, SqlDirName, false, handler))
            {
                // Runs before expdp so that the table already has a storage segment when it is
                // exported.
                CreateExtentForSlbOptmizationDetail(oraUser, oraPwd, handler);

                Logger.Info("Export dump filename: {0}", exportFileName);

                //
                // Use the expdp command, which is pre-installed with Oracle Server.
                //
                //Example: expdp unifi_export_user/<password> DIRECTORY=unifi_temp_dir dumpfile=user_exp.dmp schemas=EVEREST,WATERSUNIFI1
                //
                var oraHome = DatabaseUtils.GetOracleHome();
                var impExpCmd = Path.Combine(oraHome, @"bin\expdp.exe");

                string fileSize = string.Empty;
                // With ChunkSize 4 the argument becomes " FILESIZE=4G", so expdp begins a new
                // numbered file each time 4 GB is reached.
                if (isChunkingEnabled)
                {
                    Logger.Info("Export File Chunking Enabled, file size: {0}", chunkSize);
                    fileSize = string.Format(" FILESIZE={0}G", chunkSize);
                }

                // Exports both schemas into the mapped directory and leaves out optimizer
                // statistics. Any non-zero exit code stops the export before the info file is
                // written.
                var impExpArgs = string.Format("{0}/{1} DIRECTORY={2} dumpfile={3}{4} EXCLUDE=STATISTICS schemas=EVEREST,WATERSUNIFI1", ExportUsername, exportUser.Password, SqlDirName, exportFileName, fileSize);
                string outputMsg;
                var result = ProcessUtils.LaunchAppAndWait(impExpCmd, string.Empty, impExpArgs, out outputMsg, handler);
                if (result != 0)
                {
                    throw new Exception("ERROR: The export process failed.");
                }
            }

            //
            // If it is chunked export, Aggregate total data files size so that it can used for validating the imported chunked files.
            //
            string exportedFilePath = Path.Combine(directory, exportFileName);
            if (isChunkingEnabled)
            {
                Logger.Info("Calculating aggregate export dump size.");
                try
                {
                    // Recovers the root name for the glob: "site%u.DMP" becomes "site.DMP" and
                    // then "site", giving the pattern "site*.DMP", which matches every numbered
                    // chunk.
                    var assumedRootFile = exportFileName.Replace("%u", "");
                    assumedRootFile = Path.GetFileNameWithoutExtension(assumedRootFile);
                    var exportedFilesList = Directory.GetFiles(directory, assumedRootFile + "*.DMP");

                    ulong filesSize = 0;

                    foreach (var exportedfile in exportedFilesList)
                    {
                        ulong size = Convert.ToUInt64(new FileInfo(exportedfile).Length);
                        filesSize += size;
                        Logger.Info("Export File Chunk: {0}, Size: {1}", exportedfile, size);
                        // Each chunk's name and byte size are recorded in the info file so that a
                        // later import can check the chunk set.
                        ExportedfileList.Add(new ExportFile() { FileName = Path.GetFileName(exportedfile), FileSize = size });
                        totalNumberOfFiles++;
                    }

                    totalSize = filesSize;
                    Logger.Info("Total number of export files: {0}", totalNumberOfFiles);
                }
                catch (Exception)
                {
                    // Any failure while listing or measuring the chunks is logged and rethrown as
                    // a general export failure, and the info file is not saved.
                    Logger.Error("Aggregating total dump files size failed.");
                    throw new Exception("ERROR: The export process failed.");
                }
            }
            else
            {
                // In single-file mode only the one dump is measured, and ExportFileList stays
                // empty.
                totalSize = Convert.ToUInt64(new FileInfo(exportedFilePath).Length);
            }


            InstallationSummaryLog.WriteLog("Database exported.  Size=" + StringFormatter.FormatSizeString(totalSize));
            // Save Export Status information to .Udbx file.
            var install = new InstallationRegistrar();
            var driveLetter = PathUtils.GetDrive(install.InstallDir);
            var ExportInfo = new DatabaseExportInfoModel()
            {
                UnifiUser = unifiUser,
                UnifiPwd = unifiPwdEncrypted,
                ExportSize = Convert.ToInt64(totalSize),
                InstallData = install.GetInstallData(),
                ExportType = DatabaseExportInfoModel.UpgradeType.Migration,
                DBType = install.DbType == "WKG" ? DatabaseExportInfoModel.DatabaseType.Workgroup : DatabaseExportInfoModel.DatabaseType.Enterprise,
                InstallDrive = driveLetter,
                ExportFileList = ExportedfileList
            };

            // Save Instrument_Builder to .udbx file
            string json = "";
            XDocument xdoc = DeploymentHelper.GetInstrumentBuilder(out json);
            // When no document is returned, InstrumentBuilder stays unset in the saved info.
            if (xdoc != null) { ExportInfo.InstrumentBuilder = xdoc.Root; }

            // Save data file sizes to .udbx file
            ExportInfo.DataSizes = new TableSpaceSizeData()
            {
                SelralinBlob = DatabaseUtils.GetTableSpaceSize(oraUser, oraPwd, "WATBLOB"),
                SelralinData = DatabaseUtils.GetTableSpaceSize(oraUser, oraPwd, "WATDATA"),
                SelralinIndex = DatabaseUtils.GetTableSpaceSize(oraUser, oraPwd, "WATINDEX"),
                SelralinStreamBlob = DatabaseUtils.GetTableSpaceSize(oraUser, oraPwd, "WATSTREAMBLOB"),
            };

            // Saved last, so an info file exists only after the dump has been written and measured
            // without an error.
            ExportInfo.Save(targetFile);
            InstallationSummaryLog.WriteLog("File saved: " + targetFile);
        }

        /// <summary>
        /// Rebuilds both schemas from the dump next to udbxFile. The order of steps is significant:
        /// existing users are dropped, users are imported, grants are given, then the metadata is
        /// imported, constraints are disabled, the data is loaded, and finally constraints and
        /// storage settings are restored.
        /// </summary>
        public static void ImportDatabase(string udbxFile, string oraUser, string oraPwdEncrypted)
        {
            using (new LogFun(udbxFile))
            {
                var exportInfo = DatabaseExportInfoModel.Load(udbxFile);
                var directory = Path.GetDirectoryName(udbxFile);
                string dumpfile = Path.ChangeExtension(udbxFile, ".DMP");

                // The flag comes from the info file, not from the config, so an import follows the
                // way the dump was written.
                isChunkingEnabled = exportInfo.isChunked();
                if (!isChunkingEnabled)
                {
                    Logger.Info("Single import file detected.");
                    if (!File.Exists(dumpfile))
                    {
                        throw new FileNotFoundException(dumpfile);
                    }
                    // Existence is checked on the full path, but impdp is given only the file
                    // name, because it resolves files inside the mapped directory object.
                    dumpfile = Path.GetFileName(dumpfile);
                }
                else
                {
                    exportInfo.ValidateChunkedDmpFiles(Path.GetDirectoryName(udbxFile));
                    // Produces the same "name%u.DMP" pattern that export used, so impdp reads
                    // every numbered chunk.
                    dumpfile = GetChunkFileName(udbxFile);
                    dumpfile = Path.ChangeExtension(dumpfile, ".DMP");
                    Logger.Info("Import file has chunking enabled, dump file name set to: {0}", dumpfile);
                }

                string oraPwd = string.Empty;
                if (!string.IsNullOrEmpty(oraPwdEncrypted))
                {
                    oraPwd = Crypto.Decrypt(oraPwdEncrypted); 
                }
                //
                // Remove everest and watersunifi1 users
                //
                var oraCmd = "drop user everest cascade;" + Crlf +
                             "drop user watersunifi1 cascade;" + Crlf;

                //Example: sqlplus System/<password> @copy_import_db.sql
                oraCmd = SqlPlusUtils.AddSqlScriptHeader(oraCmd, ScriptOptions.SuppressShowErrors | ScriptOptions.TermExitWithStatus);
                SqlPlusUtils.LaunchSqlScript(oraCmd, oraUser, oraPwd);

                DatabaseUtils.CreateOracleImportExportDirectory(oraUser, oraPwd, SqlDirName, directory);

                //
                // First, create the import/export user "unifi_import_user", and grant it 
                // permissions to import the "everest", and "watersunifi1" schemas.
                //
                using (var importUser = new OracleImportExportUser(ImportUsername, oraUser, oraPwdEncrypted, SqlDirName, false))
                {
                    var oraHome = DatabaseUtils.GetOracleHome();
                    var imp = Path.Combine(oraHome, @"bin\impdp.exe");
                    // The first pass, include=user, recreates only the user accounts. Parallelism
                    // equals the processor count, for example parallel=8 on an 8-core machine.
                    var impArgs = string.Format("{0}/{1} DIRECTORY={2} NOLOGFILE=Y dumpfile={3} parallel={4} schemas=EVEREST,WATERSUNIFI1 include=user", ImportUsername, importUser.Password, SqlDirName, dumpfile, Environment.ProcessorCount);

                    var result = ProcessUtils.LaunchAppAndWait(imp, impArgs);
                    if (result != 0)
                    {
                        throw new Exception("ERROR: The import of the EVEREST user failed.");
                    }

                    // Grants access to the text-search, crypto and lock packages after the users
                    // exist again, before their objects are imported, because the cascade drop
                    // removed any earlier grants.
                    SqlPlusUtils.LaunchSqlScript(@"
grant EXECUTE on CTXSYS.CTX_DDL to EVEREST;
grant EXECUTE on CTXSYS.CTX_DOC to EVEREST;
grant EXECUTE on SYS.DBMS_CRYPTO to EVEREST;
grant EXECUTE on SYS.DBMS_LOCK to EVEREST;", oraUser, oraPwd);

                    //
                    // Clear the cached database login credentials after the EVEREST
                    // user account is imported to avoid invalid database login attempts.
                    //
                    DatabaseUtils.ClearCachedDbPassword();

                    // The second pass creates tables and other objects without rows. It excludes
                    // the users already created and the indexes named in BadIndex.
                    impArgs = string.Format("{0}/{1} DIRECTORY={2} NOLOGFILE=Y dumpfile={3} parallel={4} content=metadata_only schemas=EVEREST,WATERSUNIFI1 exclude=user,{5}", ImportUsername, importUser.Password, SqlDirName, dumpfile, Environment.ProcessorCount, BadIndex);

                    result = ProcessUtils.LaunchAppAndWait(imp, impArgs);
                    if (result != 0)
                    {
                        throw new Exception("ERROR: The schema import process failed.");
                    }

                    // Constraints are disabled after the metadata pass has created them and before
                    // any rows are loaded.
                    SetContraintStatus(oraUser, oraPwd, false);

                    // Set LOB CACHING=NO and Logging for larger table con_itemstreamblob
                    SetLobStorageForTable(oraUser, oraPwd, "con_itemstreamblob", "NOCACHE NOLOGGING NOCOMPRESS");

                    // Remembers the original mode so that it can be switched back only if it had
                    // been on before.
                    var archiveLogMode = false;
                    if (IsArchiveLogModeEnabled(oraUser, oraPwd))
                    {
                        archiveLogMode = true;
                        // This restarts the database, so every open session is ended.
                        SetArchiveLogMode(oraUser, oraPwd, false);
                    }

                    //
                    // Now do the data only import. This is done in a separate step so that the foreign key
                    // constraints can be handled correctly.
                    //
                    impArgs = string.Format("{0}/{1} DIRECTORY={2} NOLOGFILE=Y dumpfile={3} parallel={4} content=data_only schemas=EVEREST,WATERSUNIFI1 exclude=user,{5}", ImportUsername, importUser.Password, SqlDirName, dumpfile, Environment.ProcessorCount, BadIndex);

                    result = ProcessUtils.LaunchAppAndWait(imp, impArgs);
                    if (result != 0)
                    {
                        if (archiveLogMode)
                            SetArchiveLogMode(oraUser, oraPwd, true);
                        SetContraintStatus(oraUser, oraPwd, true);
                        SetLobStorageForTable(oraUser, oraPwd, "con_itemstreamblob", "CACHE LOGGING");
                        throw new Exception("ERROR: The data import process failed.");
                    }

                    // Primary keys are enabled first and foreign keys after them, once all rows
                    // are present.
                    SetContraintStatus(oraUser, oraPwd, true);

                    // Set LOB CACHING=YES and Logging for larger table con_itemstreamblob
                    SetLobStorageForTable(oraUser, oraPwd, "con_itemstreamblob", "CACHE LOGGING");

                    // Turns archive logging back on only when it had been on before the import.
                    if (archiveLogMode)
                        SetArchiveLogMode(oraUser, oraPwd, true);

                    InstallationSummaryLog.WriteLog("Imported Database from: " + directory);
                }
            }
        }

        //
        // Verification Methods
        //
        public delegate void ValidationAction(string s, params object[] args);

        /// <summary>
        /// Checks run in order, and the first failure reports the matching resource message
        /// together with the path through action, then returns false. A path passes only if it is
        /// non-empty, well-formed, not a forbidden UNC or mapped network drive, and has no spaces,
        /// tabs or newlines.
        /// </summary>
        public static bool IsValidImportExportPath(string path, ValidationAction action = null)
        {
            if (String.IsNullOrEmpty(path))
            {
                if (action != null)
                    action(Resources.DatabaseImportExportFile_ValidateFile_StringEmpty, path);
                return false;
            }

            //check if this is a valid path
            if (!PathUtils.IsValidPath(path)) //not path
            {
                if (action != null)
                    action(Resources.DatabaseImportExportFile_ValidateFile_File_not_well_formed, path);
                return false;
            }

            else if (path.StartsWith(@"\\"))  //if this is UNC path
            {
                //Allow UNC paths only if the Oracle service is running under the user's account.
                //Windows shared folders require network credentials that get lost when running under a 
                //System account such as LocalService, NetworkService, or System accounts.
                if (AllowUNCPaths)
                {
                    // Check the Oracle service account to see if it is running under a valid user account
                    SelectQuery wquery = new SelectQuery(string.Format("select startname from Win32_Service where name = '{0}'", "OracleServiceUNIFI"));
                    // Reads the logon account of the service named "OracleServiceUNIFI". If no
                    // service has that name, the loop runs zero times and the UNC path passes this
                    // check.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wquery))
                    {
                        //Check to see if it is running under system accounts such as NetworkService, LocalSystem, or LocalService
                        foreach (var serviceRunAccount in searcher.Get().Cast<ManagementObject>().Select(service => service["startname"]))
                        {
                            Logger.Info("OracleServiceUNIFI is running with the following user: " + serviceRunAccount);
                            // The NetworkService account is reported with a domain prefix, so it
                            // is matched with Contains, while LocalSystem and LocalService are
                            // matched exactly.
                            if (serviceRunAccount.Equals("LocalSystem") || serviceRunAccount.ToString().Contains("NetworkService") || serviceRunAccount.Equals("LocalService"))
                            {
                                if (action != null)
                                    action(Resources.DatabaseImportExportFile_ValidateFile_UNC_path, path);
                                return false;
                            }
                        }
                    }
                }
                else 
                {
                    // With UNC paths disabled in the config, every path beginning with a double
                    // backslash is rejected.
                    if (action != null)
                        action(Resources.DatabaseImportExportFile_ValidateFile_UNC_path, path);
                    return false;
                }
            }

            // Only drive-letter paths reach this check. A UNC path that passed the service check
            // goes straight on to the whitespace test.
            if (!path.StartsWith(@"\\"))
            {
                //not a network drive
                var pathRoot = Path.GetPathRoot(path);
                // For "E:\Exports" the root is "E:\"; if that letter is mapped to a network share,
                // the path is rejected.
                var driveInfo = new DriveInfo(pathRoot);

                if (driveInfo.DriveType == DriveType.Network) //mapped network drive
                {
                    if (action != null)
                        action(Resources.DatabaseImportExportFile_ValidateFile_Mapped_Drive_path, path);
                    return false;
                }
            }

            //the Oracle script ".ora" file did not support white spaces
            if (path.Contains(" ") || path.Contains("\t") || path.Contains("\n"))
            {
                if (action != null)
                    action(Resources.DatabaseImportExportFile_ValidateFile_InvalidPath, path);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first export to oracle directory file
        /// may randomly hit an issue SP2-0497
        /// argues [DBA_SEGMENTS] is a view, it is not possible to allocate storage within it.
        /// </summary>
        private static void CreateExtentForSlbOptmizationDetail(string oraUser, string oraPwd, DataReceivedEventHandler handler = null)
        {
            // A count of 0 means the table has no storage segment yet. uint.Parse throws if the
            // first result line is not a number.
            string cmd = @"SELECT count(*) FROM dba_segments WHERE owner='EVEREST' AND segment_name = 'SLB_OPTIMIZATIONDETAIL' AND segment_type = 'TABLE';";
            string result = SqlPlusUtils.LaunchSqlScript(cmd, oraUser, oraPwd, handler:handler);
            string res = SqlPlusUtils.GetFirstSqlResultsLine(result);
            uint recordCount = uint.Parse(res);

            if (recordCount == 0)
            {
                SqlPlusUtils.LaunchSqlScript("ALTER TABLE EVEREST.SLB_OPTIMIZATIONDETAIL ALLOCATE EXTENT", oraUser, oraPwd, handler: handler);
            }

            return;
        }

        private static bool IsArchiveLogModeEnabled(string oraUser, string oraPwd)
        {
            using (new LogFun())
            {
                var logModeQuery = @"SELECT log_mode FROM v$DATABASE;";
                string result = SqlPlusUtils.LaunchSqlScript(logModeQuery, oraUser, oraPwd);
                // Needs an exact, case-sensitive match, so "NOARCHIVELOG" or any other output
                // returns false.
                return SqlPlusUtils.GetFirstSqlResultsLine(result).Equals("ARCHIVELOG");
            }
        }

        private static void SetArchiveLogMode(string oraUser, string oraPwd, bool enabled)
        {
            using (new LogFun(enabled))
            {
                // The log mode can be changed only while the database is mounted but not open, so
                // the script shuts down, mounts, switches the mode, and then opens the database
                // again.
                var query = string.Format(@"
shutdown immediate 
startup mount
alter database {0};
alter database open", (enabled ? "archivelog" : "noarchivelog"));
                SqlPlusUtils.LaunchSqlScript(query, oraUser, oraPwd);
            }
        }

        /// <summary>
        /// Switches every primary key and foreign key constraint owned by the main schema on or
        /// off, one ALTER TABLE statement per constraint. Tables whose names start with DR$, which
        /// Oracle Text creates for its indexes, are skipped.
        /// </summary>
        private static void SetContraintStatus(string oraUser, string oraPwd, bool enabled)
        {
            using (new LogFun())
            {
                //
                // Disable all primary key (type='P') constraints on the imported tables
                //
                var pkQuery = string.Format(@"DECLARE
   CURSOR cons1 IS
       SELECT owner, table_name, constraint_name FROM dba_constraints
         WHERE constraint_type IN ({0}) AND owner IN ('EVEREST') AND TABLE_NAME NOT LIKE 'DR$%';
    stmt   VARCHAR2 (200);
BEGIN
    FOR row1 IN cons1
    LOOP
        DBMS_OUTPUT.put_line ('{1} Constraint ' || row1.constraint_name || ' on Table ' || row1.table_name);
        stmt := 'ALTER TABLE ' || row1.owner || '.' || row1.table_name || ' {1} CONSTRAINT ' || row1.constraint_name;
        EXECUTE IMMEDIATE stmt;
    END LOOP;
END;
/
exit;", "'P'", (enabled ? "ENABLE" : "DISABLE"));

                //
                // Disable all foreign key (type='R') constraints on the imported tables
                //
                var refQuery = string.Format(@"DECLARE
   CURSOR cons1 IS
       SELECT owner, table_name, constraint_name FROM dba_constraints
         WHERE constraint_type IN ({0}) AND owner IN ('EVEREST') AND TABLE_NAME NOT LIKE 'DR$%';
    stmt   VARCHAR2 (200);
BEGIN
    FOR row1 IN cons1
    LOOP
        DBMS_OUTPUT.put_line ('{1} Constraint ' || row1.constraint_name || ' on Table ' || row1.table_name);
        stmt := 'ALTER TABLE ' || row1.owner || '.' || row1.table_name || ' {1} CONSTRAINT ' || row1.constraint_name;
        EXECUTE IMMEDIATE stmt;
    END LOOP;
END;
/
exit;", "'R'", (enabled ? "ENABLE" : "DISABLE"));

                //
                // If enabling constraints, enable Primary Key constraints first,
                // then enable Referenced constraints.
                //
                // If disabling constraints, disable Referenced constraints,
                // then disable Primary Key constraints.
                //
                if (enabled)
                {
                    SqlPlusUtils.LaunchSqlScript(pkQuery, oraUser, oraPwd);
                    SqlPlusUtils.LaunchSqlScript(refQuery, oraUser, oraPwd);
                }
                else
                {
                    SqlPlusUtils.LaunchSqlScript(refQuery, oraUser, oraPwd);
                    SqlPlusUtils.LaunchSqlScript(pkQuery, oraUser, oraPwd);
                }
            }
        }

        /// <summary>
        /// Changes only the STREAMCONTENT LOB column of the given table in the main schema. option
        /// is inserted verbatim, for example "NOCACHE NOLOGGING NOCOMPRESS" before the data load
        /// and "CACHE LOGGING" after it.
        /// </summary>
        private static void SetLobStorageForTable(string oraUser, string oraPwd, string table, string option)
        {
            using (new LogFun(table, option))
            {
                var query = string.Format(@"ALTER TABLE EVEREST.{0} MODIFY LOB (STREAMCONTENT) ({1});", table, option);
                SqlPlusUtils.LaunchSqlScript(query, oraUser, oraPwd);
            }
        }
    }
}
