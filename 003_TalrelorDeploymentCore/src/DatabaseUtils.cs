/*
 * Automates a local Oracle installation by launching Oracle command-line tools (oradim, srvctl,
 * emctl, perl, SQL*Plus) and checking their exit codes, output and log files. Most SQL runs
 * through SqlPlusUtils.LaunchSqlScript with sysdba or sysasm credentials. Process-based helpers
 * parse oradim.log through CollectOracleLogFile and treat any counted ORA error as fatal before
 * looking at the exit code. The only shared state is a cached encrypted password: GetDbPassword
 * fills it, ResetDbPasswordToCachedValue forces a refresh, and ClearCachedDbPassword empties it.
 * Workgroup installs (install type "WKG") drive the database through srvctl and an ASM instance.
 * Every other install type uses plain SQL*Plus startup and shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

using Microsoft.Win32;

using Talrelor.Lib;
using Talrelor.Deployment.Core.Models;

namespace Talrelor.Deployment.Core
{
    using Talrelor.Deployment.Core.MsiSupport;
    using Talrelor.Deployment.Interfaces;
    using Talrelor.Deployment.Lib;
    using System.ServiceProcess;
    using System.Globalization;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Stateless static helpers apart from the cached password field. Every public method takes its
    /// paths, SIDs and credentials as arguments. GetOracleHome, ShutdownDatabaseForWorkgroup and
    /// RunDRBatch read the registry or installer state instead.
    /// </summary>
    public class DatabaseUtils
    {
        #region private properties

        /// <summary>
        /// Account used by GetDbPassword when the caller gives no user name.
        /// </summary>
        private const string _dbStaticUserName = "TalrelorStatic";
        /// <summary>
        /// Kept only in encrypted form. It is turned into plain text solely inside
        /// DbStaticUserIdentifiedByValue.
        /// </summary>
        private const string _dbStaticUserPwdEncrypted = "<ENCRYPTED_STATIC_USER_PASSWORD>";

        #endregion

        #region properties

        /// <summary>
        /// Decrypts on every read instead of caching the plain text, so the clear password lives
        /// only in the returned string.
        /// </summary>
        public static string DbStaticUserIdentifiedByValue
        {
            get
            {
                string pwd = Crypto.Decrypt(_dbStaticUserPwdEncrypted);
                // Registers the plain text with LogCensor before handing it out, so later log
                // lines that echo it can be masked.
                LogCensor.AddCensorItem(pwd);
                return pwd;
            }
        }

        public static string DbStaticUserName
        {
            get
            {
                return _dbStaticUserName;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Registers an existing database with srvctl, running the batch file from the home's bin
        /// directory.
        /// </summary>
        public static void AddDatabase(string oracleHomeDir, string oracleSid)
        {
            using (var o = new LogFun(oracleHomeDir, oracleSid))
            {
                // add database to registry
                var binDir = Path.Combine(oracleHomeDir, "bin");
                // The SID is passed as the srvctl database name. Neither value is quoted, so a
                // home path containing spaces reaches srvctl as several arguments.
                var args = string.Format("add database -d {0} -oraclehome {1}", oracleSid, oracleHomeDir);
                // Turns on srvctl tracing so that the captured console output carries enough
                // detail for CountAndLogOracleErrors to find ORA codes.
                var env = new Dictionary<string, string> { { "SRVM_TRACE", "true" } };
                var cmd = Path.Combine(binDir, "srvctl.bat");

                string consoleOutput;
                var rc = ProcessUtils.LaunchApp(cmd, binDir, args, env, ProcessUtils.WaitType.WaitIndefinate, 0, out consoleOutput);

                // ORA errors in the console output are checked before the exit code, so a run that
                // exits 0 but prints ORA errors still fails. In that case the message reports the
                // error count rather than the return code.
                var errors = SqlPlusUtils.CountAndLogOracleErrors(consoleOutput);
                if (errors > 0)
                    throw new Exception(string.Format("Unable to add database. {0} errors encountered", errors));

                if (rc != 0)
                    throw new Exception("Unable to add database instance: error " + rc);
            }
        }

        /// <summary>
        /// Runs work until it succeeds. Only exceptions of type T are retried, and any other type
        /// escapes on the first throw. With maxAttempts 3 and a 5 s delay, a work that always
        /// throws T runs three times, logs three times and sleeps three times, including after the
        /// last attempt, before the third exception is rethrown. Even maxAttempts 0 gives one
        /// attempt, because attempt becomes 1 and 1 &gt;= 0 rethrows at once.
        /// </summary>
        public static void RetryableAction<T>(uint maxAttempts, TimeSpan delay, Action work) where T : Exception
        {
            uint attempt = 0u;
            do
            {
                try
                {
                    // The counter is incremented before work runs, so the log message and the
                    // limit check both see a 1-based attempt number.
                    attempt++;
                    work();
                    return;
                }
                catch (Exception ex)
                {
                    // The exception type is filtered inside the catch rather than by catching T
                    // directly, so the rethrow keeps the original stack trace for both paths.
                    if (!(ex is T))
                        throw;

                    Logger.ReportException(String.Format("Retry: exception caught on attempt {0} of {1}", attempt, maxAttempts), ex);
                    if (delay.TotalMilliseconds > 0)
                        Thread.Sleep(delay);
                    // The counter is compared after the sleep, so the final failed attempt still
                    // waits for one delay before the exception propagates.
                    if (attempt >= maxAttempts)
                        throw;
                }
            }
            while (attempt <= maxAttempts);

            throw new Exception("Should never get here");
        }

        /// <summary>
        /// Collect the logs generated by "oradim --new"
        /// </summary>
        public static int CollectOracleLogFile(string logfile, List<string> errorsToIgnore = null)
        {
            // A missing log file counts as zero errors, so callers fall back on the process exit
            // code alone.
            var errorCount = 0;

            if (File.Exists(logfile))
            {
                try
                {
                    // IOException is retried for up to about 100 seconds, ten attempts 10 s apart.
                    // Any other failure, or the tenth IOException, is wrapped in an exception
                    // naming the log file.
                    var maxAttempts = 10;
                    var delay = TimeSpan.FromSeconds(10);
                    RetryableAction<IOException>((uint)maxAttempts,
                                                 delay,
                                                 () =>
                                                     {
                                                         var data = File.ReadAllText(logfile);
                                                         Logger.WriteText(data);
                                                         // errorCount is reassigned on each attempt, so a
                                                         // retried read does not add to counts from an
                                                         // earlier partial attempt.
                                                         errorCount = SqlPlusUtils.CountAndLogOracleErrors(data);
                                                         if (errorsToIgnore != null)
                                                         {
                                                             foreach (var e in errorsToIgnore)
                                                             {
                                                                 // Each ignorable pattern is subtracted once per
                                                                 // regex match in the raw text. If a log holds two
                                                                 // ORA-01012 lines and one other ORA error, the count
                                                                 // falls from 3 to 1.
                                                                 errorCount -= CountIgnorableOracleError(data, e);
                                                             }
                                                         }
                                                     });
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Unable to read log file {0}", logfile), e);
                }
            }
            else
            {
                Logger.Debug("Log file not found {0}", logfile);
            }

            return errorCount;
        }

        private static int CountIgnorableOracleError(string logData, string errorToIgnore)
        {
            // errorToIgnore is used as a regular expression, not a literal. A pattern with
            // metacharacters matches more than the literal text.
            using (new LogFun(errorToIgnore))
            {
                var errorCount = Regex.Matches(logData, errorToIgnore);

                // Dashes are replaced in the logged pattern, so this debug line does not itself
                // contain the error code text, for example "ORA 01012" instead of "ORA-01012".
                Logger.Debug("Ignoring {0} occurrances of {1}", errorCount.Count, errorToIgnore.Replace('-', ' '));

                return errorCount.Count;
            }
        }

        /// <summary>
        /// Add a new sid to an oracle install using 12c
        /// </summary>
        public static void ConnectAsm12c(string asmHomeDir, string asmHomeName, string asmSid, string dbSysPw)
        {
            // Creates the ASM instance with oradim, using the home's init+ASM.ora as the pfile and
            // building an spfile. The system password is passed on the command line.
            using (new LogFun(asmHomeDir, asmHomeName))
            {
                // add sid and registry
                var oradimExe = Path.Combine(asmHomeDir, "bin", "oradim.exe");
                var pfileLoc = Path.Combine(asmHomeDir, "database", "init+ASM.ora");

                var args = string.Format("-new -asmsid {0} -syspwd {1} -pfile {2} -spfile -startmode manual -shutmode immediate", asmSid, dbSysPw, pfileLoc);
                var rc = ProcessUtils.LaunchAppAndWait(oradimExe, args);

                // read log file and look for errors
                var logfile = Path.Combine(asmHomeDir, "database", "oradim.log");
                // oradim reports its problems in database\oradim.log rather than only through its
                // exit code, so the log is scanned and its ORA errors are treated as fatal.
                var errors = CollectOracleLogFile(logfile);
                if (errors > 0)
                    throw new Exception(string.Format("Unable to connect instance to database. {0} errors encountered", errors));

                if (rc != 0)
                    throw new Exception("Unable to connect instance to database: error " + rc);

                // oradim succeeded, rename logfile so it is not grabbed by m:/talrelor/tmp/collectdbafiles.bat
                if (File.Exists(logfile))
                    File.Move(logfile, Path.ChangeExtension(logfile, "new-asmsid.log"));
            }
        }

        /// <summary>
        /// Add a new sid to an oracle install using 12c
        /// </summary>
        public static void Connect12c(string oraHomeDir, string oracleSid, string startMode, string pFile)
        {
            // Creates a database instance service with oradim, using the given start mode and
            // pfile. It then checks the log and the exit code in the same order as the ASM
            // variant.
            using (new LogFun(oraHomeDir, oracleSid, pFile))
            {
                // add sid and registry
                string oradimExe = Path.Combine(oraHomeDir, "bin", "oradim.exe");
                string args = string.Format("-new -sid {0} -syspwd <DB_SYS_PASSWORD> -maxusers 5 -startmode {1} -pfile {2}", oracleSid, startMode, pFile);
                // The system password argument is fixed in the argument string rather than taken
                // from a parameter.
                int rc = ProcessUtils.LaunchAppAndWait(oradimExe, args);

                // read log file and look for errors
                string logfile = Path.Combine(oraHomeDir, "database", "oradim.log");
                int errors = CollectOracleLogFile(logfile);

                if (errors > 0)
                    throw new Exception(String.Format("Unable to connect instance to database. {0} errors encountered", errors));

                if (rc != 0)
                    throw new Exception("Unable to connect instance to database: error " + rc);

                // oradim succeeded, rename logfile so it is not grabbed by m:/talrelor/tmp/collectdbafiles.bat
                if (File.Exists(logfile))
                    File.Move(logfile, Path.ChangeExtension(logfile, "new-sid.log"));

                // set oracle service startup to automatic = needed in case the customer resets the PC
                ServiceUtil.SetStartMode("OracleServiceUNIFI", "Automatic");
            }
        }

        public static void CreateDataFilesForImport(string udbxFile, string datadrives, string oraSysUser, string oraEncSysPw, string serverBinDir)
        {
            using (new LogFun(udbxFile, datadrives))
            {
                // An empty drive list means no extra data files are wanted, so nothing is checked
                // or created.
                if (string.IsNullOrEmpty(datadrives))
                {
                    return;
                }

                // Drive letters are given without colons, for example "D,E", which becomes the
                // roots "D:\" and "E:\".
                var drives = datadrives.Split(',');
                var driveInfos = new List<DriveInfo>();
                foreach (var d in drives)
                {
                    if (!Directory.Exists(String.Format(@"{0}:\", d)))
                    {
                        Logger.Debug(@"Cannot create data file: drive {0}:\ not found", d);
                        // Unlike ExtendDataStorageToDrives, a missing drive aborts the whole
                        // operation here before any tablespace is touched.
                        throw new ArgumentOutOfRangeException(String.Format("Drive {0} not found", d));
                    }

                    var driveInfo = new DriveInfo(d);
                    Logger.Debug(@"Drive {0}: User Available Free Space {1}, Total Free Space {2}", d, driveInfo.AvailableFreeSpace, driveInfo.TotalFreeSpace);
                    driveInfos.Add(driveInfo);
                }

                // The export descriptor supplies the byte size each of the four application
                // tablespaces will need after import.
                var dbInfo = DatabaseExportInfoModel.Load(udbxFile);

                var tablespaceNeeds = new List<TSUsageData>
                    {
                        new TSUsageData { TableSpaceName = "WATINDEX",      Size = dbInfo.DataSizes.SelralinIndex },
                        new TSUsageData { TableSpaceName = "WATDATA",       Size = dbInfo.DataSizes.SelralinData },
                        new TSUsageData { TableSpaceName = "WATBLOB",       Size = dbInfo.DataSizes.SelralinBlob },
                        new TSUsageData { TableSpaceName = "WATSTREAMBLOB", Size = dbInfo.DataSizes.SelralinStreamBlob }
                    };

                // LoadTablespaces receives the encrypted password, while CreateDatafile further
                // down receives the decrypted one.
                var rawTablespaces = Tablespace.LoadTablespaces(oraSysUser, oraEncSysPw);
                foreach (var needed in tablespaceNeeds)
                {
                    var tablespaceName = needed.TableSpaceName;
                    var spaceNeeded = needed.Size;
                    // Enumerable.First throws InvalidOperationException if one of the four
                    // tablespaces is not present in the database.
                    var ts = rawTablespaces.First(t => string.Equals(t.Name, tablespaceName, StringComparison.InvariantCultureIgnoreCase));

                    // A tablespace whose usable free space already exceeds the need gets no new
                    // data files.
                    if (spaceNeeded < ts.MaxUsableFreeSpace)
                    {
                        continue; // space is okay.  nothing more to do here
                    }

                    // Check each drive - add space if it exists
                    foreach (var driveInfo in driveInfos)
                    {
                        var driveLetter = driveInfo.Name[0].ToString(CultureInfo.InvariantCulture);
                        // Adds up, across every tablespace, the maximum size its data files may
                        // reach on this drive. Already allocated growth room is then not counted
                        // as free.
                        var reservedSpace = rawTablespaces.Aggregate((ulong)0, (current, t) => current + t.MaxSizeForDisk(driveLetter[0]));
                        var spaceAvailable = (ulong)driveInfo.AvailableFreeSpace;
                        // subtract space already used; a drive whose reserved space exceeds its free space has none left
                        spaceAvailable = spaceAvailable > reservedSpace ? spaceAvailable - reservedSpace : 0;

                        // enough space for tablespace+db?
                        // or cannot install on this drive?
                        double indbt = 0;
                        // Headroom is held back per drive: 30% of total size on the drive holding
                        // the Windows system directory, 10% on the drive holding serverBinDir, and
                        // none elsewhere. On a 500 GB system drive with 200 GB free and 20 GB
                        // reserved, 180 GB remains, 150 GB is held back, and 30 GB is left for new
                        // files.
                        var pathRoot = Path.GetPathRoot(Environment.SystemDirectory);
                        if (pathRoot.StartsWith(driveLetter.ToString(CultureInfo.InvariantCulture)))
                            indbt = driveInfo.TotalSize * 0.3;
                        else if (serverBinDir.StartsWith(driveLetter))
                        {
                            indbt = driveInfo.TotalSize * 0.1;
                        }

                        // The drive is skipped when the headroom alone exceeds what is left.
                        if (indbt > spaceAvailable)
                            continue; // no more space on this drive

                        // adjust space available
                        spaceAvailable -= (ulong)indbt; // database

                        // Adds one maximum-size data file at a time. The loop stops when less than
                        // one full file fits on the drive, or when ts.MaxUsableFreeSpace, re-read
                        // after each CreateDatafile call, covers the need.
                        while (spaceAvailable > Datafile.MAX_SIZE && spaceNeeded > ts.MaxUsableFreeSpace)
                        {
                            // maxed out tablespaceName on this drive, but moving to the next drive
                            ts.CreateDatafile(driveLetter, oraSysUser, Crypto.Decrypt(oraEncSysPw));
                            spaceAvailable -= Datafile.MAX_SIZE;
                        }

                        Logger.Debug("Tablespace {0}: space needed {1}, space available {2}", needed, spaceNeeded, ts.MaxUsableFreeSpace);

                        // Once the need is covered, the remaining drives are not visited, so later
                        // drives receive files only when earlier ones ran out.
                        if (spaceNeeded < ts.MaxUsableFreeSpace)
                        {
                            // created enough space
                            break;
                        }
                    }

                    // finally check if we've created enough space
                    if (spaceNeeded > ts.MaxUsableFreeSpace)
                    {
                        // Reached only after every listed drive has been tried. Any data files
                        // already created on the way stay in the tablespace.
                        throw new Exception(@"Not enough space to import data");
                    }
                }
            }
        }

        /// <summary>
        /// Create the oracle import/export directory
        /// must be run by the oracle user
        /// </summary>
        public static void CreateOracleImportExportDirectory(string oraUser, string oraPwd, string sqlDirName, string importFolder)
        {
            // Only the folder path is quote-escaped. The directory object name is inserted into
            // the statement as given.
            string sql = string.Format("CREATE OR REPLACE DIRECTORY {0} AS '{1}';", sqlDirName, EscapeSqlLiteral(importFolder));
            // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
            SqlPlusUtils.LaunchSqlScript(sql, oraUser, oraPwd, true);
        }

        public static void CreateSPFileFromPFile(string oracleHomeDir, string pFile, string oraSysUser, string oraSysPwd)
        {
            using (new LogFun(oracleHomeDir, pFile))
            {
                // Builds the spfile from the given pfile on the instance the sysdba connection
                // reaches.
                string sqlScript = string.Format("create spfile from pfile='{0}';", EscapeSqlLiteral(pFile));

                // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                SqlPlusUtils.LaunchSqlScript(sqlScript, oraSysUser, oraSysPwd, true);
            }
        }

        /// <summary>
        /// Remove sid from the oracle home
        /// </summary>
        public static void Disconnect11g(string oraHomeDir, string oracleSid)
        {
            using (new LogFun(oraHomeDir, oracleSid))
            {
                // remove sid registry
                string oradimExe = Path.Combine(oraHomeDir, "bin", "oradim.exe");
                // Deletes the service for the SID. When the instance is not running, oradim logs
                // ORA-01012, which is excluded from the count below.
                string args = string.Format("-delete -sid {0}", oracleSid);
                int rc = ProcessUtils.LaunchAppAndWait(oradimExe, args);

                // read log file and look for errors
                string logfile = Path.Combine(oraHomeDir, "database", "oradim.log");
                var ignore = new List<string> { "ORA-01012" }; // ignore "not logged on" since we want to delete the service anyways
                // The "not logged on" error is subtracted from the count, so only other ORA errors
                // block the removal.
                int errors = CollectOracleLogFile(logfile, ignore);

                if (errors > 0)
                    throw new Exception(string.Format("Unable to disconnect instance from previous database. {0} errors encountered", errors));

                // oradim succeeded, rename logfile so it is not grabbed by m:/talrelor/tmp/collectdbafiles.bat
                if (File.Exists(logfile))
                    File.Move(logfile, Path.ChangeExtension(logfile, "delete-sid.log"));

                if (rc != 0)
                    throw new Exception("Unable to disconnect instance from previous database: error " + rc);
            }
        }

        /// <summary>
        /// extends the WATSTREAMBLOB tablespace with a data file on each given data drive
        /// </summary>
        /// <param name="installdrive">drive letter where talrelor is installed</param>
        /// <param name="datadrives">comma delimited drive letters</param>
        /// <param name="dbSysUsername">the sysdba</param>
        /// <param name="dbSysPwd">encrypted password</param>
        public static void ExtendDataStorageToDrives(string installdrive, string datadrives, string dbSysUsername, string dbSysPwd)
        {
            // Adds one 400M WATSTREAMBLOB data file per listed drive, skipping the install drive
            // and missing drives. All statements are sent in a single SQL*Plus run.
            using (new LogFun(datadrives))
            {
                if (string.IsNullOrEmpty(datadrives))
                {
                    return;
                }

                //get the last file number
                int fileNumber = GetHighestNumberedDataFile("WATSTREAMBLOB", dbSysUsername, dbSysPwd);
                string sql = string.Empty;
                var drives = datadrives.Split(',');
                foreach (var d in drives)
                {
                    if (!Directory.Exists(String.Format(@"{0}:\", d)))
                    {
                        Logger.Debug(@"Cannot create data file: drive {0}:\ not found", d);
                        // Missing drives are only logged and skipped here.
                        // CreateDataFilesForImport throws for them instead.
                        continue;
                    }
                    if (d == installdrive)
                    {
                        continue;   //done as part of the default databasecreate.bat
                    }
                    // GenerateSqlToCreateDatafile creates the target folder right away, before the
                    // SQL runs, and ends each statement with a newline so the statements stack
                    // into one script.
                    sql += GenerateSqlToCreateDatafile(d, "WATSTREAMBLOB", ++fileNumber, "400M");
                }
                // The header makes SQL*Plus stop at the first failing ALTER TABLESPACE. Later
                // drives then get no file. If every drive was skipped, the script holds only the
                // header.
                sql = SqlPlusUtils.AddSqlScriptHeader(sql, ScriptOptions.ExitOnError | ScriptOptions.AlterSession);
                // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                SqlPlusUtils.LaunchSqlScript(sql, dbSysUsername, dbSysPwd, true);
            }
        }

        /// <summary>
        /// gathers stats on dictionary
        /// </summary>
        public static void GatherDBStatistics(string dbSysUsername, string dbSysPwd)
        {
            // Refreshes optimizer statistics on the data dictionary through a sysdba session,
            // stopping the script on the first error.
            using (new LogFun())
            {
                var sqlScript = "execute dbms_stats.gather_dictionary_stats;";
                sqlScript = SqlPlusUtils.AddSqlScriptHeader(sqlScript, ScriptOptions.ExitOnError | ScriptOptions.AlterSession);
                // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                SqlPlusUtils.LaunchSqlScript(sqlScript, dbSysUsername, dbSysPwd, true);
            }
        }

        /// <summary>
        /// Write a pfile after the database instance is created
        /// </summary>
        public static void GeneratePFile(string installType, string targetDirectory, string oraSysUser, string oraSysPwd)
        {
            // Writes initUNIFI.ora into targetDirectory from the running instance's spfile.
            // Workgroup installs then repeat this for the ASM instance.
            using (new LogFun())
            {
                var oraPath = Path.Combine(targetDirectory, "initUNIFI.ora");
                string sqlScript = string.Format("create pfile='{0}' from spfile;", EscapeSqlLiteral(oraPath));

                // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                SqlPlusUtils.LaunchSqlScript(sqlScript, oraSysUser, oraSysPwd, true);

                if (installType == "WKG")
                {
                    var env = new Dictionary<string, string>();
                    // this cannot be set on the command line on Windows
                    // a known bug https://support.microsoft.com/en-gb/kb/2129289
                    env["ORACLE_SID"] = "+ASM";

                    var oraPath1 = Path.Combine(targetDirectory, "init+ASM.ora");
                    sqlScript = string.Format("create pfile='{0}' from spfile;", EscapeSqlLiteral(oraPath1));
                    //now do this for ASM instance as well

                    var updateDiskGroupNames = "ALTER SYSTEM SET asm_diskgroups='DATA','FRA' SCOPE=BOTH SID='+ASM';\n";
                    // The disk group list is altered first, so the pfile written right after it
                    // already contains 'DATA','FRA'.
                    updateDiskGroupNames += sqlScript;

                    // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                    SqlPlusUtils.LaunchSqlScript(updateDiskGroupNames, oraSysUser, oraSysPwd, true, null, null, env, "sysasm");
                }
            }
        }

        /// <summary>
        /// Determine how much space is availabe in the ASM storage pool
        /// </summary>
        public static ulong GetAsmTotalSpace(string oraSysUser, string oraSysPwd)
        {
            // Reads usable space of the DATA disk group in megabytes and returns bytes.
            ulong size;
            using (new LogFun())
            {
                const string sqlScript =
                    "select sum(USABLE_FILE_MB)  from v$asm_diskgroup where name='DATA';";
                var results = SqlPlusUtils.LaunchSqlScript(sqlScript,
                                                           oraSysUser,
                                                           oraSysPwd,
                                                           true);

                var sSize = SqlPlusUtils.GetFirstSqlResultsLine(results);
                double output;
                // The first result line must parse as a number. Empty output or an error text
                // throws instead of returning 0.
                if (!double.TryParse(sSize, out output))
                {
                    throw new Exception("ERROR: Failed to determine ASM total usable space");
                }

                // Convert.ToUInt64 rounds to the nearest whole megabyte, with halves going to the
                // even value. A result of 2048.4 becomes 2048, then 2048 × 1048576 = 2147483648
                // bytes.
                size = Convert.ToUInt64(output);
                size *= 1024 * 1024;
            }
            return size;
        }

        /// <summary>
        /// Returns the db password for the given account, or the static account if
        /// no account name is given
        /// </summary>
        /// <param name="dbUserName">name of account for password to query, otherwise WATSTATIC</param>
        /// <param name="dbUserPw">password for account, prefixed with sys as </param>
        /// <param name="refresh">forces a re-query instead of using the cached value</param>
        /// <param name="as_sysdba">connects as sysdba.  dbUsrName must be enclude prefix, e.g. sysdba</param>
        public static string GetDbPassword(string dbUserName = null, string dbUserPw = null, bool refresh = false, bool as_sysdba = false)
        {
            // Only the encrypted value is cached. When a value is already present and refresh is
            // false, the credentials passed in are ignored and no query runs.
            if (string.IsNullOrEmpty(_dbTalrelorUnifi1Pwd) || refresh)
            {
                if (string.IsNullOrEmpty(dbUserName))
                    dbUserName = DbStaticUserName;
                if (string.IsNullOrEmpty(dbUserPw))
                    dbUserPw = DbStaticUserIdentifiedByValue;

                var sql = string.Empty;
                // Declares a SQL*Plus bind variable, lets the stored procedure fill it with the
                // encrypted password, and prints it. GetFirstSqlResultsLine then picks up that
                // printed value.
                sql += "var z VARCHAR2(256);\r\n";
                sql += "execute Everest.COR_DBPasswordRead.GetEncryptedPWD(:z);\r\n";
                sql += "print z;\r\n";

                var results = SqlPlusUtils.LaunchSqlScript(sql,
                                                           dbUserName,
                                                           dbUserPw,
                                                           as_sysdba,
                                                           null,
                                                           false);
                _dbTalrelorUnifi1Pwd = SqlPlusUtils.GetFirstSqlResultsLine(results);
            }

            // Decryption happens on every call, so callers always receive plain text, which is
            // also registered with LogCensor.
            var pwd = Crypto.Decrypt(_dbTalrelorUnifi1Pwd);
            LogCensor.AddCensorItem(pwd);
            return pwd;
        }

        /// <summary>
        /// Holds the encrypted password string returned by the database. It is empty until the
        /// first GetDbPassword call and null after ClearCachedDbPassword; both make the next call
        /// query again.
        /// </summary>
        private static string _dbTalrelorUnifi1Pwd = string.Empty;

        /// <summary>
        /// Re-reads the stored database password (forcing a re-query)
        /// and sets the WATERSUNIFI1 database user's password to it
        /// </summary>
        public static void ResetDbPasswordToCachedValue(string dbSysUserName, string dbSysUserPw)
        {
            using (new LogFun(dbSysUserName))
            {
                // Forces a fresh read as sysdba, so the password set below is the one currently
                // stored in the database rather than a stale cached one.
                string waterspwd = GetDbPassword(dbSysUserName, dbSysUserPw, true, true);
                LogCensor.AddCensorItem(waterspwd);
                LogCensor.AddCensorItem(dbSysUserPw);

                // The password is placed inside a double-quoted identifier, so it keeps its case
                // and may contain characters an unquoted password could not.
                string sql = string.Format("alter user WATERSUNIFI1 identified by \"{0}\";",
                                           waterspwd);

                SqlPlusUtils.LaunchSqlScript(sql,
                                             dbSysUserName,
                                             dbSysUserPw,
                                             true,
                                             null,
                                             // no multi-session lease only for this action,
                                             // but reused because the Schema needs the password
                                             // to connect
                                             false);
            }
        }

        public static void ClearCachedDbPassword()
        {
            // Setting null rather than empty works the same, because GetDbPassword tests with
            // IsNullOrEmpty.
            _dbTalrelorUnifi1Pwd = null;
        }

        /// <summary>
        /// Get the oracle home directory from the registry (available after the installer runs)
        /// </summary>
        public static string GetOracleHome()
        {
            // The 12c key is checked first, so when both keys exist the 12c home wins. A key
            // without ORACLE_HOME yields an empty string rather than an exception.
            if (SelralinRegistry.Exists(RegistryHive.LocalMachine, @"SOFTWARE\ORACLE\KEY_UNIFI12C"))
            {
                return (string)RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\ORACLE\KEY_UNIFI12C", "ORACLE_HOME", string.Empty);
            }
            else if (SelralinRegistry.Exists(RegistryHive.LocalMachine, @"SOFTWARE\ORACLE\KEY_UNIFI"))
            {
                return (string)RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\ORACLE\KEY_UNIFI", "ORACLE_HOME", string.Empty);
            }
            else
                throw new Exception("Failed to find Oracle Home directory.");
        }

        /// <summary>
        /// Get the oracle version from the database home directory
        /// </summary>
        public static string GetOracleVersion()
        {
            // Never throws. Every failure, including a missing registry value, a missing
            // sqlplus.exe or a process error, returns an empty string.
            string oracleVersion = string.Empty;
            try
            {
                //C:\oracle\product\11.2.0\client_1
                string dbHomeDir = RegistryUtil.ReadValue(RegistryHive.LocalMachine,
                                                          @"SOFTWARE\Talrelor\UNIFI\Db",
                                                          "HomePath",
                                                          string.Empty) as string;
                if (string.IsNullOrEmpty(dbHomeDir))
                    return string.Empty;

                //C:\oracle\product\11.2.0\client_1\bin\sqlplus.exe -V
                var file = Path.Combine(dbHomeDir, @"bin\sqlplus.exe");
                if (!File.Exists(file))
                {
                    Logger.Warn("Could not determine OracleVersion.  File not found: " + file);
                    return string.Empty;
                }

                var proc = new Process
                {
                    StartInfo =
                    {
                        FileName = file,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = PathUtils.GetDirectoryName(file),
                        UseShellExecute = false,
                        Arguments = "-V"
                    }
                };
                proc.Start();
                var processOutput = proc.StandardOutput;
                // ReadToEnd blocks until sqlplus closes its output, which "-V" does after printing
                // one banner line.
                var result = processOutput.ReadToEnd();
                Logger.Write(LogLevel.Debug, Constants.LogArea, result);

                //SQL*Plus: Release 11.2.0.4.0 - Production
                var regex = new Regex("[0-9]+[.][0-9]+[.][0-9]+[.][0-9]+");
                var matches = regex.Matches(result);
                if (matches.Count > 0)
                    oracleVersion = matches[0].Value;

                if (string.IsNullOrEmpty(oracleVersion))
                {
                    Logger.Warn("Could not determine OracleVersion. No version found in output: " + result);
                    return string.Empty;
                }

                Logger.Write(LogLevel.Debug, Constants.LogArea, string.Format("Oracle version {0}", oracleVersion));
                return oracleVersion;
            }
            catch (Exception)
            {
                Logger.Write(LogLevel.Warn, Constants.LogArea, "Could not determine OracleVersion.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the tablespace size in bytes, or the size of all tablespace in the database
        /// </summary>
        /// <param name="tablespace">Name of tablespace, or null for all</param>
        /// <param name="oraSysUser">username with sys privilidges</param>
        /// <param name="oraSysPwd">password for sys account</param>
        /// <returns>Size in bytes</returns>
        public static ulong GetTableSpaceSize(string oraSysUser, string oraSysPwd, string tablespace = null)
        {
            // Counts only segments owned by the two application schemas, so the result is space
            // actually used by them, not the allocated data file size.
            var tablespacewhere = "";
            if (!string.IsNullOrEmpty(tablespace))
                tablespacewhere = string.Format(" and tablespace_name='{0}'", EscapeSqlLiteral(tablespace.ToUpper()));
            // as at 27/05/2015 the DB 11.2.0.4.150120 DBA_SEGMENTS contains 5,635 rows which is significantly less that the 23,032 rows in DBA_DATA_FILES 
            var sql = string.Format("SELECT NVL(sum(bytes)/1024/1024, 0) total_size FROM dba_segments where owner in ('EVEREST', 'WATERSUNIFI1'){0};", tablespacewhere);
            // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
            var results = SqlPlusUtils.LaunchSqlScript(sql, oraSysUser, oraSysPwd, true);
            var sSize = SqlPlusUtils.GetFirstSqlResultsLine(results);
            double rc;
            if (!double.TryParse(sSize, out rc))
            {
                throw new Exception("Failed to determine dba_data_files size");
            }

            // The megabyte figure is rounded to a whole number before scaling. 12.4 MB becomes 12
            // × 1048576 = 12582912 bytes.
            var size = Convert.ToUInt64(rc);
            size *= 1024 * 1024; //convert to bytes
            return size;
        }

        /// <summary>
        /// removes all recyclebin items
        /// </summary>
        public static void PurgeDBARecycleBin(string dbSysUsername, string dbSysPwd)
        {
            // Permanently drops every object in every user's recycle bin, stopping on the first
            // error.
            using (new LogFun())
            {
                var sqlScript= SqlPlusUtils.AddSqlScriptHeader("purge dba_recyclebin;", ScriptOptions.ExitOnError | ScriptOptions.AlterSession);
                SqlPlusUtils.LaunchSqlScript(sqlScript, dbSysUsername, dbSysPwd, true);
            }
        }

        /// <summary>
        /// Purges and disables database statistics retention
        /// </summary>
        public static void PurgeDatabaseStatistics(string oraSysUser, string oraSysPwd)
        {
            // Runs in two separate sessions. The first turns retention off and removes all saved
            // statistics, the second restores a 31-day retention, so history starts again empty.
            Logger.Debug(@"Purging and disabling database statistics");
            SqlPlusUtils.LaunchSqlScript(@"
-- purge scheduler log
exec dbms_scheduler.purge_log;
-- purge stats history
-- now disable stats retention
exec dbms_stats.alter_stats_history_retention(0);
-- remove all stats
exec DBMS_STATS.PURGE_STATS(systimestamp);
" , oraSysUser, oraSysPwd, true);

            Logger.Debug(@"Enabling database statistics");
            SqlPlusUtils.LaunchSqlScript(@"exec dbms_stats.alter_stats_history_retention(31);", oraSysUser, oraSysPwd, true);
        }

        /// <summary>
        /// Remove the Oracle 11g home directory
        /// </summary>
        public static void RemoveOracle11g(string oracleBaseDir)
        {
            // Best effort. Every failure is logged or swallowed, and the method never throws.
            using (new LogFun(oracleBaseDir))
            {
                try
                {
                    // Full path to folder for this uninstall
                    var uninstallLogsFolder = Path.Combine(Path.GetTempPath(), "UNIFI_UninstallLogs");
                    // Create the folder if it doesn't exist
                    Directory.CreateDirectory(uninstallLogsFolder);
                    // Full path to home directory we will be deleting
                    var Oracle11gHome = Path.Combine(oracleBaseDir, "Oracle11g");
                    // Full path to uninstall script
                    var deinstallerBat = Path.Combine(Oracle11gHome, "deinstall", "deinstall.bat");

                    // A missing deinstaller is only warned about. The launches below then fail and
                    // are also only warned about, so the folder removal still runs.
                    if (!File.Exists(deinstallerBat))
                    {
                        Logger.Warn("Could not find Oracle deinstaller: " + deinstallerBat);
                    }

                    // Full path to log file for this uninstall.
                    var logFilePath = Path.Combine(uninstallLogsFolder, @"deinstall_UNIFI_11g.log");

                    // The first pass only checks and writes a response file into the logs folder.
                    // The second pass reads that file as deinstall_UNIFI.rsp. Both passes append
                    // their output to the same log file through the redirection in the arguments.
                    var args = string.Format(@" -o {0} -logdir {0} -silent -checkonly >> {1} 2>&1", uninstallLogsFolder, logFilePath);
                    //Generate User supplied response file for deinstall
                    var rc = ProcessUtils.LaunchAppAndWaitNoLogging(deinstallerBat, args);

                    if (rc != 0)
                    {
                        Logger.Warn("Unable to generate response file to uninstall Oracle11g. Error code {0}", rc);
                    }
                    //Response file generated, now run the uninstaller
                    args = string.Format(@" -o {0} -logdir {0} -silent -paramfile={1} >> {2} 2>&1", uninstallLogsFolder, Path.Combine(uninstallLogsFolder, "deinstall_UNIFI.rsp"), logFilePath);
                    rc = ProcessUtils.LaunchAppAndWaitNoLogging(deinstallerBat, args);

                    if (rc != 0)
                    {
                        Logger.Warn("Unable to uninstall Oracle11g. Error code {0}", rc);
                    }

                    // Whether or not the uninstaller worked, we need to delete the files and other stuff.
                    if (Directory.Exists(Oracle11gHome))
                    {
                        var pendingClearFolder = new DirectoryInfo(Path.Combine(oracleBaseDir, @"deleteOnReboot"));
                        // When the move below succeeds, DirectoryInfo.MoveTo updates this object
                        // to the new location, so the recursive delete works inside the hidden
                        // folder. Otherwise it works on the original path.
                        var folderToDelete = new DirectoryInfo(Oracle11gHome);

                        try
                        {
                            // The hidden folder also keeps whatever could not be deleted, so
                            // leftovers no longer sit under the old home name.
                            pendingClearFolder.Create();
                            // Make the folder hidden, since this is temporary
                            pendingClearFolder.Attributes = FileAttributes.Hidden;
                            // Move the folder in; much safer, and will be deleted sometime
                            // after system startup.
                            folderToDelete.MoveTo(Path.Combine(pendingClearFolder.FullName, "Oracle11g"));
                        }
                        catch (Exception e)
                        {
                            Logger.Debug("Unable to move {0} to pending delete folder, will delete in place: {1}",
                                         Oracle11gHome, e.Message);
                        }
                        // Deletes the folder's contents. The native delete below is given the
                        // pending folder whenever it exists, whether or not the move succeeded.
                        folderToDelete.DeleteFolderRecursive(DirectoryInfoExtensions.FolderDeleteOptions.DeleteFolderContents);
                        //make one last-ditch effort and blow it away if it is still there
                        if (pendingClearFolder.Exists) // Either the move operation worked or no access to create the folder.
                        {
                            // AT this point this means that at least one of the folders/child folders in the hierarchy is not deletable
                            // Use the native delete function to remove as much of the remainder as possible.
                            // Remainder should be removed on the next reboot.
                            FileUtils.DeleteFolderNative(pendingClearFolder.FullName);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug(@"Unable to fully remove Oracle11g : {0}", e.Message);
                    // Don't obsess over cleanup. The important thing is we tried
                    // to do it nicely.
                }
            }
        }

        /// <summary>
        /// Changes the start mode of the database instance. Auto for workgroup. Manual for workstation.
        /// </summary>
        public static void SetDatabaseAutoStartMode(string oraHomeDir, string oracleSid, string oraSysPwd)
        {
            // Switches the existing instance service to automatic start and to use the spfile. The
            // system password is passed to oradim on the command line.
            using (new LogFun(oraHomeDir, oracleSid))
            {
                var oradimExe = Path.Combine(oraHomeDir, "bin", "oradim.exe");
                var args = string.Format(@"-edit -sid {0} -SYSPWD {1} -startmode auto -spfile", oracleSid, oraSysPwd);
                var rc = ProcessUtils.LaunchAppAndWait(oradimExe, args);

                // read log file and look for errors
                var logfile = Path.Combine(oraHomeDir, "database", "oradim.log");
                // The log is scanned but, unlike the creation helpers, not renamed, so the next
                // oradim scan of the same file sees these lines again.
                var errors = CollectOracleLogFile(logfile);
                if (errors > 0)
                    throw new Exception(string.Format("Unable to set autostart mode. {0} errors encountered", errors));

                if (rc != 0)
                    throw new Exception("Unable to set autostart mode: error " + rc);
            }
        }

        /// <summary>
        /// Shutdown the database instance
        /// </summary>
        public static void ShutdownDatabase(string installType, string sysUser, string sysPwd)
        {
            // Only the exact string "WKG" selects the srvctl path. Any other value, including
            // null, shuts down through SQL*Plus with the given credentials.
            using (new LogFun(installType))
            {
                // shutdown the database to free files
                if (installType == "WKG")
                    ShutdownDatabaseForWorkgroup();
                else
                    ShutdownDatabaseForWorkstation(sysUser, sysPwd);
            }
        }

        /// <summary>
        /// Stop the asm listener. This is the same between 11g and 12c
        /// </summary>
        public static void StopAsmListener(string asmHomeDir)
        {
            // The srvctl exit code is discarded, so this returns normally even if the listener was
            // not running.
            using (new LogFun(asmHomeDir))
            {
                var cmd = Path.Combine(asmHomeDir, "bin", "srvctl.bat");
                ProcessUtils.LaunchAppAndWait(cmd, "stop listener -f");
            }
        }

        /// <summary>
        /// Stops the database through srvctl, then polls its status until it reports "not running".
        /// Without the poll, callers could touch files the instance still holds.
        /// </summary>
        public static void ShutdownDatabaseForWorkgroup()
        {
            var cmd = Path.Combine(GetOracleHome(), @"bin\srvctl.bat");
            var args = "stop database -d UNIFI";
            string consoleOutput;

            // Launch shutdown command
            var rc = ProcessUtils.LaunchAppAndWait(cmd, args, out consoleOutput);

            if (rc != 0)
            {
                Logger.Debug("Failed to run srvctl.bat.  Process returned error code: " + rc);
                throw new Exception("Unable to shutdown the database");
            }

            // Wait for shutdown to be completed
            RetryableAction<Exception>(10u, TimeSpan.FromSeconds(30), delegate
                {
                    // The lambda overwrites the outer args, rc and consoleOutput variables, so
                    // after the loop they hold the results of the last status call.
                    args = "status database -d UNIFI";

                    // Launch command
                    rc = ProcessUtils.LaunchAppAndWait(cmd, args, out consoleOutput);

                    if (rc != 0)
                    {
                        Logger.Debug("Failed to run srvctl.bat.  Process returned error code: " + rc);
                        throw new Exception("Unable to shutdown the database");
                    }

                    // Whenever database is alive the status indicates "is running".
                    // When database is down, status indicates "is not running"
                    // We found that even upon the service is running it sometimes not responds database status unless the DB has been fully shut down.
                    if (!consoleOutput.Contains("not running"))
                        throw new Exception("Database failed to shut down");
                });
        }

        /// <summary>
        /// Connects as sysdba and runs "shutdown immediate". Open sessions are cut off and active
        /// transactions rolled back rather than waited for.
        /// </summary>
        public static void ShutdownDatabaseForWorkstation(string sysUser, string sysPwd)
        {
            // Since this is database independant, the default SqlPlusUtils.LaunchSqlScript using the everest connection string is sufficient.
            SqlPlusUtils.LaunchSqlScript("shutdown immediate", sysUser, sysPwd, true);
        }

        /// <summary>
        /// Start the database instance
        /// </summary>
        public static void StartDatabase(string installType, string oracleHomeDir, string oracleSid, string oraSysUser, string oraSysPw)
        {
            // Same dispatch rule as ShutdownDatabase: only "WKG" uses srvctl.
            using (new LogFun(installType))
            {
                if (installType == "WKG")
                    StartDatabaseForWorkgroup(oracleHomeDir, oracleSid, oraSysUser, oraSysPw);
                else
                    StartDatabaseForWorkstation(oracleHomeDir, oracleSid, oraSysUser, oraSysPw);
            }
        }

        /// <summary>
        /// Start the database instance for a workgroup install
        /// </summary>
        private static void StartDatabaseForWorkgroup(string oracleHomeDir, string oracleSid, string oraSysUser, string oraSysPw)
        {
            using (new LogFun(oracleHomeDir, oracleSid))
            {
                var cmd = Path.Combine(oracleHomeDir, "bin", "srvctl.bat");

                // Launch database start command
                var args = "start database -d UNIFI";
                string consoleOutput;
                var rc = ProcessUtils.LaunchAppAndWait(cmd, args, out consoleOutput);

                if (rc != 0)
                {
                    Logger.Debug("Failed to run srvctl.bat.  Process returned error code: " + rc);
                    throw new Exception("Unable to start the database");
                }

                // Demand that the status of the database to be "is running". 
                // Starting is a asynchronous operation, we need to verify what happened
                // Launch command to check the status of the database service
                args = "status database -d UNIFI";
                // srvctl start returns before the instance is guaranteed to be up, so the status
                // is checked once. There is no polling, unlike the shutdown path.
                rc = ProcessUtils.LaunchAppAndWait(cmd, args, out consoleOutput);

                if (rc != 0)
                {
                    Logger.Debug("Failed to run srvctl.bat.  Process returned error code: " + rc);
                    throw new Exception("Unable to start the database");
                }

                // Pass only output is "is running".
                // When status is not normal, output "is not running" shall be returned.   
                if (!consoleOutput.Contains("is running"))
                    throw new Exception("Database failed to start");
            }
        }

        /// <summary>
        /// Returns the database status using the instance name and sysdba credentials passed in
        /// possible values are MOUNTED, OPEN_MIGRATE, OPEN, STARTED
        /// </summary>
        private static string GetDatabaseStatus(string oracleSid, string oraSysUser, string oraSysPw)
        {
            // Returns the lowercased status column of the first matching v$instance row, for
            // example "open" or "mounted". It throws when no row comes back.
            var sqlScript = string.Format("select  upper(instance_name), status, database_status from  v$instance where  upper(instance_name)='{0}';", EscapeSqlLiteral(oracleSid));
            sqlScript = SqlPlusUtils.AddSqlScriptHeader(sqlScript, ScriptOptions.All);
            // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
            var output = SqlPlusUtils.LaunchSqlScript(sqlScript, oraSysUser, oraSysPw, true);
            var cols = new[] { "instance_name", "status", "file_id", "database_status" };

            var results = new SqlPlusResults(output, cols, '|');
            foreach (SqlPlusResult result in results)
            {
                var status = result["status"].ToLower();
                return status;
            }
            throw new Exception("Unable to determine database status - no results returned");
        }

        /// <summary>
        /// Start the database instance in normal mode
        /// </summary>
        private static void StartDatabaseForWorkstation(string oracleHomeDir, string oracleSid, string oraSysUser, string oraSysPw)
        {
            using (new LogFun(oracleHomeDir, oracleSid))
            {
                // start database
                // LaunchSqlScript needs the environment, and a startup script has the ability to set it
                var env = new Dictionary<string, string> { { "ORACLE_SID", oracleSid } };

                // A bare "startup" opens the instance with its default parameter file. The header
                // makes SQL*Plus exit on the first error.
                var sqlScript = "startup";
                sqlScript = SqlPlusUtils.AddSqlScriptHeader(sqlScript, ScriptOptions.ExitOnError | ScriptOptions.AlterSession);
                // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                var response = SqlPlusUtils.LaunchSqlScript(sqlScript, oraSysUser, oraSysPw, true, null, null, env, "sysdba");
                // The session output is scanned for ORA codes because a failed startup may still
                // let SQL*Plus exit normally.
                var errors = SqlPlusUtils.CountAndLogOracleErrors(response);
                if (errors > 0)
                    throw new Exception(string.Format("Unable to start database. {0} errors encountered", errors));
            }
        }

        /// <summary>
        /// Start the database instance in Upgrade mode
        /// </summary>
        public static void StartDatabaseInUpgradeMode(string oracleHomeDir, string oracleSid, string oraSysUser, string oraSysPwd)
        {
            // Opens the instance in upgrade mode, as UpgradeDbCatalog expects. The instance must
            // be shut down beforehand, otherwise startup fails.
            using (new LogFun(oracleHomeDir, oracleSid))
            {
                string sqlScript = SqlPlusUtils.AddSqlScriptHeader("startup upgrade", ScriptOptions.ExitOnError | ScriptOptions.AlterSession);
                // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                SqlPlusUtils.LaunchSqlScript(sqlScript, oraSysUser, oraSysPwd, true);
            }
        }

        /// <summary>
        /// Update the oracle Timezone data to V18 to resolve issues with UMV definitions on upgrade
        /// </summary>
        public static void UpdateOracleTimezoneData(string kitdir, string oraHomeDir, string oraSysUser, string oraSysPwd)
        {
            // Brings the timezone file to version 18. It returns early when version 18 is already
            // present and otherwise applies the patch scripts from the kit.
            using (new LogFun())
            {
                var zoneInfoDirectory = Path.Combine(Path.GetTempPath(), "zoneinfo");

                // check the version, skipping the update if not needed
                var sqlScript = "select version from v$timezone_file";
                Logger.Debug("Checking current timezone data version");
                var scriptOutput = SqlPlusUtils.LaunchSqlScript(sqlScript, oraSysUser, oraSysPwd, true);
                var sVersion = SqlPlusUtils.GetFirstSqlResultsLine(scriptOutput);
                // int.Parse throws on any non-numeric first line, so a failed version query stops
                // the method before anything is extracted.
                var version = int.Parse(sVersion);
                if (version == 18)
                {
                    Logger.Debug("Timezone data is at version " + version);

                    // Exit here, no update needed
                    return;
                }

                // Make sure this finally gets cleared out
                try
                {
                    Logger.Debug("Extracting Timezone update files");
                    // Extract 3rd Party kits
                    var thirdPartyKitsPath = Path.Combine(Path.GetDirectoryName(kitdir), "3rdParty", "12cTZPatch18.zip");
                    // ExtractToDirectory throws if an extracted file already exists, which is why
                    // the finally block below always removes the folder.
                    ZipFile.ExtractToDirectory(thirdPartyKitsPath, zoneInfoDirectory);

                    var oracoreDirectory = Path.Combine(oraHomeDir, "oracore");
                    Logger.Debug("Copying Timezone update files to {0}", oracoreDirectory);

                    // The scripts are copied into oracore with overwrite, replacing any older
                    // copies there.
                    File.Copy(Path.Combine(zoneInfoDirectory, @"upg_tzv_check.sql"), Path.Combine(oracoreDirectory, @"upg_tzv_check.sql"), true);
                    File.Copy(Path.Combine(zoneInfoDirectory, @"upg_tzv_apply.sql"), Path.Combine(oracoreDirectory, @"upg_tzv_apply.sql"), true);

                    // Validate the timezone data
                    Logger.Debug("Checking for potential timezone issues");
                    scriptOutput = SqlPlusUtils.LaunchSqlFile(
                                        oraSysUser,
                                        oraSysPwd,
                                        true,
                                        Path.Combine(oracoreDirectory, @"upg_tzv_check.sql"));

                    // Success of the check script is recognised only by this exact INFO line. Any
                    // wording change or missing line is treated as a blocking timezone problem.
                    if (!scriptOutput.Contains("INFO: Now run upg_tzv_apply.sql to do the actual RDBMS DST update."))
                    {
                        Logger.Debug("Timezone issues that will cause issues with the upgrade detected ");
                        throw new Exception("Timezone issues that will cause issues with the upgrade detected");
                    }

                    // Update the tz db
                    Logger.Debug("Applying new timezone data");
                    scriptOutput = SqlPlusUtils.LaunchSqlFile(
                                        oraSysUser,
                                        oraSysPwd,
                                        true,
                                        Path.Combine(oracoreDirectory, @"upg_tzv_apply.sql"));

                    // Check for any errors in the output
                    if (!scriptOutput.Contains("INFO: Total failures during update of TSTZ data: 0"))
                    {
                        Logger.Debug("Errors detected during timezone data upgrade");
                        throw new Exception("Errors detected during timezone data upgrade");
                    }
                }
                finally
                {
                    // Runs on every path after the version check, including failures, and removes
                    // the extraction folder itself as well as its contents.
                    var extractedLocation = new DirectoryInfo(zoneInfoDirectory);
                    extractedLocation.DeleteFolderRecursive(DirectoryInfoExtensions.FolderDeleteOptions.DeleteRootFolder);
                }
            }
        }

        /// <summary>
        /// Upgrade the database data catalog using the given oracle install
        /// </summary>
        public static void UpgradeDbCatalog(string oraHomeDir, string oracleSid, string oraBaseDir)
        {
            // Runs Oracle's parallel upgrade driver on catupgrd.sql. The working directory is
            // rdbms\admin, and ORACLE_SID selects the instance.
            using (new LogFun(oraHomeDir, oracleSid, oraBaseDir))
            {
                // Upgrade the self-describing Oracle metadata,
                //   including system packages and other system objects.
                // Catalog means the self-describing Oracle metadata
                //   contained in the SYSTEM and SYSAUX tablespaces.
                var perlDir = Path.Combine(oraHomeDir, "perl\\bin");
                var cmd = Path.Combine(perlDir, "perl.exe");

                var oraDiagLogsDir = Path.Combine(oraBaseDir, "diag");
                var procCount = Environment.ProcessorCount;
                // Parallelism is sized from the logical CPU count. 16 CPUs give 12 workers, 8 give
                // 4, and 1 gives max(0, 1) = 1.
                var catctlThreads = (procCount > 8) ? procCount - 4 : Math.Max(procCount / 2, 1);
                var args = string.Format("catctl.pl -n {0} -l {1} catupgrd.sql", catctlThreads, oraDiagLogsDir);
                var dirname = Path.Combine(oraHomeDir, "rdbms\\admin");
                var env = new Dictionary<string, string> { { "ORACLE_SID", oracleSid } };
                // The launch is not logged, and only the exit code decides success. Detailed
                // results go to the logs under the diag folder.
                var rc = ProcessUtils.LaunchAppNoLogging(cmd, dirname, args, env, ProcessUtils.WaitType.WaitIndefinate, 0);
                if (rc != 0)
                    throw new Exception("Unable to upgrade the database catalog: error " + rc);
            }
        }

        /// <summary>
        /// Create SQL that may be executed against an oracle DBA to create a data file in the given tablespace
        /// </summary>
        /// <param name="driveLetter">path to folder (drive letter), e.g. c</param>
        /// <param name="tablespace">tablespace name. should be one of: system, sysaux, selralin*, temp </param>
        /// <param name="fileNumber">sequence number of datafile (usually start at 2)</param>
        /// <param name="initialSize">initial size of the datafile</param>
        /// <returns>SQL to run against DBA user</returns>
        internal static string GenerateSqlToCreateDatafile(string driveLetter, string tablespace, int fileNumber, string initialSize)
        {
            // Creates the target folder as soon as the SQL text is built, so the folder exists
            // even if the statement is never run.
            var fileName = Tablespace.MakeDatafileName(driveLetter, tablespace, fileNumber);
            //create the directory
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(fileName));

            // Example: tablespace WATSTREAMBLOB, file number 4 and size 400M give "ALTER
            // TABLESPACE WATSTREAMBLOB ADD DATAFILE '<name>' SIZE 400M AUTOEXTEND ON NEXT 1G
            // MAXSIZE 20G;" followed by a newline.
            var sql =
            string.Format(
                //i.e. ALTER TABLESPACE <tablespace> ADD DATAFILE '<diskdrive><filename>' SIZE 500M AUTOEXTEND ON NEXT 1G MAXSIZE 20G;
                "ALTER TABLESPACE {0} ADD DATAFILE '{1}' SIZE {2} AUTOEXTEND ON NEXT 1G MAXSIZE 20G;", tablespace,
                fileName, initialSize) + Environment.NewLine;
            return sql;
        }

        /// <summary>
        /// Assumes that given tablespace name has multiple files, i.e. SelralinStreamBlob_01.dbf, SelralinStreamBlob_02.dbf
        /// Returns the highest number.  Does not do a second metric of the highest number is really in the commontable
        /// </summary>
        /// <param name="tableSpaceName">i.e. SelralinStreamBlob</param>
        /// <param name="dbSysUsername">SYSDBA</param>
        /// <param name="dbSysPwd">ENCRYPTED PWD</param>
        private static int GetHighestNumberedDataFile(string tableSpaceName, string dbSysUsername, string dbSysPwd)
        {
            // Starts at 1, so when no numbered file is found the caller's first new file gets
            // number 2.
            int number = 1;
            using (new LogFun(tableSpaceName))
            {
                var sqlScript = string.Format(@"select file_name from dba_data_files where UPPER(tablespace_name)='{0}';",
                                              tableSpaceName.ToUpper());
                sqlScript = SqlPlusUtils.AddSqlScriptHeader(sqlScript,
                                                            ScriptOptions.All);
                var driveLetters = SqlPlusUtils.LaunchSqlScript(sqlScript, dbSysUsername, dbSysPwd, true);
                using (var rdr = new StringReader(driveLetters))
                {
                    string f;
                    while ((f = rdr.ReadLine()) != null)
                    {
                        var filesonly = Path.GetFileNameWithoutExtension(f);
                        //CouldbeLongUppercasetablespacename_Filesize.dbf
                        var fileinquestion =
                            int.Parse(filesonly.Replace(tableSpaceName.ToUpper(), "") /*CouldbeLong_Filesize.dbf*/);
                        number = Math.Max(number, fileinquestion);
                    }
                }
            }
            return number;
        }
        #endregion

        public static void ChangeMachineNameAndDeviceId(string udbxFile, string oraSysUsername, string oraSysPwd)
        {
            // Rewrites the service addresses to the current machine name, using two fixed ports.
            ConfigEditor.UpdateServiceUris(Environment.MachineName, 58070u, 58080u);

            // Update pdfdevice.dat and devicemapping.dat -- old device id was Machine SID + old machine name
            var installer = new InstallationRegistrar();
            var dbInfo = DatabaseExportInfoModel.Load(udbxFile);
            // The device id is taken from the export descriptor, so the restored installation
            // keeps the id of the exported one.
            installer.ConfigureDeviceId(new Guid(dbInfo.InstallData.DeviceId));
        }

        /// <summary>
        /// Shutdown the asm module. This is the same between 11g and 12c
        /// </summary>
        public static void ShutdownAsm(string asmHomeDir)
        {
            using (new LogFun(asmHomeDir))
            {
                var cmd = Path.Combine(asmHomeDir, "bin", "srvctl.bat");
                // The srvctl exit code is discarded, and "-f" forces the stop.
                ProcessUtils.LaunchAppAndWait(cmd, "stop asm -f");
            }
        }

        /// <summary>
        /// Shutdown the oracle datbase console process to free files
        /// </summary>
        public static void ShutdownOem(string oracleHomeDir, bool forceShutdown = true)
        {
            // Never throws. All exceptions are logged as warnings, including the one
            // ServiceController.Status raises when the console service does not exist.
            using (new LogFun(oracleHomeDir))
            {
                try
                {
                    var cmd = Path.Combine(oracleHomeDir, "bin", "emctl.bat");
                    // emctl finds the database console by this unique-name variable, which is set
                    // only for the launched process.
                    var env = new Dictionary<string, string> { { "oracle_unqname", "UNIFI" } };

                    // oracle oem sometimes refuses to shutdown via the correct method of emctl stop dbconsole
                    // it returns "already stopped" even when it is not stopped. and then the oem blocks files.
                    // only workaround is kill the service, but this gives an exception counted against success of install
                    // so we kill the service and catch the exception, exiting gracefully

                    var result = ProcessUtils.LaunchAppAndWait(cmd, "stop dbconsole", env);

                    // Exit codes 0 and 3 are both logged as a successful stop. Either way, the
                    // Windows service state below decides whether a forced stop follows.
                    if (result == 0 || result == 3)
                        Logger.Info("Successfully stopped Oracle DB Console Unifi Service via emctl. Return code is {0}",
                                    result);
                    else
                    {
                        Logger.Info("emctl return code is {0}", result);
                    }

                    var oracleOEM = new ServiceController("OracleDBConsoleUNIFI");
                    ServiceControllerStatus oracleStatus = oracleOEM.Status;
                    bool stopped = oracleStatus == ServiceControllerStatus.Stopped;
                    if (stopped)
                    {
                        Logger.Info("Windows reports Oracle DB Console Unifi Service is stopped");
                    }
                    else // but the emctl may have worked
                    {
                        Logger.Warn("Windows reports Oracle DB Console Unifi Service is not stopped");
                        if (forceShutdown)
                        {
                            Logger.Warn("Oracle OEM failed to shutdown, terminating process");
                            // Forced termination runs only when the service is still not Stopped
                            // and the caller allows it. With forceShutdown false, a running
                            // console is only reported.
                            ServiceUtil.StopService("OracleDBConsoleUNIFI", TimeSpan.FromMinutes(1), ServiceUtil.TerminationOptions.WithExtremePrejudice, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Encountered Exception in ShutdownOem: {0}", ex);
                    // do not fail the install if the service doesnt exist
                }
            }
        }

        /// <summary>
        /// Deconfigure 11g of ASM and clusterware
        /// http://docs.oracle.com/cd/E11882_01/install.112/e41961/
        /// </summary>
        public static void DeconfigureOracle11g(string asmHomeDir)
        {
            // Removes the Oracle Restart (HAS) configuration first, then the clusterware
            // configuration. Both scripts run with -force under the home's own perl and library
            // paths.
            using (new LogFun(asmHomeDir))
            {
                var perlDir = Path.Combine(asmHomeDir, "perl\\bin");
                var cmd = Path.Combine(perlDir, "perl.exe");
                string args;

                int rc;
                string stdout;

                // Deconfigure ASM
                args = string.Format(@"-I{0} -I{1} {2} -deconfig -force",
                                     Path.Combine(asmHomeDir, @"perl\lib"),
                                     Path.Combine(asmHomeDir, @"crs\install"),
                                     Path.Combine(asmHomeDir, @"crs\install\roothas.pl"));

                // If the first step fails, the clusterware step is not attempted. The captured
                // output goes into the exception text.
                rc = ProcessUtils.LaunchAppAndWait(cmd, args, out stdout);
                if (rc != 0)
                {
                    throw new Exception("ERROR: Failed to deconfigure database advanced storage\r\nLOG: " + stdout);
                }
                // Deconfig Oracle Clusterware
                args = string.Format(@"-I{0} -I{1} {2} -deconfig -force",
                                     Path.Combine(asmHomeDir, @"perl\lib"),
                                     Path.Combine(asmHomeDir, @"crs\install"),
                                     Path.Combine(asmHomeDir, @"crs\install\rootcrs.pl"));

                rc = ProcessUtils.LaunchAppAndWait(cmd, args, out stdout);
                if (rc != 0)
                {
                    throw new Exception("ERROR: Failed to deconfigure database\r\nLOG: " + stdout);
                }
            }
        }

        /// <summary>
        /// Starts the ASM instance from the home's init+ASM.ora rather than from an spfile,
        /// connecting with the sysasm role and ORACLE_SID set to +ASM.
        /// </summary>
        internal static void StartAsm(string asmHomeDir, string oraSysUser, string oraSysPwd)
        {
            using (new LogFun(asmHomeDir))
            {
                var env = new Dictionary<string, string> { { "ORACLE_SID", "+ASM" } };
                var scriptPath = Path.Combine(asmHomeDir, "database", "init+ASM.ora");
                var script = string.Format("startup pfile='{0}';", EscapeSqlLiteral(scriptPath));

                SqlPlusUtils.LaunchSqlScript(script, oraSysUser, oraSysPwd, true, null, null, env, "sysasm");
            }
        }

        // Copies locally called scripts to a neutral location from where it can be run
        // This is needed because the working directory needs to be the same as the location of the script(s) being ran
        // An alternative approach would be to download the batch to a neutral location
        public static void RunDRBatch(string kitdir, string targetDir)
        {
            // Runs the kit's UpgradeWGR.bat from a scripts folder under the install drive's root,
            // then copies the two .ora files it writes into targetDir.
            using (new LogFun())
            {
                var installer = new InstallationRegistrar();
                // GetPathRoot yields the root with a trailing backslash. For an install directory
                // "D:\Apps\X" it is "D:\", and the scripts folder is created under D:\.
                var driveLetter = Path.GetPathRoot(installer.InstallDir);
                var WinTempFolder = Path.Combine(driveLetter, @"talrelor\tmp\scripts");
                System.IO.Directory.CreateDirectory(WinTempFolder);

                string cmdFilePath = Path.Combine(WinTempFolder, "UpgradeWGR.bat");
                File.Copy(Path.Combine(kitdir, "UpgradeWGR.bat"), cmdFilePath, true);
                // Both spellings are replaced because the replacement matches case, so every
                // hard-coded c:\ or C:\ path in the copied batch now points at the install drive.
                CustomActionUtils.ReplaceStringInFile(cmdFilePath, @"c:\", driveLetter);
                CustomActionUtils.ReplaceStringInFile(cmdFilePath, @"C:\", driveLetter);

                string stdout;
                // Password required, hardcoded here for consistency across Talrelor software
                var rc = ProcessUtils.LaunchAppAndWait(cmdFilePath, WinTempFolder, "<DB_SYS_PASSWORD>", out stdout);

                if (rc != 0)
                {
                    throw new Exception("ERROR: Failed run UpgradeWGR \r\nLOG: " + stdout);
                }

                // Copy the files from the temp location to the database location as required.
                string[] ora_filenames = { "initUNIFI.ora", "init+ASM.ora" };

                foreach (var filename in ora_filenames)
                {
                    var sourceFilename = Path.Combine(WinTempFolder, filename);
                    var destFilename = Path.Combine(targetDir, filename);

                    Logger.Debug("Copying {0} from {1} to {2}", filename, sourceFilename, destFilename);
                    // Delete target .ora file before copying the DR.ora file to it
                    if (File.Exists(destFilename))
                    {
                        Logger.Debug("Deleting existing file {0}", destFilename);
                        FileUtils.DeleteFile(destFilename, FileUtils.FileDeleteOptions.DeleteRetryOnError);
                    }

                    File.Copy(sourceFilename, destFilename);
                }
                Logger.Debug("RunDRBatch exiting rc={0}", rc);
            }
        }

        /// <summary>
        /// Sets the start mode of the Oracle Automatic Storage Manager (ASM) instance
        /// to auto for compatibility with the workstation
        /// </summary>
        /// <param name="asmHomeDir">path to asm home dir</param>
        /// <param name="asmSid">asm sid name, should be "ASM" or "+ASM"</param>
        internal static void SetAsmAutoStartMode(string asmHomeDir, string asmSid)
        {
            // Changes the ASM instance service to automatic start, then applies the same log scan,
            // exit-code check and log rename as the other oradim helpers.
            using (new LogFun(asmSid))
            {
                var oradimExe = Path.Combine(asmHomeDir, "bin", "oradim.exe");
                var args = string.Format(@"-edit -asmsid {0} -startmode a", asmSid);
                var rc = ProcessUtils.LaunchAppAndWait(oradimExe, args);

                // read log file and look for errors
                var logfile = Path.Combine(asmHomeDir, "database", "oradim.log");
                var errors = CollectOracleLogFile(logfile);
                if (errors > 0)
                    throw new Exception(string.Format("Unable to set asm start mode to auto: {0} errors encountered", errors));

                if (rc != 0)
                    throw new Exception("Unable to set asm start mode to auto: error " + rc);
                // oradim succeeded, rename logfile so it is not grabbed by m:/talrelor/tmp/collectdbafiles.bat
                if (File.Exists(logfile))
                    File.Move(logfile, Path.ChangeExtension(logfile, "edit-asmsid.log"));
            }
        }

        public static void SetAsmCompatibility(string compatVersionString)
        {
            using (new LogFun(compatVersionString))
            {
                // can't set env on command line in windows due to bug https://support.microsoft.com/en-gb/kb/2129289
                var env = new Dictionary<string, string>();
                // The ASM instance is selected through the environment of the launched SQL*Plus,
                // because the SID cannot be chosen on the command line here.
                env["ORACLE_SID"] = "+ASM";

                // compatible.asm is set before compatible.rdbms, since the rdbms value of a disk
                // group may not exceed its asm value. Both lines receive the same version.
                var sql5 = SqlPlusUtils.AddSqlScriptHeader(
                    "\r\n" +
                    $"alter diskgroup data set attribute 'compatible.asm'='{EscapeSqlLiteral(compatVersionString)}';\r\n" +
                    $"alter diskgroup data set attribute 'compatible.rdbms'='{EscapeSqlLiteral(compatVersionString)}';",
                    ScriptOptions.ExitOnError | ScriptOptions.AlterSession);
                // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
                SqlPlusUtils.LaunchSqlScript(sql5, "", "", true, null, null, env, "sysasm");
            }
        }

        public static void SetDatabaseCompatibility(string compatVersionString, string oraSysUser, string oraSysPwd)
        {
            // SCOPE=SPFILE writes the value only to the server parameter file, so it takes effect
            // at the next instance restart.
            var sql4 = SqlPlusUtils.AddSqlScriptHeader($"ALTER SYSTEM SET compatible=\"{compatVersionString}\" SCOPE=SPFILE;", ScriptOptions.ExitOnError | ScriptOptions.AlterSession);
            // By default SqlPlusUtils.LaunchSqlScript uses the everest database connection string.  User management means we need to connect as waterstore.
            SqlPlusUtils.LaunchSqlScript(sql4, oraSysUser, oraSysPwd, true);
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so the value stays inside a quoted SQL string. D:\O'Brien
            // becomes D:\O''Brien, and null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Pairs a tablespace name with the bytes it must hold after import.
        /// CreateDataFilesForImport compares Size directly with MaxUsableFreeSpace.
        /// </summary>
        private class TSUsageData
        {
            public ulong Size { get; set; }

            public string TableSpaceName { get; set; }
        }
    }
}
