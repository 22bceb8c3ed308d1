/*
 * Writes diagnostic snapshots of the machine to the debug log: every environment variable as a
 * name=value line, and the text report of SystemInfo.exe. Failures while gathering either snapshot
 * are logged by message rather than thrown.
 */
using System;
using System.Collections;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Diagnostic tools related to reporting current computer state
    /// </summary>
    public class Telemetry
    {
        /// <summary>
        /// Reports current environment variables to the log debug output
        /// </summary>
        public static void ReportEnvironmentVariables()
        {
            using (new LogFun())
            {
                try
                {
                    var output = string.Empty;

                    // One name=value line per variable, in the order the dictionary enumerates
                    // them, all logged as a single entry.
                    IDictionary envVars = Environment.GetEnvironmentVariables();
                    foreach (DictionaryEntry obj in envVars)
                    {
                        output += obj.Key + "=" + obj.Value + Environment.NewLine;
                    }

                    Logger.Debug("*** ENVIRONMENT VARIABLES *** " + Environment.NewLine + output);
                }
                catch (Exception ex)
                {
                    Logger.Debug("Failed to gather environment variables: " + ex.Message);
                }
            }
        }

        public static void ReportSystemInfo()
        {
            using (new LogFun())
            {
                try
                {
                    // SystemInfo.exe output is captured by a batch file that redirects it into an
                    // empty temp file; the batch file has a fixed name in the temp folder, so each
                    // call overwrites it.
                    var tmpFile = System.IO.Path.GetTempFileName();
                    var batFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SelralinGetSysInfo.bat");
                    System.IO.File.WriteAllText(batFile,
	                    "SystemInfo.exe > \"" + tmpFile + "\"");
                    ProcessUtils.LaunchAppAndWait(batFile, string.Empty);

                    // The report is read only after the batch run has been waited for, and both
                    // files are deleted after logging.
                    using (var reader = System.IO.File.OpenText(tmpFile))
                    {
	                    string s = reader.ReadToEnd();
	                    Logger.Debug("*** SYSTEM INFORMATION *** \r\n" + s);
                    }
                    
                    System.IO.File.Delete(tmpFile);
                    System.IO.File.Delete(batFile);
                }
                catch (Exception ex)
                {
                    Logger.Debug("Failed to gather system information: " + ex.Message);
                }
            }
        }
    }
}
