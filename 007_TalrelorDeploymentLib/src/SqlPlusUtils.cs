/*
 * Builds and runs SQL*Plus scripts and reads their output. Script text gets exit-on-error and
 * formatting headers and is written to a randomly named .sql file that ends with exit;. That file
 * is passed to sqlplus.exe, which is found through the ORACLE_HOME value in the registry. Every
 * launch path ends in _LaunchSqlFile, which builds the command line, starts the process and waits
 * for it, counts Oracle error codes in the console output and, when asked, throws on a non-zero
 * exit code. The wrapper methods differ in which account they use, whether they throw or return
 * -1, and who deletes the temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Flags for AddSqlScriptHeader; ExitOnAnyError is 1|2, JustResults is 4|8|16|32 (feedback,
    /// verify, heading and formatting all off), and All sets all eight bits. ExitOnError and
    /// ExitWhenever are 1|2 as well (both WHENEVER ... EXIT lines) and TermExitWithStatus is 1
    /// (end the run with the SQL error code as exit status); SetLimits, AlterSession and
    /// SuppressShowErrors add SQL*Plus session settings of their own and are not part of All.
    /// </summary>
    [Flags]
    public enum ScriptOptions
    {
        ExitOnSqlError = 0x01,
        ExitOnOsError = 0x02,
        ExitOnAnyError = 3,
        NoFeedback = 4,
        NoVerify = 8,
        NoHeading = 16,
        NoFormatting = 32,
        UsePipeSeparator = 64,
        LineSize = 128,
        JustResults = 60,
        All = 255,
        ExitOnError = ExitOnSqlError | ExitOnOsError,
        ExitWhenever = ExitOnSqlError | ExitOnOsError,
        TermExitWithStatus = ExitOnSqlError,
        SetLimits = 0x100,
        AlterSession = 0x200,
        SuppressShowErrors = 0x400
    }

    public class SqlPlusUtils
    {
        public const char PipeSeparator = '|';
        private const string _dbTalrelorUnifi1User = "TalrelorUnifi1";

        /// <summary>
        /// Headers are added in a fixed order ahead of the caller's SQL; e.g. JustResults gives
        /// feedback off, heading off, verify off and clear columns, with no WHENEVER lines, and the
        /// numf line is added whatever the options.
        /// </summary>
        public static string AddSqlScriptHeader(string inputSql, ScriptOptions options = ScriptOptions.All)
        {
            string headers = string.Empty;

            if (IsOptionSet(options, ScriptOptions.ExitOnSqlError))
                headers += "WHENEVER SQLERROR EXIT SQL.SQLCODE;\r\n";
            if (IsOptionSet(options, ScriptOptions.ExitOnOsError))
                headers += "WHENEVER OSERROR EXIT 1;\r\n";

            if (IsOptionSet(options, ScriptOptions.NoFeedback))
                headers += "set feedback off;\r\n";
            if (IsOptionSet(options, ScriptOptions.NoHeading))
                headers += "set heading off;\r\n";
            if (IsOptionSet(options, ScriptOptions.NoVerify))
                headers += "set verify off;\r\n";

            if (IsOptionSet(options, ScriptOptions.NoFormatting))
                headers += "clear columns;\r\n";
            if (IsOptionSet(options, ScriptOptions.UsePipeSeparator))
                headers += "set colsep |\r\n";
            if (IsOptionSet(options, ScriptOptions.LineSize))
                headers += "set linesize 9999\r\nset trimspool on\r\n";
            // Client-side settings only: ExitOnError|AlterSession also heads "startup" on an idle
            // instance, where any statement sent to the server would fail.
            if (IsOptionSet(options, ScriptOptions.SetLimits))
                headers += "set linesize 9999\r\nset pagesize 50000\r\nset long 100000\r\n";
            if (IsOptionSet(options, ScriptOptions.AlterSession))
                headers += "set sqlblanklines on\r\n";
            if (IsOptionSet(options, ScriptOptions.SuppressShowErrors))
                headers += "set showmode off\r\n";
            // show all 20 decimal digits of NUMBER
            headers += "set numf 99999999999999999999\r\n";
            headers += inputSql;
            return headers;
        }

        public static string FailSqlOnError(string inputSql)
        {
            // A ';' is added when missing, then exit; when the text does not already end with it,
            // e.g. "drop table t" ends as "drop table t;" followed by exit; on its own line.
            string newSqlScript = string.Format("WHENEVER SQLERROR EXIT SQL.SQLCODE;\r\nWHENEVER OSERROR EXIT 1;\r\n{0}", inputSql);
            if (!newSqlScript.EndsWith(";"))
                newSqlScript += ";";
            if (!newSqlScript.EndsWith("exit;"))
                newSqlScript += "\r\nexit;";
            return newSqlScript;
        }

        public static string GetFirstSqlResultsLine(string consoleOutput)
        {
            // NOTE: "ConsoleOutput" comes back with "\r\n" line endings, not "\n"
            string[] lines = consoleOutput.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Returns the first non-empty line after the first line that starts with ---, trimmed;
            // e.g. lines COUNT(*), ---------- and 42 give "42". Output with no such line, or with
            // nothing after it, is logged and throws InvalidDataException.
            var foundBarrier = false;

            // short-circuit the successful no record case
            if (lines.Length == 2)
                return "0";
            foreach (var line in lines)
            {
                if (foundBarrier)
                {
                    return line.Trim();
                }
                if (line.Trim().StartsWith("---"))
                {
                    foundBarrier = true;
                }
            }

            var errorString = string.Format("ERROR: Failed to get SQL result line from the following output data: \r\n{0}", consoleOutput);
            Logger.Write(LogLevel.Debug, errorString);
            throw new InvalidDataException(errorString);
        }

        public static string GetOracleHome()
        {
            using (var log = new LogFun())
            {
                // Keys under HKLM\SOFTWARE\ORACLE are tried in this fixed order, and the first one
                // present wins even if its ORACLE_HOME is missing or not a string, in which case
                // null is returned; it throws only when none of the keys exists.
                var keys = new[] { "KEY_ISD", "KEY_UNIFI12C", "KEY_UNIFI", "KEY_ASM12C", "KEY_ASM" };

                foreach (var key in keys)
                {
                    string subkey = "SOFTWARE\\ORACLE\\" + key;
                    if (DepRegistry.Exists(Microsoft.Win32.RegistryHive.LocalMachine, subkey))
                    {
                        using (var regKey = DepRegistry.Open(Microsoft.Win32.RegistryHive.LocalMachine, subkey, true))
                        {
                            return regKey.GetValue("ORACLE_HOME") as string;
                        }
                    }
                }

                throw new Exception("Failed to find Oracle Home directory.");
            }
        }

        public static int LaunchSqlFile(string username, string password, bool as_sysdba, string sqlFile, string additionalArguments,
                                        bool? useListener = null, string listenerServiceName = null)
        {
            // Returns sqlplus's exit code without throwing on failure and discards the console
            // output; useListener and listenerServiceName pass straight through.
            string consoleOutput;
            return _LaunchSqlFile(username, password, as_sysdba, sqlFile, additionalArguments, out consoleOutput, null, null, useListener, listenerServiceName: listenerServiceName);
        }

        /// <summary>
        /// Runs the sql script and returns the results, throws an exception if running the script returns a non-zero exit code
        /// </summary>
        /// <exception cref="Exception">If specified file doesn't exist or the script returns a non-zero exit code</exception>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="as_sysdba"></param>
        /// <param name="sqlFile">path to file to run</param>
        /// <returns></returns>
        public static string LaunchSqlFile(string username, string password, bool as_sysdba, string sqlFile)
        {
            string consoleOutput;
            // throwOnError makes a non-zero exit code throw; otherwise the full console output is
            // returned.
            _LaunchSqlFile(username, password, as_sysdba, sqlFile, string.Empty, out consoleOutput, throwOnError: true);
            return consoleOutput;
        }

        /// <summary>
        /// Starts the sql script as the 'SelralinStaticUser'.  Note that Feedback option must be turned off for the monitor to
        /// function.
        /// </summary>
        /// <param name="sqlFile"></param>
        /// <param name="SelralinStaticUserPasswd"></param>
        /// <param name="additionalArguments"></param>
        /// <returns></returns>
        public static int LaunchSqlFileAsSelralinStaticUser(string sqlFile, string SelralinStaticUserPasswd, string additionalArguments = "")
        {
            // Runs the file under the fixed _dbTalrelorUnifi1User account; any exception, such as
            // a missing file or a missing sqlplus.exe, is reported and turned into -1, while a
            // non-zero exit code from the script is returned as it is.
            try
            {
                string password = SelralinStaticUserPasswd;
                return SqlPlusUtils.LaunchSqlFile(_dbTalrelorUnifi1User, password, false, sqlFile, additionalArguments);
            }
            catch (Exception ex)
            {
                Logger.ReportException("Failed to launch sql script: " + sqlFile, ex);
                return -1;
            }
        }

        /// <summary>
        /// Launches the specified sql script from the current console session.  Note that Feedback option must be turned off for the monitor to
        /// function.
        /// </summary>
        /// <exception cref="Exception">If the sql script returns a non-zero exit code</exception>
        /// <param name="inputScript"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="as_sysdba"></param>
        /// <param name="handler">The optional data received handler for console output of the program.</param>
        /// <param name="useListener">Force SQL*Plus to use Oracle listener for connections</param>
        /// <param name="environmentVars">Optional collection of environment variables to pass to sql*plus.exe</param>
        /// <param name="principalName">Name of principal, default: 'sysdba'</param>
        /// <param name="procInfoDelegate">An delegate that exposes the ProcessInfo, run PRIOR to Process.Start()</param>
        /// <param name="listenerServiceName"></param>
        /// <param name="throwOnError"></param>
        /// <param name="sysdba">Same as as_sysdba: connect as the principal.</param>
        /// <param name="runAsUser">Principal to connect as ("sysdba", "sysasm"); implies a principal login.</param>
        /// <param name="flatOutput">Plain output: no page breaks, headings or feedback lines.</param>
        /// <param name="envVariables">Further environment variables for sql*plus.exe.</param>
        /// <param name="showFeedback">Turn SQL*Plus feedback (row counts, "... created.") and the DBMS_OUTPUT lines of PL/SQL blocks on.</param>
        /// <param name="asSysDba">Same as as_sysdba: connect as the principal.</param>
        /// <returns>The console output from the sqlplus process.</returns>
        public static string LaunchSqlScript(string inputScript, string username, string password, bool as_sysdba = false,
                                      DataReceivedEventHandler handler = null,
                                      bool? useListener = null,
                                      Dictionary<string, string> environmentVars = null,
                                      string principalName = "sysdba",
                                      Action<ProcessStartInfo> procInfoDelegate = null, 
                                      string listenerServiceName = null,
                                      bool throwOnError = true,
                                      bool sysdba = false,
                                      string runAsUser = null,
                                      bool flatOutput = false,
                                      Dictionary<string, string> envVariables = null,
                                      bool showFeedback = false,
                                      bool asSysDba = false)
        {
            as_sysdba = as_sysdba || sysdba || asSysDba || runAsUser != null;
            principalName = runAsUser ?? principalName;
            if (envVariables != null)
            {
                environmentVars = environmentVars == null ? new Dictionary<string, string>() : new Dictionary<string, string>(environmentVars);
                foreach (var pair in envVariables)
                    environmentVars[pair.Key] = pair.Value;
            }
            if (flatOutput)
                inputScript = "set pagesize 0\r\nset heading off\r\nset feedback off\r\n" + inputScript;
            if (showFeedback)
                inputScript = "set feedback on\r\nset serveroutput on\r\n" + inputScript;

            // write the script to a file
            string sqlFile = GenerateTempSqlScriptFile(inputScript);

            string consoleOutput;
            // The temporary file is deleted in finally whether or not the run throws; with the
            // default throwOnError, a non-zero exit code throws after the output has been
            // captured.
            try
            {
                _LaunchSqlFile(username, password, as_sysdba, sqlFile, string.Empty, out consoleOutput,
                    environmentVars, handler, useListener, principalName, procInfoDelegate, throwOnError, listenerServiceName);
            }
            finally
            {
                File.Delete(sqlFile);
            }
            return consoleOutput;
        }

        public static int LaunchSqlScriptAsSelralinStaticUser(string sqlScript, string selralinStaticUserPasswd, out string consoleOutput)
        {
            try
            {
                // Relies on LaunchSqlScript's default throwOnError, so any non-zero exit ends up
                // here as -1 with empty output; 0 means sqlplus exited with 0.
                consoleOutput = LaunchSqlScript(sqlScript, _dbTalrelorUnifi1User, selralinStaticUserPasswd, false);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.ReportException("Failed to launch sql script", ex);
                consoleOutput = string.Empty;
                return -1;
            }
        }

        /// <summary>
        /// Runs the specified sql file after inserting commands to exit if an error occurs
        /// </summary>
        /// <param name="sqlFile"></param>
        /// <param name="SelralinStaticUserPasswd"></param>
        /// <param name="additionalArguments"></param>
        /// <returns></returns>
        public static int LaunchWrappedSqlFileAsSelralinStaticUser(string sqlFile, string SelralinStaticUserPasswd, string additionalArguments = "")
        {
            using (LogFun log = new LogFun(sqlFile))
            {
                // strip double quotes (ensure this is the only instance, because oracle might not accept the file}
                var cleanPath = sqlFile.Replace("\"", "");
                // Quotes are removed before the checks, and paths containing spaces are refused
                // because the path goes unquoted into the @ line of the wrapper script.
                if (cleanPath.Contains(" "))
                    throw new Exception("File name is not permitted to contain spaces: " + sqlFile);
                if (!File.Exists(cleanPath))
                    throw new FileNotFoundException(cleanPath);

                // The script file to run inserts SQL to exit if a SQL error occurs, and includes the original file.
                string script = string.Format("WHENEVER SQLERROR EXIT SQL.SQLCODE;\r\n" +
                                              "WHENEVER OSERROR EXIT 1;\r\n" +
                                              "@{0}{1};\r\nexit;",
                    cleanPath,
                    string.IsNullOrEmpty(additionalArguments) ? "" : " " + additionalArguments);

                // need to write it to a temp folder with same existing folder as the original file.
                // because of the way oracle runs scripts that call other scripts, an exception would occur if the file to run
                // isn't in the same folder as the original script
                var targetFolder = Path.GetDirectoryName(Path.GetFullPath(cleanPath));

                // The wrapper, e.g. the two WHENEVER lines, then @C:\db\a.sql arg1; and exit;, is
                // written into the original file's folder, and GenerateTempSqlScriptFile leaves it
                // unchanged because it already ends with exit;.
                var newPath = GenerateTempSqlScriptFile(script, targetFolder);

                try
                {
                    var password = SelralinStaticUserPasswd;
                    // This overload throws on a non-zero exit code, so 0 is returned only after a
                    // successful run; failures propagate to the caller while finally still removes
                    // the wrapper without throwing.
                    LaunchSqlFile(_dbTalrelorUnifi1User, password, false, newPath);
                    return 0;
                }
                finally
                {
                    FileUtils.DeleteFile(newPath, FileUtils.FileDeleteOptions.NeverThrow);
                }
            }
        }

        #region Helper methods

        /// <summary>
        /// Looks for a line in the output that looks like Oracle or SqlPlus has reported an error.
        /// </summary>
        /// <param name="consoleOutput"></param>
        /// <returns>The number of errors found</returns>
        public static int CountAndLogOracleErrors(string consoleOutput)
        {
            // Each prefix must be followed by exactly its digit count and a colon, e.g.
            // "ORA-00942:" and "SP2-0310:" count while "ORA-942:" does not; the total is logged
            // together with its breakdown.
            var oraCount = Regex.Matches(consoleOutput, "ORA-[0-9]{5}:").Count;
            var plsCount = Regex.Matches(consoleOutput, "PLS-[0-9]{5}:").Count;
            var sysCount = Regex.Matches(consoleOutput, "SYS-[0-9]{5}:").Count;
            var sp2Count = Regex.Matches(consoleOutput, "SP2-[0-9]{4}:").Count;
            var count = oraCount + plsCount + sysCount + sp2Count;
            Logger.Debug("{0} Oracle errors found ({1} ORA, {2} PLS, {3} SYS. {4} SP2)",
                         count, oraCount, plsCount, sysCount, sp2Count);
            return count;
        }
        

        private static string GenerateTempSqlScriptFile(string inputScript, string targetFolder = null)
        {
            // e.g. "select 1 from dual" becomes "select 1 from dual;" followed by exit; on a new
            // line, while text already ending in exit; is left as it is.
            string script = inputScript;
            // make sure the file ends with a ';' and exit, otherwise the result code will not be as expected
            if (!script.EndsWith(";"))
            {
                script += ";";
            }
            if (!script.EndsWith("exit;"))
            {
                script += "\r\nexit;";
            }

            // Without a target folder the file goes to the user's temp path under a random name
            // with a .sql extension; the whole script is logged at debug level, and deleting the
            // file is left to the caller.
            if (string.IsNullOrEmpty(targetFolder))
                targetFolder = Path.GetTempPath();
            string sqlFile = Path.Combine(targetFolder, Path.GetRandomFileName() + ".sql");

            var logText = string.Format("Generating sql script: {0}\r\n{1}", sqlFile, script);
            Logger.Debug(logText);

            // ReSharper disable UseUsingStatement
            using (var wr = new StreamWriter(sqlFile, false))
            // ReSharper restore UseUsingStatement
            {
                wr.Write(script);
            }

            return sqlFile;
        }

        private static string GetSqlPlus()
        {
            string sqlplusExe = string.Empty;

            // GetOracleHome throws when no Oracle key exists; a null home, or a home without
            // bin\sqlplus.exe, ends in FileNotFoundException.
            string oracleHome = GetOracleHome();

            if (!string.IsNullOrEmpty(oracleHome))
            {
                sqlplusExe = Path.Combine(oracleHome, @"bin\sqlplus.exe");
            }

            if (!File.Exists(sqlplusExe))
            {
                throw new FileNotFoundException("Could not find SqlPlus.exe");
            }

            return sqlplusExe;
        }

        private static bool IsOptionSet(ScriptOptions options, ScriptOptions flag)
        {
            // Every bit of flag must be set, so a combined flag such as ExitOnAnyError matches
            // only when both exit bits are present.
            return ((options & flag) == flag);
        }

        #endregion


        private static int _LaunchSqlFile(string username, string password, bool as_principal, string sqlFile, string additionalArguments, out string consoleOutput,
                                         Dictionary<string, string> environmentVars = null, DataReceivedEventHandler handler = null,
                                         bool? useListener = null, string principalName = "sysdba", Action<ProcessStartInfo> procInfoDelegate = null,
                                         bool throwOnError = false, string listenerServiceName = null)
        {
            using (LogFun log = new LogFun())
            {
                if (!File.Exists(sqlFile))
                    throw new FileNotFoundException("SQL script not found", sqlFile);

                // The password is registered with LogCensor before the command line that contains
                // it is built and launched.
                if (!String.IsNullOrEmpty(password))
                    LogCensor.AddCensorItem(password);

                // Without an explicit choice, the listener is used only for non-principal logins,
                // and the service name defaults to UNIFI. E.g. user u, password p, not as
                // principal, and file C:\t\x.sql give -L -S u/p@UNIFI  @"C:\t\x.sql" followed by
                // the additional arguments; as principal, the login becomes u/p as sysdba with no
                // listener.
                if (useListener == null)
                    useListener = !as_principal;

                string listener = !useListener.Value ? "" : listenerServiceName ?? "UNIFI";
                if (!string.IsNullOrEmpty(listener))
                    listener = "@" + listener;
                string asSysDba = as_principal ? "as " + principalName : "";

                var args = string.Format("-L -S {0}/{1}{4} {5} @\"{2}\" {3}", username, password, sqlFile, additionalArguments, listener, asSysDba);
                var workingDir = Path.GetDirectoryName(sqlFile);

                // sqlplus is started in the script's own folder, and NLS_LANG defaults to the
                // AL32UTF8 character set unless the caller set it; a dictionary passed in by the
                // caller gains this entry.
                environmentVars = environmentVars ?? new Dictionary<string, string>();
                if (!environmentVars.ContainsKey("NLS_LANG"))
                    environmentVars["NLS_LANG"] = ".AL32UTF8"; 
                
                // Waits with no time limit for sqlplus to exit; handler sees the output as it
                // arrives, and procInfoDelegate can change the start info before launch.
                var exitCode = ProcessUtils.LaunchApp(GetSqlPlus(), workingDir, args, environmentVars,
                                                      ProcessUtils.WaitType.WaitIndefinate, 0, out consoleOutput, handler, procInfoDelegate);
                
                // parse for any Oracle error messages
                var errorCount = CountAndLogOracleErrors(consoleOutput);

                // Only a non-zero exit code combined with throwOnError throws; the error count
                // above is written to the log by CountAndLogOracleErrors.
                if (exitCode != 0 && throwOnError)
                    throw new Exception("Sql script or sqlplus error");

                return exitCode;
            }
        }
    }
}
