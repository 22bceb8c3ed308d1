/*
 * Wraps database-home chores for the setup tool. Homes come from OracleUtil.OracleHomeList, either
 * all of them or only those with Valid VerStatus. When InstallationRegistrar has no recorded home,
 * one is looked up through DatabaseUtils. Uninstalling stops and removes the application through
 * ApplicationController before OracleUtil removes the home. Start Menu and listener-log cleanup
 * log their own errors, while the other methods let most exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;
using Talrelor.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    public class DatabaseAdministration
    {
        /// <summary>
        /// Returns the home path of every listed entry, whatever its VerStatus; GetValidOracleHomes
        /// is the filtered form.
        /// </summary>
        internal List<String> OracleHomes
        {
            get
            {
                List<OracleInfo> homes = new OracleUtil().OracleHomeList;

                return homes.Select(home => home.Home).ToList();
            }
        }

        /// <summary>
        /// Deletes the named folder and everything in it from under the base folder Shell32 returns
        /// for id 22. A missing folder is skipped, and failures are only logged.
        /// </summary>
        public void CleanupStartMenu(string folder)
        {
            string startMenu = Shell32.GetFolderPath(Shell32.CSIDL_COMMON_STARTMENU);
            string startMenuItem = System.IO.Path.Combine(startMenu, folder);
            try
            {
                if (System.IO.Directory.Exists(startMenuItem))
                {
                    System.IO.Directory.Delete(startMenuItem, true);
                }
            }
            catch (Exception e)
            {
                Logger.ReportException("Failed to delete Start Menu shortcut: " + startMenuItem, e);
            }
        }

        public void CleanupStartMenu(string folder, string file)
        {
            string startMenu = Shell32.GetFolderPath(Shell32.CSIDL_COMMON_STARTMENU);
            string startMenuItem = System.IO.Path.Combine(startMenu, folder);
            try
            {
                if (System.IO.Directory.Exists(startMenuItem))
                {
                    // The parameter is reassigned so that a failed delete logs the full path
                    // rather than the bare file name.
                    file = System.IO.Path.Combine(startMenuItem, file);
                    FileUtils.DeleteFile(file);
                }
            }
            catch (Exception e)
            {
                Logger.ReportException("Failed to delete Start Menu shortcut: " + file, e);
            }
        }

        /// <summary>
        /// Puts the home's bin and jdk\jre\bin folders at the front of this process's Path, so
        /// child processes started later find them first. For example, home C:\db gives
        /// C:\db\bin;C:\db\jdk\jre\bin; followed by the old Path. Each call adds the entries again.
        /// </summary>
        public static void SetOracleJavaRuntime(string oraHome)
        {
            using (new LogFun(oraHome))
            {
                string path = Environment.GetEnvironmentVariable("Path");
                path = oraHome + "\\bin;" + oraHome + "\\jdk\\jre\\bin;" + path;

                Environment.SetEnvironmentVariable("Path", path);
            }
        }

        public string GetOracleHome()
        {
            using (new LogFun())
            {
                InstallationRegistrar ins = new InstallationRegistrar();
                if (String.IsNullOrEmpty(ins.DbHomePath))
                {
                    string oraHome = DatabaseUtils.GetOracleHome();
                    if (!String.IsNullOrEmpty(oraHome))
                        ins.DbHomePath = oraHome;
                }
                // When nothing was recorded, the DatabaseUtils lookup has been stored in
                // ins.DbHomePath; if that also came back empty, a warning is logged and the empty
                // value is returned.
                if (String.IsNullOrEmpty(ins.DbHomePath))
                {
                    Logger.Warn("Failed to retrieve oracleHome");
                }
                Logger.Info("OracleHome: " + ins.DbHomePath);
                return ins.DbHomePath;
            }
        }

        /// <summary>
        /// Kills any running javaw.exe, starts the setup and blocks until it exits, polling every
        /// three seconds. Returns true when a javaw process is found just after the setup starts.
        /// An InvalidOperationException is shown in a message box, and the flag is returned as it
        /// stood.
        /// </summary>
        public bool OraLaunchSetup(string command, string arguments)
        {
            using (new LogFun(command, arguments))
            {
                bool javawOnHold = false;

                try
                {
                    ProcessUtils.TerminateProcess("javaw.exe");
                    // Start the child process.
                    System.Diagnostics.Process mySetup = System.Diagnostics.Process.Start(command, arguments);

                    System.Diagnostics.Process[] getIfProcessIsRunning =
                        System.Diagnostics.Process.GetProcessesByName("javaw");

                    // checking whether javaw.exe is running
                    if (getIfProcessIsRunning.Length > 0)
                    {
                        // Set Flag if javaw.exe is running and save the state.
                        javawOnHold = true;
                    }

                    while (!mySetup.HasExited)
                    {
                        System.Threading.Thread.Sleep(3000);
                    }
                }
                catch (InvalidOperationException e)
                {
                    System.Windows.MessageBox.Show(e.ToString());
                }

                return javawOnHold;
            }
        }

        public void UninstallASM()
        {
            using (new LogFun())
            {
                string asmLogFolder;
                asmLogFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UNIFI_UninstallLogs");
                // The log folder under the temp path is created if needed and reused if it is
                // already there.
                System.IO.Directory.CreateDirectory(asmLogFolder);
                OracleUtil oracleUtil = new OracleUtil();
                oracleUtil.OraASMLaunchUninstall(asmLogFolder);

            }
        }

        /// <summary>
        /// Uses the recorded home when none is given. Does nothing at all when no listed home has
        /// Valid status, even if a path was passed.
        /// </summary>
        public void UninstallDatabase(string oracleHome = null)
        {
            using (new LogFun())
            {
                if (GetValidOracleHomes().Count == 0)
                {
                    Console.WriteLine("No functional Oracle installation(s) found");
                    Logger.Info("No functional Oracle installation(s) found");
                    return;
                }

                string ora;
                if (oracleHome == null)
                {
                    InstallationRegistrar ins = new InstallationRegistrar();
                    ora = ins.DbHomePath;
                }
                else
                {
                    ora = oracleHome;
                }

                // The application is stopped, removed and unregistered before the database; when
                // the home is empty, this is all that happens.
                ApplicationController appController = new ApplicationController();

                //Stop running applications...
                appController.StopServices(); //Stop application services
                appController.NukeApplication();
                appController.UnRegisterSelralinServices();

                if (!String.IsNullOrEmpty(ora))
                {
                    OracleUtil oracleUtil = new OracleUtil();
                    oracleUtil.UninstallOracle(ora);
                }
            }
        }

        /// <summary>
        /// Through reflection, sets the static CurrentUser to a new ServiceUser instance before
        /// calling the static CheckBaseLicense. A missing assembly, type or member throws to the
        /// caller.
        /// </summary>
        internal static bool HasBaseLicense()
        {
            System.Reflection.Assembly securityLib = System.Reflection.Assembly.LoadFrom("Talrelor.lib.services.dll");
            object data = securityLib.CreateInstance(("Talrelor.Models.All.Security.ServiceUser"));
            Type serviceUtilityType = securityLib.GetType("Talrelor.Lib.Services.ServiceUtilities");
            System.Reflection.PropertyInfo property = serviceUtilityType.GetProperty("CurrentUser");
            property.SetValue(null, data, null);

            System.Reflection.Assembly securityserver = System.Reflection.Assembly.LoadFrom("Talrelor.Security.Server.dll");
            Type type = securityserver.GetType("Talrelor.Security.Server.LicensingHandler");
            System.Reflection.MethodInfo method = type.GetMethod("CheckBaseLicense");
            return (bool) method.Invoke(null, null);
        }

        internal void ResetListenerLogs(int daysToKeepLogs)
        {
            try
            {
                // A negative day count falls back to 30; for example, -1 keeps 30 days, 7 keeps 7,
                // and zero passes an empty span.
                TimeSpan daysToKeep = daysToKeepLogs < 0 ? new TimeSpan(30, 0, 0, 0) : new TimeSpan(daysToKeepLogs, 0, 0, 0);
                
                Logger.Info("Performing maintenance on Oracle Listener log files...");
                // If the trace log fails, the alert log is skipped; either failure is only logged.
                LsnrctlUtils.ResetTraceLog(daysToKeep);
                LsnrctlUtils.ResetAlertLog(daysToKeep);
                Logger.Info("Oracle Listener log file maintenance complete.");
            }
            catch (Exception e)
            {
                Logger.ReportException("Failed to cleanup Oracle Listener logs.", e);
            }
        }

        /// <summary>
        /// Keeps only Valid homes and drops NotRecommended and Invalid ones; an empty list means no
        /// usable home.
        /// </summary>
        static List<String> GetValidOracleHomes()
        {
            List<String> validOracleHomes = new List<String>();
            OracleUtil oracleUtil = new OracleUtil();
            foreach (OracleInfo oracleHome in oracleUtil.OracleHomeList)
            {
                if (oracleHome.VerStatus == OraVersionStatus.Valid)
                    validOracleHomes.Add(oracleHome.Home);
            }
            return validOracleHomes;
        }
    }
}
