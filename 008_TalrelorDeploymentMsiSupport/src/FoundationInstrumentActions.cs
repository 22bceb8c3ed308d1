/*
 * Custom action handlers for an instrument driver package, built on the
 * InstallShieldCustomActionBase hooks. PrepCustomActions runs first. It moves several directory
 * properties onto the drive of INSTALLDIR, chooses server or client settings and hands the listed
 * properties to the base class. OnMoved then does the install work (firewall exceptions,
 * notification import, install registration) and raises an install counter kept in an HKLM
 * registry value. OnMoving does the uninstall work and lowers that counter. The uninstall cleanup
 * reads the counter to decide whether shared folders can be removed. The public methods are COM
 * and .NET registration helpers that read their folders from PropertyBag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Hosting;
using Microsoft.Win32;
using Talrelor.Deployment.Lib;
using InstallUtilWrapper = Talrelor.Deployment.Lib.InstallUtilWrapper;

namespace Talrelor.Deployment.MsiSupport
{
    /// <summary>
    /// Implements custom actions which take place around Foundation instrument file installation.
    /// </summary>
    public class FoundationInstrumentActions : InstallShieldCustomActionBase
    {
        /// <summary>
        /// Key under which the default instrument home path is put in the install-path dictionary
        /// given to RegisterDriverInstall.
        /// </summary>
        private const string DefaultPathPropName = "Default";

        /// <summary>
        /// Property names handed to the base PrepCustomActions overload at the end of
        /// PrepCustomActions. Several are read back later through PropertyBag, such as
        /// INSTRUMENTS_BIN_DIR for registration and INSTALL_TYPE for registering or unregistering
        /// the installation.
        /// </summary>
        private readonly string[] _requiredProps = new[]
                                           {
                                               "INSTRUMENTS_DIR",
                                               "INSTRUMENTS_BIN_DIR",
                                               "INSTALL_SUPPORT_DIR",
                                               "REMOVE",
                                               "SERVER_BIN_DIR",
                                               "INSTALLDIR",
                                               "INSTALL_TYPE",
                                               "INCLUDE_SERVER_FEATURES",
                                               "DB_ROOT",
                                               "HELP_ROOT_DIR",
                                               "ProductName",
                                               "ProductCode",
                                               "ProductVersion",
                                               "SERVER_ROOT",
                                               "INSTRUMENTDRIVER",
                                               "SUPPORTDIR",
                                               "INSTRUMENT",
                                               "INSTRUMENT_HOME"
                                           };

        /// <summary>
        /// Gets a value indicating whether or not the database target is the local machine.
        /// </summary>
        private bool IsServerInstall
        {
            // Evaluated again on every access. PrepCustomActions reads it three times, so
            // INCLUDE_SERVER_FEATURES, DB_ROOT and PSEUDO_TRANS are all decided by this one flag.
            get { return InstallUtilWrapper.DbIsLocal; }
        }

        public override void OnMoved(int msiHandle)
        {
            // The wrapper is created first because its constructor points Logger at this session,
            // so everything logged below reaches the installer log. Disposing it releases the
            // runtime handle.
            using (var msiWrapper = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using(new LogFun())
            {
                // Install work only runs on a non-uninstall pass. IsUninstall also treats an
                // already installed ProductCode as an uninstall unless RUN_VIA_INSTALLUTIL is
                // true.
                if (!msiWrapper.IsUninstall())
                {
                    DoInstall();
                    // The counter is raised only after DoInstall returns, so if DoInstall throws,
                    // the count is not incremented.
                    ModifyCounter(true);
                }
            }
        }

        public override void OnMovedRollback(int msiHandle)
        {
            using (var msiWrapper = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
                
            }
        }

        public override void OnMoving(int msiHandle)
        {
            using (var msiWrapper = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using(new LogFun())
                {
                // Uninstall counterpart of OnMoved. DoUninstall runs before the decrement, so its
                // cleanup sees the pre-uninstall count. With one driver installed it reads 1 and
                // removes the shared folders, and the counter then drops to 0.
                if (msiWrapper.IsUninstall())
                {
                    DoUninstall();
                    ModifyCounter(false);
                }
                }
        }

        public override void PrepCustomActions(int msiHandle)
        {
            using (var msiWrapper = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
                msiWrapper.SetProperty("INCLUDE_SERVER_FEATURES", IsServerInstall ? "1" : "0");

                var installDir = msiWrapper.GetProperty("INSTALLDIR");
                // GetPathRoot gives the drive root, for example "D:\" for INSTALLDIR
                // "D:\Apps\Driver". The four directory properties below are then moved onto that
                // drive.
                var installDriveLetter = Path.GetPathRoot(installDir);
                ChangePathRoot(msiWrapper, "INSTRUMENTS_DIR", installDriveLetter);
                ChangePathRoot(msiWrapper, "INSTRUMENTS_BIN_DIR", installDriveLetter);
                ChangePathRoot(msiWrapper, "INSTALL_SUPPORT_DIR", installDriveLetter);
                ChangePathRoot(msiWrapper, "SERVER_ROOT", installDriveLetter);
                // On a local-database install, DB_ROOT is forced onto the install drive under a
                // fixed subfolder.
                if (IsServerInstall)
                    msiWrapper.SetProperty("DB_ROOT", Path.Combine(installDriveLetter, @"Talrelor\Oracle"));
                if (!IsServerInstall)
                {
                    // On a client install, the pseudo-translation flag is copied from the HKLM Db
                    // key into the session, with string.Empty passed as the default.
                    // MsiWrapper.IsPseudoEnabled later parses it, and GetLanguageName then returns
                    // "en-US".
                    var pseudoVal = RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Talrelor\UNIFI\Db", "PSEUDO_TRANS", string.Empty) as string;
                    msiWrapper.SetProperty("PSEUDO_TRANS", pseudoVal);
                    Logger.Write(LogLevel.Info, "PSEUDO_TRANS=" + pseudoVal);
                }
                // Runs after all the property edits above, so the base overload receives the
                // adjusted directory values.
                PrepCustomActions(_requiredProps, msiWrapper);
            }
        }

        public void CleanMSIDB(string pCode)
        {
            // Guid.Parse throws on a null or malformed pCode, so no entry is deleted in that case.
            Guid guid = Guid.Parse(pCode);
            MsiUtil.DeleteMsiDatabaseEntry(guid);
        }

        public void RegisterAssembly(string fileName)
        {
            // fileName is resolved inside INSTRUMENTS_BIN_DIR as stored in PropertyBag; for
            // example "X.dll" becomes INSTRUMENTS_BIN_DIR\X.dll.
            var instrumentBinPath = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            DotNetUtils.RegisterAssembly(Path.Combine(instrumentBinPath, fileName), true);
            InstallationSummaryLog.WriteLog(fileName + " registered");
        }

        /// <summary>
        ///   Registers the acquisition server.
        /// </summary>
        /// <param name="serverExe"> The server exe. </param>
        /// <param name="managerOcx"> The manager OCX. </param>
        /// <param name="instrumentDll"> The instrument DLL. </param>
        public void RegisterInstrumentServices(string serverExe, string managerOcx, string instrumentDll)
        {
            using (new LogFun(serverExe, managerOcx, instrumentDll))
            {
                // Any of the three names may be null or empty to skip that step. The shared
                // InstrIDL.dll and ScriptHelper.dll are registered on every call.
                DoInstrumentServiceRegistration(true, serverExe, managerOcx, instrumentDll);
            }
        }

        public void RegisterRemoteStatusClient()
        {
            // Same as RegisterAssembly, but with a fixed assembly name in INSTRUMENTS_BIN_DIR.
            var instrumentBinPath = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            DotNetUtils.RegisterAssembly(Path.Combine(instrumentBinPath, "Talrelor.Acquisition.Lib.RemoteStatusClient.dll"), true);
            InstallationSummaryLog.WriteLog("Remote Status Client registered");
        }

        public void RenameBootrombin(string sourceDir)
        {
            RenameBootrom(sourceDir);
        }

        /// <summary>
        ///   Unregisters the acquisition server.
        /// </summary>
        /// <param name="serverExe"> The server exe. </param>
        /// <param name="managerOcx"> The manager OCX. </param>
        /// <param name="instrumentDll"> The instrument DLL. </param>
        public void UnregisterInstrumentServices(string serverExe, string managerOcx, string instrumentDll)
        {
            using (new LogFun(serverExe, managerOcx, instrumentDll))
            {
                // On this path a non-zero regsvr32 exit code never throws. The shared DLLs are
                // only unregistered when their shared count is 1 or less.
                DoInstrumentServiceRegistration(false, serverExe, managerOcx, instrumentDll);
            }
        }

        /// <summary>
        /// Moves a directory property onto newRoot and updates both the property and the
        /// directory's target path so the two agree. For example, "C:\Inst\Bin" with newRoot "D:\"
        /// becomes "D:\Inst\Bin". A path already starting with "D:\" (ignoring case) is left alone,
        /// and an empty or missing property is only logged.
        /// </summary>
        private static void ChangePathRoot(MsiWrapper msi, string pathPropertyName, string newRoot)
        {
            var oldPath = msi.GetProperty(pathPropertyName);
            if (string.IsNullOrEmpty(oldPath))
            {
                Logger.Write(LogLevel.Info, Constants.LogArea, string.Format("Failed to change path root.  Property not found: {0}", pathPropertyName));
            }
            else if (!oldPath.StartsWith(newRoot, StringComparison.InvariantCultureIgnoreCase))
            {
                var oldRoot = Path.GetPathRoot(oldPath);
                var newPath = oldPath.Replace(oldRoot, newRoot);
                msi.SetProperty(pathPropertyName, newPath);
                msi.SetTargetPath(pathPropertyName, newPath);
                Logger.Write(LogLevel.Info, Constants.LogArea, string.Format("Updated {0} from '{1}' to '{2}'", pathPropertyName, oldPath, newPath));
            }
        }
        /// <summary>
        /// Works in a fixed order. First the server executable is run with its own switch, then the
        /// OCX and the instrument DLL are processed. Last come the shared InstrIDL.dll from
        /// INSTRUMENTS_DIR and ScriptHelper.dll from INSTRUMENTS_BIN_DIR, all through regsvr32.
        /// </summary>
        private static void DoInstrumentServiceRegistration(bool register, string serverExe, string managerOcx, string instrumentDll)
        {
            var instrDir = PropertyBag.GetProperty("INSTRUMENTS_DIR");
            var instrBinDir = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            if(!string.IsNullOrEmpty(serverExe))
            {
                // The server executable's own exit code is not examined.
                ProcessUtils.LaunchAppAndWait(Path.Combine(instrBinDir, serverExe), register ? "-regserver" : "-unregserver");
            }

            // SystemX86 is the 32-bit system folder (SysWOW64 on 64-bit Windows), so the 32-bit
            // regsvr32 handles these components.
            var system32pathX86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

            var regsvrPath = Path.Combine(system32pathX86, "regsvr32.exe");
            // /s suppresses regsvr32's message boxes, and /u switches it to unregister.
            var regsvrArgs = register ? "/s" : "/s /u";

            string arguments;
            int result;

            if(!string.IsNullOrEmpty(managerOcx))
            {
                arguments = string.Format("\"{0}\" {1}", Path.Combine(instrBinDir, managerOcx), regsvrArgs);
                result = ProcessUtils.LaunchAppAndWait(regsvrPath, arguments);
                // Only a registration failure is fatal. During unregistration a non-zero exit code
                // is ignored, and the remaining components are still processed.
                if(register && result != 0)
                    throw new Exception("Failed to register: " + managerOcx);
            }

            if(!string.IsNullOrEmpty(instrumentDll))
            {
                arguments = string.Format("\"{0}\" {1}", Path.Combine(instrBinDir, instrumentDll), regsvrArgs);
                result = ProcessUtils.LaunchAppAndWait(regsvrPath, arguments);
                if(register && result != 0)
                    throw new Exception("Failed to register: " + instrumentDll);
            }

            var sharedDllPath = Path.Combine(instrDir, "InstrIDL.dll");
            // Registration always runs. On unregister the DLL is only processed when
            // GetSharedDllCount returns 1 or less; a count of 2 or more leaves its registration in
            // place.
            var sharedDllCount = MsiUtil.GetSharedDllCount(sharedDllPath);
            if(register || sharedDllCount <= 1)
            {
                arguments = string.Format("\"{0}\" {1}", sharedDllPath, regsvrArgs);
                result = ProcessUtils.LaunchAppAndWait(regsvrPath, arguments);
                if(register && result != 0)
                    throw new Exception("Failed to register: " + sharedDllPath);
            }

            // Same rule for ScriptHelper.dll, which lives in the bin folder rather than
            // INSTRUMENTS_DIR.
            sharedDllPath = Path.Combine(instrBinDir, "ScriptHelper.dll");
            sharedDllCount = MsiUtil.GetSharedDllCount(sharedDllPath);
            if (register || sharedDllCount <= 1)
            {
                arguments = string.Format("\"{0}\" {1}", sharedDllPath, regsvrArgs);
                result = ProcessUtils.LaunchAppAndWait(regsvrPath, arguments);
                if (register && result != 0)
                    throw new Exception("Failed to register: " + sharedDllPath);
            }

            InstallationSummaryLog.WriteLog(register ? "Instrument services registered" : "Instrument services unregistered");
        }
        /// <summary>
        ///   Unregisters the installation.
        /// </summary>
        private static void DoUninstall()
        {
            InsulatedAction.Run("Unregistering installation...", InsulatedWorkReportingOption.Undefined, () =>
                                                                                     {
                                                                                         // Unregisters using the INSTALL_TYPE value saved in
                                                                                         // PropertyBag.
                                                                                         InstallUtilWrapper.UnregisterInstall(PropertyBag.GetProperty("INSTALL_TYPE"));
                                                                                         InstallationSummaryLog.WriteLog("Installation unregistered");
                                                                                     });

            // remove Instruments folder created by acqserver
            InsulatedAction.Run("Cleanup 32 bit instrument folder", InsulatedWorkReportingOption.Undefined, () =>
                {
                    // Read before OnMoving decrements the counter. A missing or non-int value
                    // leaves counter null, and a null int? compared with <= 1 is false, so cleanup
                    // is skipped. A value of 1 means this is the last counted install, so the
                    // folders are removed.
                    var counter = RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Talrelor\UNIFI",
                                                         "counter", null) as int?;
                    if (counter <= 1)
                    {
                        var installDir = PropertyBag.GetProperty("INSTALLDIR");
                        // Without INSTALLDIR the drive root cannot be derived, so cleanup is
                        // abandoned.
                        if (installDir == null)
                            return;
                        // Subfolders are listed before their parent, so they are removed first and
                        // the parent last. Each path is placed on the drive of INSTALLDIR.
                        var foldersToRemove =
                            new List<string>
                                {
                                    Path.Combine(Path.GetPathRoot(installDir), @"Program Files (x86)\Talrelor\UNIFI\Instruments\Bin"),
                                    Path.Combine(Path.GetPathRoot(installDir), @"Program Files (x86)\Talrelor\UNIFI\Instruments\Firmware"),
                                    Path.Combine(Path.GetPathRoot(installDir), @"Program Files (x86)\Talrelor\UNIFI\Instruments\HTML"),
                                    Path.Combine(Path.GetPathRoot(installDir), @"Program Files (x86)\Talrelor\UNIFI\Instruments")
                                };

                        foreach (var folderPath in foldersToRemove)
                        {
                            if (Directory.Exists(folderPath))
                            {
                                var diError = new DirectoryInfo(folderPath);
                                diError.RemoveDirectory(true);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Install-side work, in order: firewall exceptions, the notification resource import, then
        /// registering the installation.
        /// </summary>
        private void DoInstall()
        {
            // Called outside any InsulatedAction.Run block, unlike the two steps below.
            UpdateFirewallExceptions(true);

            // update Notification
            InsulatedAction.Run("Scanning for Talrelor Notification resource stringss",
                    InsulatedWorkReportingOption.Undefined,
                    () =>
                        {
                            // waterExeFullPath holds the folder INSTALLDIR\Server\Bin, not a file;
                            // the tool's full path is built from it below.
                            var waterExeFullPath = Path.Combine(PropertyBag.GetProperty("INSTALLDIR"), @"Server\Bin");
                            var supportDir = PropertyBag.GetProperty("SUPPORTDIR");
                            var ImportToolFullPath = Path.Combine(waterExeFullPath, "Talrelor.Foundation.Impl.Notification.ResourceImport.exe");

                            // The import is skipped without any message unless the tool exists,
                            // along with both DriverFamilyId.txt and Notification.xml in
                            // SUPPORTDIR.
                            if (File.Exists(ImportToolFullPath))
                            {
                                var driverIdFilePath = Path.Combine(supportDir, "DriverFamilyId.txt");
                                var notificationFilePath = Path.Combine(supportDir, "Notification.xml");
                                if (File.Exists(driverIdFilePath) && File.Exists(notificationFilePath))
                                {
                                    // Arguments are -g followed by the two quoted file paths. The
                                    // tool's exit code is not checked, and the summary log records
                                    // the run either way.
                                    ProcessUtils.LaunchAppAndWait(ImportToolFullPath, " -g \"" + driverIdFilePath + "\" \"" + notificationFilePath + "\"");
                                    InstallationSummaryLog.WriteLog("Talrelor.Foundation.Impl.Notification.ResourceImport.exe run");
                                }
                            }
                        });

            InsulatedAction.Run("Registering installation...", InsulatedWorkReportingOption.WithProgress,
                                () =>
                                    {
                                        // Stays empty when INSTRUMENT is unset; the install is
                                        // then registered without a default path.
                                        Dictionary<string, string> installPath = new Dictionary<string, string>();
                                        var instrumentName = PropertyBag.GetProperty("INSTRUMENT");
                                        // When INSTRUMENT is set,
                                        // INSTALLDIR\INSTRUMENT\INSTRUMENT_HOME is added as the
                                        // default path. For example, "D:\Drivers", "Pump" and
                                        // "Home" give "D:\Drivers\Pump\Home". Path.Combine throws
                                        // if INSTRUMENT_HOME comes back null.
                                        if (!string.IsNullOrEmpty(instrumentName))
                                        {
                                            //Add the default instrument path
                                            var defaultInstrumentHomePath = Path.Combine(PropertyBag.GetProperty("INSTALLDIR"),
                                                    instrumentName,
                                                    PropertyBag.GetProperty("INSTRUMENT_HOME"));

                                            Logger.Write(LogLevel.Info, string.Format("setting {0} installPath to {1}", DefaultPathPropName, defaultInstrumentHomePath));
                                            installPath.Add(DefaultPathPropName, defaultInstrumentHomePath);
                                        }
                                        // Registers with the product identity properties from
                                        // PropertyBag plus the optional path dictionary.
                                        InstallUtilWrapper.RegisterDriverInstall(PropertyBag.GetProperty("INSTALL_TYPE"),
                                                                                 PropertyBag.GetProperty("ProductName"),
                                                                                 PropertyBag.GetProperty("ProductCode"),
                                                                                 PropertyBag.GetProperty("ProductVersion"),
                                                                                 installPath);
                                        InstallationSummaryLog.WriteLog("Installation registered");
                                    });
        }

        /// <summary>
        /// Keeps a machine-wide install count in an HKLM value. A missing or non-int value restarts
        /// from 0. So a first install writes 1, an uninstall from 1 writes 0, and an uninstall with
        /// no value writes -1.
        /// </summary>
        private void ModifyCounter(bool install)
        {
            // read counter registry key and update counter
            var counter = RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Talrelor\UNIFI", "counter",
                                     null);
            if (counter == null)
                counter = 0;
            else if ((counter is int) == false)
                counter = 0;
            // The int? casts unbox the object; it is always an int here because the checks above
            // replaced anything else with 0.
            counter = install ? (int?)counter + 1 : (int?)counter - 1;
            RegistryUtil.WriteValue(RegistryHive.LocalMachine, @"SOFTWARE\Talrelor\UNIFI", "counter", counter);
        }

        private void RenameBootrom(string sourceDir)
        {
            var bootrombinPath = Path.Combine(sourceDir, "bootrom.bin");
            // Only an existing bootrom.bin is renamed. Any exception from File.Move, such as
            // bootrom.sys already existing, is caught and ignored, and the file keeps its old
            // name.
            if (File.Exists(bootrombinPath))
            {
                //Rename the file
                try
                {
                    File.Move(bootrombinPath, Path.Combine(sourceDir,"bootrom.sys"));
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// Updates the firewall exceptions.
        /// </summary>
        /// <param name="register">if set to <c>true</c> [register].</param>
        private void UpdateFirewallExceptions(bool register)
        {
            // Both exceptions point at executables in INSTRUMENTS_BIN_DIR.
            var instrumentBinPath = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            if (register)
            {
                FirewallUtil.AddAuthorizedApplication(Path.Combine(instrumentBinPath, "AcquityConsole.exe"), "Acquity Console Client");
                FirewallUtil.AddAuthorizedApplication(Path.Combine(instrumentBinPath, "AcquityServer.exe"), "Acquity Console Server");
            }
            else
            {
                // On removal, each exception is dropped only when the executable's shared count is
                // 1 or less; a count of 2 or more keeps the rule.
                if (MsiUtil.GetSharedDllCount(Path.Combine(instrumentBinPath, "AcquityConsole.exe")) <= 1)
                    FirewallUtil.RemoveAuthorizedApplication(Path.Combine(instrumentBinPath, "AcquityConsole.exe"));
                if (MsiUtil.GetSharedDllCount(Path.Combine(instrumentBinPath, "AcquityServer.exe")) <= 1)
                    FirewallUtil.RemoveAuthorizedApplication(Path.Combine(instrumentBinPath, "AcquityServer.exe"));
            }
        }
    }
}
