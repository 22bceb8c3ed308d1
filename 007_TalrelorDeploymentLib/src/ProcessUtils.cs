namespace Talrelor.Deployment.Lib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Management;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Class that provides main mechanism for running console applications.
    /// </summary>
    public class ProcessUtils
    {
        /// <summary>
        /// Return the full path of process 
        /// </summary>
        public static string GetProcessPath(int processID)
        {
            string MethodResult = null;
            string Query = "SELECT * FROM Win32_Process WHERE ProcessId = " + processID;
            using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Query))
            {
                using (ManagementObjectCollection Collection = Searcher.Get())
                {
                    foreach (var item in Collection)
                    {
                        using (ManagementObject Process = (ManagementObject)item)
                        {
                            MethodResult = Process["ExecutablePath"] as string;
                            Process.Dispose();
                            return MethodResult;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieve whether the process with the specified name is currently running or not.
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length > 0) return true;          
            return false;
        }

        private class ProcessDataReceiver
        {
            private readonly StringBuilder _consoleOutput = new StringBuilder();
            private int _procID;

            public string ConsoleOutput
            {
                get
                {
                    System.Threading.Thread.Sleep(1);

                    lock (_consoleOutput)
                    {
                        return _consoleOutput.ToString();
                    }
                }
            }

            public void DataReceived(object sender, DataReceivedEventArgs e)
            {
                // get the process ID that generated the log message
                try
                {
                    if (_procID == 0)
                    {
                        _procID = ((Process)sender).Id;
                    }
                }
                catch (InvalidOperationException)
                {
                    // log a warning here
                    Logger.Warn("Warning: process has exited prior to all the data being received");
                }

                try
                {
                    lock (_consoleOutput)
                    {
                        if (e.Data != null && !String.IsNullOrEmpty(e.Data))
                        {
                            _consoleOutput.Append(e.Data).Append("\r\n");

                            Logger.Write(LogLevel.Debug, string.Format("PROC({0}) {1}", _procID, LogCensor.ApplyCensor(e.Data)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ReportException("Error while reading console output", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// ForTimeout waits up to the timeout like WaitTimeout, except that a timeout of 0 or less
        /// means no limit.
        /// </summary>
        public enum WaitType { WaitIndefinate, WaitTimeout, NoWait, ForTimeout };

        /// <summary>
        /// Generate wrapped batch file for inputs and write it to specified temp location.
        /// </summary>
        /// <param name="inputScript">the script file needed to be wrapped</param>
        /// <param name="args">the script arguments</param>
        /// <param name="targetFolder">the wrapped file location. Use the TEMP location if specified location null or empty</param>
        /// <returns>the generated wrapped file path</returns>
        private static string GenerateWrappedBatchFile(string inputScript, string args, string targetFolder = null)
        {
            if (String.IsNullOrEmpty(targetFolder))
                targetFolder = Path.GetTempPath();
            string outputScript = Path.Combine(targetFolder, Path.GetRandomFileName() + ".bat");
            string traceMessage = String.Format("Generating batch script: {0}\r\n{1} {2}", outputScript, inputScript, args);
            Logger.Debug(traceMessage);
            using (TextWriter tw = new StreamWriter(outputScript, false))
            {
#pragma warning disable 1587
#pragma warning disable 1570
                /// Note:
                ///     need to escape the BLOCK comments, some thing like below
                ///     since the script will be run as a block class.
                /// @echo Something...
                /// 
                /// rem @call <some script>
                /// 
                /// if %ERRORLEVEL% == 9009 (
                ///     @echo Error: <your error message>
                ///     goto end
                /// ) else (
                ///     @echo Success: <your success message>
                /// )
                /// 
                /// :end
#pragma warning restore
                const string scriptCodes =
@"
    @echo off
    @echo Administrative permissions required. Validing permissions...

    @net session >nul 2>&1
    @if %ERRORLEVEL% == 0 (
        @echo Success: Administrative permissions confirmed.
    ) else (
        @echo Failure: Current permissions inadequate.
    )
";
                tw.Write(scriptCodes);
                string callInputScript = String.Format("call \"{0}\" {1}", inputScript, args);
                tw.WriteLine(callInputScript);
                tw.Close();
            }

            return outputScript;
        }

        #region Launch Functions

        public static int LaunchApp(string cmd, string workingDir, string args, Dictionary<string, string> environmentVars, WaitType waitType, int timeout, out string consoleOutput, DataReceivedEventHandler handler = null, Action<ProcessStartInfo> procInfoDelegate = null)
        {
            using (new LogFun())
            {
                string ext = Path.GetExtension(cmd);
                string wrappedScript = null;
                if (ext != null 
                    && Regex.Matches(ext, @"bat|cmd", RegexOptions.IgnoreCase).Count > 0)
                {
                    // Sometimes the process called by batch file cannot catch appropriate Return Code,
                    // we need wrap it to catch correct Return Code, otherwise some operations may encounter errors.
                    // For uninstall script, there may encounter issue due to script deletes itself, so don't wrap it, just call it directly.
                    if (!cmd.ToLower().Contains("deinstall"))
                    {
                        cmd = wrappedScript = GenerateWrappedBatchFile(cmd, args);
                        args = String.Empty;
                    }
                }
                Logger.Debug(
                    "LaunchApp Parameters:\r\n\tcmd        : {0}\r\n\tworkingDir : {1}\r\n\targs       : {2}\r\n\twaitType   : {3}\r\n\ttimeout    : {4}",
                    cmd, workingDir, args, waitType, timeout);
                consoleOutput = String.Empty;
                var receiver = new ProcessDataReceiver();
                using (var p = new Process())
                {
                    p.StartInfo.Arguments = args;
                    p.StartInfo.FileName = cmd;
                    p.StartInfo.WorkingDirectory = workingDir;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = waitType != WaitType.NoWait;
                    p.StartInfo.RedirectStandardError = waitType != WaitType.NoWait;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.ErrorDialog = false;

                    if (procInfoDelegate != null) procInfoDelegate(p.StartInfo);

                    p.OutputDataReceived += receiver.DataReceived;
                    p.ErrorDataReceived += receiver.DataReceived;

                    if (handler != null)
                    {
                        p.OutputDataReceived += handler;
                        p.ErrorDataReceived += handler;
                    }

                    if (environmentVars != null)
                    {
                        foreach (KeyValuePair<string, string> kv in environmentVars)
                        {
                            p.StartInfo.EnvironmentVariables[kv.Key] = kv.Value;
                        }
                    }


                    // append the _JAVA_OPTIONS to use English always
                    string javaOptionsValue = p.StartInfo.EnvironmentVariables["_JAVA_OPTIONS"];
                    if (string.IsNullOrEmpty(javaOptionsValue)
                        || (!javaOptionsValue.Contains("-Duser.language")))
                    {
                        p.StartInfo.EnvironmentVariables["_JAVA_OPTIONS"] = "-Duser.language=en";
                    }

                    p.Start();
                    if (waitType == WaitType.NoWait)
                    {
                        return 0;
                    }

                    p.BeginErrorReadLine();
                    p.BeginOutputReadLine();

                    // wait here for the process to complete
                    int returnCode = WaitForProcessExit(waitType, timeout, p);

                    consoleOutput = receiver.ConsoleOutput;

                    // The key to being set free
                    p.Close();

                    if (wrappedScript != null) File.Delete(wrappedScript);

                    return returnCode;
                }
            }
        }

        

        private static int WaitForProcessExit(WaitType waitType, int timeout, Process p)
        {
            int returnCode = -1;

            // wait here for the process to complete
            if (waitType == WaitType.WaitIndefinate || (waitType == WaitType.ForTimeout && timeout <= 0))
            {
                p.WaitForExit();

                returnCode = p.ExitCode;
            }
            else
            {
                bool finished = p.WaitForExit(timeout);

                if (finished)
                {
                    p.WaitForExit();
                    returnCode = p.ExitCode;
                }
                else
                {
                    Logger.Write(LogLevel.Debug, "The operation did not complete within a reasonable period of time - terminating");
                    p.Kill();
                    p.WaitForExit();
                }
            }

            // log the RC of the process
            TimeSpan duration = p.ExitTime - p.StartTime;
            Logger.Write(LogLevel.Debug, String.Format("Process Return Code: {0} ({1:0.##}s)", returnCode, duration.TotalSeconds));
            return returnCode;
        }


        /// <summary>
        /// Calls a console application and retrieves the output and exit code. Blocks until the
        /// executable has finished
        /// </summary>
        /// <param name="cmd">The path to the EXE</param>
        /// <param name="workingDir">The working dir for the command - can be null or empty if not specified</param>
        /// <param name="args">Any arguments</param>
        /// <param name="consoleOutput">An out variable to capture the output of the process</param>
        /// <returns>The return code</returns>
        public static int LaunchAppAndWait(string cmd, string workingDir, string args, out string consoleOutput, DataReceivedEventHandler handler = null)
        {
            return LaunchApp(cmd, workingDir, args, null, WaitType.WaitIndefinate, 0, out consoleOutput, handler);
        }

        public static int LaunchAppAndWaitNoLogging(string cmd, string args)
        {
            return LaunchAppNoLogging(cmd, Path.GetDirectoryName(cmd), args, null, WaitType.WaitIndefinate, 0);
        }

        public static int LaunchAppNoLogging(string cmd, string workingDir, string args, Dictionary<string, string> environmentVars, WaitType waitType, int timeout)
        {
            using (new LogFun(cmd, workingDir, args))
            {
                Process p = null;
                try
                {
                    p = new Process
                                {
                                    StartInfo =
                                        {
                                            FileName = cmd,
                                            Arguments = args,
                                            CreateNoWindow = true,
                                            WorkingDirectory = workingDir,
                                            UseShellExecute = false,
                                            RedirectStandardOutput = false,
                                            WindowStyle = ProcessWindowStyle.Hidden
                                        }
                                };

                    if (environmentVars != null)
                    {
                        foreach (KeyValuePair<string, string> kv in environmentVars)
                        {
                            p.StartInfo.EnvironmentVariables[kv.Key] = kv.Value;
                        }
                    }

                    Logger.Debug(
                        "LaunchApp Parameters:\r\n\tcmd        : {0}\r\n\tworkingDir : {1}\r\n\targs       : {2}\r\n\twaitType   : {3}\r\n\ttimeout    : {4}",
                        cmd, workingDir, args, waitType, timeout);

                    p.Start();
                    if (waitType == WaitType.NoWait) return 0;

                    // wait here for the process to complete
                    int returnCode = WaitForProcessExit(waitType, timeout, p);

                    // The key to being set free
                    p.Close();

                    return returnCode;
                }
                catch (SystemException exp)
                {
                    Logger.ReportException("Failed to launch process: " + cmd, exp);
                }
                finally
                {
                    if (p != null) p.Dispose();
                }
            }

            return -1;
        }

        /// <summary>
        /// Calls a console application and retrieves the exit code. Blocks until the
        /// executable has finished
        /// </summary>
        /// <param name="cmd">The path to the EXE</param>
        /// <param name="args">Any arguments</param>
        /// <returns>The return code</returns>
        public static int LaunchAppAndWait(string cmd, string args)
        {
            string consoleOutput;
            return LaunchAppAndWait(cmd, args, out consoleOutput);
        }

        /// <summary>
        /// Calls a console application and retrieves the exit code. Blocks until the
        /// executable has finished
        /// </summary>
        /// <param name="cmd">The path to the EXE</param>
        /// <param name="args">Any arguments</param>
        /// <param name="environmentVars">Environment variables to set for the process</param>
        /// <returns>The return code</returns>
        public static int LaunchAppAndWait(string cmd, string args, Dictionary<string, string> environmentVars)
        {
            string consoleOutput;
            string workingDir = Path.GetDirectoryName(cmd);
            return LaunchApp(cmd, workingDir, args, environmentVars, WaitType.WaitIndefinate, 0, out consoleOutput, null);
        }

        /// <summary>
        /// Calls a console application and retrieves the exit code. Blocks until the
        /// executable has finished
        /// </summary>
        /// <param name="cmd">The path to the EXE</param>
        /// <param name="workingDir">The working dir for the command - can be null or empty if not specified</param>
        /// <param name="args">Any arguments</param>
        /// <returns>The return code</returns>
        public static int LaunchAppAndWait(string cmd, string workingDir, string args)
        {
            string consoleOutput;
            return LaunchApp(cmd, workingDir, args, null, WaitType.WaitIndefinate, 0, out consoleOutput, null);
        }

        /// <summary>
        /// Calls a console application and retrieves the output and exit code. Blocks until the
        /// executable has finished
        /// </summary>
        /// <param name="cmd">The path to the EXE</param>
        /// <param name="args">Any arguments</param>
        /// <param name="consoleOutput">An out variable to capture the output of the process</param>
        /// <returns>The return code</returns>
        public static int LaunchAppAndWait(string cmd, string args, out string consoleOutput)
        {
            string workingDir = Path.GetDirectoryName(cmd);
            return LaunchApp(cmd, workingDir, args, null, WaitType.WaitIndefinate, 0, out consoleOutput, null);
        }

        /// <summary>
        /// Calls a console application and retrieves the output and exit code.Waits
        /// for a maximum amount of time (specified by the caller) for the process to
        /// complete before killing it
        /// </summary>
        /// <param name="cmd">The path to the EXE</param>
        /// <param name="args">Any arguments</param>
        /// <param name="timeout">The duration (in MS) to wait for the process to exit</param>
        /// <param name="consoleOutput">An out variable to capture the output of the process</param>
        /// <returns>The return code</returns>
        public static int LaunchAppAndWait(string cmd, string args, int timeout, out string consoleOutput)
        {
            string workingDir = Path.GetDirectoryName(cmd);
            return LaunchApp(cmd, workingDir, args, null, WaitType.WaitTimeout, timeout, out consoleOutput, null);
        }

        /// <summary>
        /// Calls a console application and does not wait for it to complete.
        /// </summary>
        /// <param name="cmd">The path to the EXE</param>
        /// <param name="workingDir">The working dir for the command</param>
        /// <param name="args">Any arguments</param>
        public static void LaunchAppNoWait(string cmd, string workingDir, string args)
        {
            string consoleOut;
            LaunchApp(cmd, workingDir, args, null, WaitType.NoWait, 0, out consoleOut, null);
        }
        #endregion

        #region Kill Functions

        /// <summary>
        /// Kills all processes that match the supplied name
        /// </summary>
        /// <param name="processName">The process to kill</param>
        public static void TerminateProcess(string processName)
        {
            Process[] procs = Process.GetProcessesByName(processName);
            foreach (Process p in procs)
            {
                try
                {
                    p.Kill();
                    Logger.Info("Terminated process: " + processName);
                }
                catch (Exception ex)
                {
                    Logger.ReportException("Failed to kill process: " + processName, ex);
                }
            }

        }

        #endregion
    }
}
