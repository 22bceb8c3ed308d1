/*
 * Custom actions for the instrument driver package, reading their paths and product values from
 * installer properties through PropertyBag. PrepCustomActions adjusts installer properties: it
 * records whether the database is local, moves the instrument and server directories onto the
 * install drive and hands the required property names to the base class. OnMoved, on install, adds
 * firewall exceptions, imports notification resources, registers the installation and raises a
 * registry counter shared by installs. OnMoving, on uninstall, unregisters the installation,
 * removes older 32-bit instrument folders when the counter shows this is the last counted install,
 * points validation manifests at the current folders and then lowers the counter. The remaining
 * public methods are separate entry points for COM registration, database scripts and the bootrom
 * rename, and they rely on the same properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Management;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Core.Models;
using Talrelor.Deployment.Core.Upgrade;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.MsiSupport;

namespace Talrelor.Deployment.Core.MsiSupport
{
    public class InstrumentActions : InstallShieldCustomActionBase
    {
        /// <summary>
        /// Installer property names handed to the base class in PrepCustomActions; every property
        /// this class reads through PropertyBag appears here.
        /// </summary>
        private readonly string[] _requiredProps = new string[]{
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

        #region Public properties

        public List<String> DatabaseScriptFolders
        {
            get { return _databaseScriptFolders; }
        }

        /// <summary>
        /// Builds a new InstallationRegistrar on every read and reports whether the database is
        /// local; that is what a server install means throughout this class. PrepCustomActions
        /// reads it three times.
        /// </summary>
        private bool IsServerInstall
        {
            get
            {
                //determine if this is a server installation
                InstallationRegistrar registrar = new InstallationRegistrar();
                return registrar.DbIsLocal;
            }
        }

        #endregion

        private readonly List<string> _databaseScriptFolders = new List<string>();

        /// <summary>
        /// Rewrites folder entries of the file in iqPath whose name equals manifestFile, ignoring
        /// case, and stops after the first match; a blank iqPath or no match does nothing. args
        /// come in pairs of source directory then manifest folder name, so an odd count makes
        /// args[++i] throw IndexOutOfRangeException.
        /// </summary>
        public static void UpdatedInstrManifest(string iqPath, string manifestFile, bool updateFN, params string[] args)
        {
            if (string.IsNullOrWhiteSpace(iqPath))
                return;

            var iqDir = new DirectoryInfo(iqPath);
            foreach (var file in iqDir.GetFiles())
            {
                if (!file.Name.Equals(manifestFile, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                var manifest = Factory.GetVFManifest();
                manifest.Load(file.FullName, InstallationRegistrar.EncryptionEnabled);
                // i advances twice per pass, once in the header and once in args[++i]; for
                // example, args {"C:\Bin", "[INSTALLDIR_X86]\Instruments\Bin"} gives a single call
                // with that source and folder.
                for (var i = 0; i < args.Length; i++)
                {
                    UpdateManifestFiles(manifest, updateFN, args[i], file.FullName, args[++i]);
                }
                // Reloads from disk because UpdateManifestFiles saves the file whenever it changes
                // an entry, so the IQ folder update starts from that saved state, with iqPath as
                // the source for [INSTALLDIR]\IQ entries.
                manifest.Load(file.FullName, InstallationRegistrar.EncryptionEnabled);
                UpdateManifestFiles(manifest, updateFN, iqPath, file.FullName, "[INSTALLDIR]\\IQ");
                InstallationSummaryLog.WriteLog("Updated {0}", file.Name);
                return;
            }
        }

        /// <summary>
        /// Install path only: DoInstall runs before the counter is raised, so if DoInstall throws,
        /// the counter is left unchanged.
        /// </summary>
        public override void OnMoved(int msiHandle)
        {
            using (MsiWrapper msi = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
                MetricReportingUtil.InitializeMsiInsulatedActionMetricReporting();
                if (!msi.IsUninstall())
                {
                    DoInstall();
                    ModifyCounter(true);
                }
            }
        }

        public override void OnMovedRollback(int msiHandle)
        {
            using (MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
                MetricReportingUtil.InitializeMsiInsulatedActionMetricReporting();
            }
        }

        /// <summary>
        /// On uninstall, DoUninstall runs before the counter is lowered, so its 32-bit cleanup sees
        /// a counter that still includes this installation. Otherwise every CleanupPreInstall*.xml
        /// in SUPPORTDIR is processed, and a missing folder or unreadable XML is only logged at
        /// debug level without failing the action.
        /// </summary>
        public override void OnMoving(int msiHandle)
        {
            using (MsiWrapper msi = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
                MetricReportingUtil.InitializeMsiInsulatedActionMetricReporting();
                if (msi.IsUninstall())
                {
                    DoUninstall();
                    ModifyCounter(false);
                }

                if (!msi.IsUninstall())
                {
                    try
                    {
                        var supportpath = PropertyBag.GetProperty("SUPPORTDIR");
                        var cleanupPreInstall = Directory.GetFiles(supportpath, "CleanupPreInstall*.xml");

                        if (cleanupPreInstall.Any())
                        {
                            foreach (var file in cleanupPreInstall)
                            {                               
                                CleanupPreInstall(file);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.Debug("Error trying to process CleaupPreInstall*.xml:  Message=" + e.Message);
                    }
                }
            }
        }

        private void CleanupPreInstall(string cleanupPreInstallFilename)
        {
            using (new LogFun(cleanupPreInstallFilename))
            {
                var installInfo = new InstallationRegistrar();
                var serverBinPath = installInfo.ServerBinDir;

                var xDoc = XDocument.Load(cleanupPreInstallFilename);

                var files = xDoc.Descendants("files");
                var xmlFiles = files.Descendants("file");
                foreach (var xfl in xmlFiles)
                {
                    var deleteFilePath = Path.Combine(serverBinPath, xfl.Value);
                    if (File.Exists(deleteFilePath))
                    {
                        // num stays -1 when the key or the value for this path is missing or the
                        // value is not an int, which selects the [NOTFOUND] message.
                        var num = -1;
                        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs", true))
                        {
                            if (rk != null)
                            {
                                var value = rk.GetValue(deleteFilePath);
                                if (value is int)
                                    num = (int)value;
                            }
                        }
                        
                        Logger.Write(LogLevel.Debug, (num >=0) ? String.Format("File already exists: {0}, sharedDllCount={1}", xfl, num) : String.Format("File already exists: {0}, sharedDllCount={1}", xfl, "[NOTFOUND]"));
                    }
                    else 
                        Logger.Write(LogLevel.Debug, String.Format("File does not exists: {0}", xfl));
                }         
            }
        }

        /// <summary>
        /// Sets INCLUDE_SERVER_FEATURES to 1 or 0, moves four directory properties onto
        /// INSTALLDIR's drive, and points DB_ROOT at Talrelor\Oracle on that drive for server
        /// installs. Otherwise it copies PSEUDO_TRANS from the UNIFI Db registry key, which is
        /// empty when the value is absent.
        /// </summary>
        public override void PrepCustomActions(int msiHandle)
        {
            using (MsiWrapper msi = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
                MetricReportingUtil.InitializeMsiInsulatedActionMetricReporting();
                msi.SetProperty("INCLUDE_SERVER_FEATURES", IsServerInstall ? "1" : "0");
                //Fix path for different drives
                string installDir = msi.GetProperty("INSTALLDIR");
                string pathRoot = Path.GetPathRoot(installDir);
                ChangePathRoot(msi, "INSTRUMENTS_DIR", pathRoot);
                ChangePathRoot(msi, "INSTRUMENTS_BIN_DIR", pathRoot);
                ChangePathRoot(msi, "INSTALL_SUPPORT_DIR", pathRoot);
                ChangePathRoot(msi, "SERVER_ROOT", pathRoot);
                if (IsServerInstall) msi.SetProperty("DB_ROOT", Path.Combine(pathRoot, @"Talrelor\Oracle"));

                if (!IsServerInstall)
                {
                    var pseudoTrans = RegistryUtil.ReadValue(RegistryHive.LocalMachine,
                      "SOFTWARE\\Talrelor\\UNIFI\\Db", "PSEUDO_TRANS", String.Empty) as string;

                    msi.SetProperty("PSEUDO_TRANS", pseudoTrans);
                    Logger.Debug("PSEUDO_TRANS=" + pseudoTrans);
                }
                // Called last, so any of these properties read by the base already carry the
                // values set above.
                base.PrepCustomActions(_requiredProps, msi);
            }
        }

        /// <summary>
        /// Swaps the drive root of a directory property to newRoot through both SetProperty and
        /// SetTargetPath, and skips properties that already start with newRoot, ignoring case; an
        /// empty property is only logged. Example: newRoot "D:\" and "C:\Talrelor\Instruments\"
        /// gives oldRoot "C:\" and the new value "D:\Talrelor\Instruments\".
        /// </summary>
        private static void ChangePathRoot(MsiWrapper msi, string pathPropertyName, string newRoot)
        {
            string pathProperty = msi.GetProperty(pathPropertyName);
            if (String.IsNullOrEmpty(pathProperty))
            {
                Logger.Write(LogLevel.Debug, Constants.LogArea,
                    string.Format("Failed to change path root.  Property not found: {0}",
                        pathPropertyName));
                return;
            }
            if (!pathProperty.StartsWith(newRoot, StringComparison.InvariantCultureIgnoreCase))
            {
                string oldRoot = Path.GetPathRoot(pathProperty);
                string newPath = pathProperty.Replace(oldRoot, newRoot);

                msi.SetProperty(pathPropertyName, newPath);
                msi.SetTargetPath(pathPropertyName, newPath);
                Logger.Write(LogLevel.Debug, Constants.LogArea,                    
                    string.Format("Updated {0} from '{1}' to '{2}'",
                    pathPropertyName, pathProperty, newPath));
            }
        }

        /// <summary>
        /// pCode must be GUID text; new Guid throws before any MSI entry is deleted when it is not.
        /// </summary>
        public void CleanMSIDB(string pCode)
        {
            var productCode = new Guid(pCode);
            MsiUtil.DeleteMsiDatabaseEntry(productCode);
        }

        public override void DoPrerequisiteCheck(int msiHandle)
        {
            using (MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
            }
        }

        /// <summary>
        /// fileName is resolved relative to INSTRUMENTS_BIN_DIR.
        /// </summary>
        public void RegisterAssembly(string fileName)
        {
            var instrumentPath = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            DotNetUtils.RegisterAssembly(Path.Combine(instrumentPath, fileName));
            InstallationSummaryLog.WriteLog(fileName + " registered");
        }

        public void RegisterInstrumentServices(string serverExe, string managerOcx, string instrumentDll)
        {
            using (new LogFun(serverExe, managerOcx, instrumentDll))
            {
                DoInstrumentServiceRegistration(true, serverExe, managerOcx, instrumentDll);
            }
        }

        public void RegisterRemoteStatusClient()
        {
            var instrumentPath = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            DotNetUtils.RegisterAssembly(Path.Combine(instrumentPath, "Talrelor.Acquisition.Lib.RemoteStatusClient.dll"));
            InstallationSummaryLog.WriteLog("Remote Status Client registered");
        }

        public void RenameBootrombin(string sourceDir)
        {
            RenameBootrom(sourceDir);
        }

        /// <summary>
        /// Runs only on server installs. For each folder under INSTALL_SUPPORT_DIR it runs
        /// Clean.sql when the name starts with DB_Help, ignoring case, and Cleanup.sql otherwise,
        /// and skips folders that lack that file. A failing script is logged as a warning and the
        /// loop continues; for example, "DB_HelpText" runs DB_HelpText\Clean.sql.
        /// </summary>
        public void RunCleanDatabaseScripts(IEnumerable<string> dbFolders)
        {
            if (!IsServerInstall)
                return;
            var cleanscript = PropertyBag.GetProperty("INSTALL_SUPPORT_DIR");
            foreach (var folder in dbFolders)
            {
                var file = "Cleanup.sql";
                if (folder.StartsWith("DB_Help", StringComparison.InvariantCultureIgnoreCase))
                    file = "Clean.sql";
                var archive = Path.Combine(cleanscript, folder, file);
                if (File.Exists(archive))
                {
                    try
                    {
                        RunDatabaseScript(folder, file, string.Empty, false);
                        InstallationSummaryLog.WriteLog("Instrument clean database scripts executed");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Cleanup SQL script execution failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Works like RunCleanDatabaseScripts, but always looks for Cleanup.sql in each folder's
        /// v16 subfolder, and a failure never stops the loop.
        /// </summary>
        public void RunCleanDatabaseScripts16(IEnumerable<string> dbFolders)
        {
            if (!IsServerInstall)
                return;
            var cleanscript = PropertyBag.GetProperty("INSTALL_SUPPORT_DIR");
            foreach (var folder in dbFolders)
            {
                try
                {
                    var zip = Path.Combine(cleanscript, folder + "\\v16\\Cleanup.sql");
                    if (File.Exists(zip))
                        RunDatabaseScript(folder, "\\v16\\Cleanup.sql", string.Empty, false);
                }
                catch (Exception ex)
                {
                    Logger.Warn("V1.6 Cleanup SQL script execution failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Unlike the clean scripts, a failing Build.sql is rethrown wrapped, which stops the
        /// remaining folders; a missing Build.sql only logs a warning because RunDatabaseScript is
        /// told not to fail on it.
        /// </summary>
        public void RunDatabaseScripts(IEnumerable<string> dbFolders)
        {
            if (!IsServerInstall)
                return;
            foreach (var folder in dbFolders)
            {
                try
                {
                    RunDatabaseScript(folder, "Build.sql", string.Empty, false);
                }
                catch (Exception ex)
                {
                    throw new Exception("Build.sql script execution failed", ex);
                }
            }
        }

        public void UnregisterInstrumentServices(string serverExe, string managerOcx, string instrumentDll)
        {
            using (new LogFun(serverExe, managerOcx, instrumentDll))
            {
                DoInstrumentServiceRegistration(false, serverExe, managerOcx, instrumentDll);
            }
        }

        /// <summary>
        /// Handles both register and unregister. The optional server executable gets -regserver or
        /// -unregserver, and its exit code is not checked. The optional OCX and instrument DLL,
        /// then InstrIDL.dll from INSTRUMENTS_DIR and ScriptHelper.dll from INSTRUMENTS_BIN_DIR, go
        /// through the regsvr32 in the x86 system folder. A nonzero regsvr32 exit code throws only
        /// when registering.
        /// </summary>
        private static void DoInstrumentServiceRegistration(bool register, string serverExe, string managerOcx, string instrumentDll)
        {
            string dllPath = PropertyBag.GetProperty("INSTRUMENTS_DIR");
            string binPath = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            if (!string.IsNullOrEmpty(serverExe))
            {
                ProcessUtils.LaunchAppAndWait(Path.Combine(binPath, serverExe),
                    register ? "-regserver" : "-unregserver");
            }

            string sys32path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            string regsvr32 = Path.Combine(sys32path, "regsvr32.exe");

            // /s suppresses regsvr32 message boxes and /u unregisters.
            string flags = register ? "/s" : "/s /u";
            if (!string.IsNullOrEmpty(managerOcx))
            {
                string args = String.Format("\"{0}\" {1}", Path.Combine(binPath, managerOcx), flags);
                int result = ProcessUtils.LaunchAppAndWait(regsvr32, args);
                if (register && result != 0)
                {
                    throw new Exception("Failed to register: " + managerOcx);
                }
            }
            if (!string.IsNullOrEmpty(instrumentDll))
            {
                string args = String.Format("\"{0}\" {1}", Path.Combine(binPath, instrumentDll), flags);
                int result = ProcessUtils.LaunchAppAndWait(regsvr32, args);
                if (register && result != 0)
                {
                    throw new Exception("Failed to register: " + instrumentDll);
                }
            }

            string instrIdlDllPath = Path.Combine(dllPath, "InstrIDL.dll");
            int sharedRifDllCount = MsiUtil.GetSharedDllCount(instrIdlDllPath);

            // Registering always runs, but unregistering runs only when the shared DLL count is at
            // most 1. Example: a count of 2 skips the call, while 1 or 0 unregisters.
            if (register || sharedRifDllCount <= 1)
            {
                string args = String.Format("\"{0}\" {1}", instrIdlDllPath, flags);
                int result = ProcessUtils.LaunchAppAndWait(regsvr32, args);
                if (register && result != 0)
                {
                    throw new Exception("Failed to register: " + instrIdlDllPath);
                }
            }
            string scriptdllPath = Path.Combine(binPath, "ScriptHelper.dll");
            sharedRifDllCount = MsiUtil.GetSharedDllCount(scriptdllPath);

            if (register || sharedRifDllCount <= 1)
            {
                string args = String.Format("\"{0}\" {1}", scriptdllPath, flags);
                int result = ProcessUtils.LaunchAppAndWait(regsvr32, args);
                if (register && result != 0)
                {
                    throw new Exception("Failed to register: " + scriptdllPath);
                }
            }
            InstallationSummaryLog.WriteLog(register ? "Instrument services registered" : "Instrument services unregistered");
        }

        /// <summary>
        /// Runs three insulated steps in order: unregister the installation for INSTALL_TYPE,
        /// remove the older 32-bit instrument folders, then repoint manifests in the IQ folder.
        /// </summary>
        private static void DoUninstall()
        {
            InsulatedAction.Run("Unregistering installation...", InsulatedWorkReportingOption.None, () =>
            {
                var registrar = new InstallationRegistrar();
                registrar.UnregisterInstallation(PropertyBag.GetProperty("INSTALL_TYPE"));
                InstallationSummaryLog.WriteLog("Installation unregistered");
            });

            //Cleanup instrument driver left over for Unifi 1.3 and 1.6 which is 32-bit installed under Program files(x86)
            InsulatedAction.Run("Cleanup 32 bit instrument folder", InsulatedWorkReportingOption.None, () =>
            {
                var counter = RegistryUtil.ReadValue(RegistryHive.LocalMachine, "SOFTWARE\\Talrelor\\UNIFI", "counter", null) as int?;
                // A missing counter skips removal, and a value of 1 or less means this is the last
                // counted install, since OnMoving lowers the counter only after this method.
                // Subfolders are listed before their parent Instruments folder.
                if ((counter != null) && counter <= 1)
                {
                    var installPath = PropertyBag.GetProperty("INSTALLDIR");
                    if (installPath == null)
                        return;
                    var removePath =
                        new List<string>{
                                            Path.Combine(Path.GetPathRoot(installPath),"Program Files (x86)\\Talrelor\\UNIFI\\Instruments\\Bin"),
                                            Path.Combine(Path.GetPathRoot(installPath),"Program Files (x86)\\Talrelor\\UNIFI\\Instruments\\Firmware"),
                                            Path.Combine(Path.GetPathRoot(installPath),"Program Files (x86)\\Talrelor\\UNIFI\\Instruments\\HTML"),
                                            Path.Combine(Path.GetPathRoot(installPath),"Program Files (x86)\\Talrelor\\UNIFI\\Instruments")
                                        };
                    foreach (var item in removePath)
                    {
                        if (!Directory.Exists(item)) continue;
                        var subDirectory = new DirectoryInfo(item);
                        subDirectory.RemoveDirectory(true);
                    }
                }
            }
            );

            // Each .VFManifest in the registered IQ folder (the suffix check here is
            // case-sensitive) gets its [INSTALLDIR_X86]\Instruments\Bin entries pointed at
            // INSTRUMENTS_BIN_DIR; fn.ini is left alone because updateFN is false.
            InsulatedAction.Run("Update manifest for Talrelor.Acquisition.Lib.RemoteStatusClient.dll", InsulatedWorkReportingOption.None, () =>
                                                                                                       {
                                                                                                           var installreg = new InstallationRegistrar();
                                                                                                           if (string.IsNullOrWhiteSpace(installreg.IQPath))
                                                                                                               return;

                                                                                                           var iqDir = new DirectoryInfo(installreg.IQPath);
                                                                                                           foreach (var file in iqDir.GetFiles())
                                                                                                           {
                                                                                                               if (!file.FullName.EndsWith(".VFManifest"))
                                                                                                                   continue;

                                                                                                               UpdatedInstrManifest(installreg.IQPath, file.Name, false, PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR"), @"[INSTALLDIR_X86]\Instruments\Bin");
                                                                                                           }
                                                                                                       });
        }

        /// <summary>
        /// Finds the manifest folder named folderName, ignoring case, and updates only selected
        /// entries: fn.ini when updateFN is set, bootrom and G2 variant files, nested .VFManifest
        /// files and the RemoteStatusClient DLL; every other entry is skipped. Each selected entry
        /// takes sourceDir and is passed to the manifest updater, and the manifest is saved to
        /// fullName only if something changed. An unknown folder name does nothing.
        /// </summary>
        private static void UpdateManifestFiles(IVFManifest manifest, bool updateFN, string sourceDir, string fullName, string folderName)
        {
            var manifestUpdater = Factory.GetManifestUpdater();
            var device = manifest.Folders.FirstOrDefault(f => f.Name.Equals(folderName, StringComparison.InvariantCultureIgnoreCase));
            if (device != null)
            {
                var updated = false;
                foreach (var file in device.Files)
                {
                    if (!(file.Name.Equals("fn.ini", StringComparison.InvariantCultureIgnoreCase) && updateFN)
                        && !(file.Name.Equals("bootrom.sys", StringComparison.InvariantCultureIgnoreCase)
                        || file.Name.StartsWith("Information_G2", StringComparison.InvariantCultureIgnoreCase)
                        || file.Name.StartsWith("fn_G2", StringComparison.InvariantCultureIgnoreCase)
                        || file.Name.StartsWith("bootrom.bin", StringComparison.InvariantCultureIgnoreCase)
                        || file.Name.StartsWith("fnRio_G2XS.ini", StringComparison.InvariantCultureIgnoreCase)
                        || file.Name.StartsWith("fn_07_G2XS.ini", StringComparison.InvariantCultureIgnoreCase)
                        || file.Name.EndsWith(".VFManifest", StringComparison.InvariantCultureIgnoreCase))
                        && !file.Name.Equals("Talrelor.Acquisition.Lib.RemoteStatusClient.dll", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    // Renames apply to entries that passed the filter. For example, fn_G2.ini
                    // becomes fn.ini and bootrom.bin becomes bootrom.sys, the same name
                    // RenameBootrom gives the file on disk; fnRio_G2XS.ini does not match fn_G2
                    // because it starts with fnR.
                    if (file.Name.StartsWith("Information_G2", StringComparison.InvariantCultureIgnoreCase))
                        file.Name = "Information.txt";

                    if (file.Name.StartsWith("fn_G2", StringComparison.InvariantCultureIgnoreCase))
                        file.Name = "fn.ini";

                    if (file.Name.StartsWith("fnRio_G2XS", StringComparison.InvariantCultureIgnoreCase))
                        file.Name = "fnRio.ini";

                    if (file.Name.StartsWith("bootrom.bin", StringComparison.InvariantCultureIgnoreCase))
                        file.Name = "bootrom.sys";

                    if (file.Name.StartsWith("fn_07_G2XS.ini", StringComparison.InvariantCultureIgnoreCase))
                        file.Name = "fn_07.ini";

                    file.SourceDir = sourceDir;
                    manifestUpdater.UpdateManifestFile(file);
                    device.Files.ResetItem(device.Files.IndexOf(file));
                    updated = true;
                }
                if (updated)
                {
                    manifest.Save(fullName, InstallationRegistrar.EncryptionEnabled);
                }
            }
        }

        /// <summary>
        /// Firewall exceptions come first. The notification import runs only when the tool exists
        /// under INSTALLDIR\Server\Bin and both DriverFamilyId.txt and Notification.xml are in
        /// SUPPORTDIR, and its exit code is not checked.
        /// </summary>
        private void DoInstall()
        {
            UpdateFirewallExceptions(true);
            InsulatedAction.Run("Scanning for Talrelor Notification resource stringss", InsulatedWorkReportingOption.None, () =>
            {
                var installDir = Path.Combine(PropertyBag.GetProperty("INSTALLDIR"), "Server\\Bin");
                var supportDir = PropertyBag.GetProperty("SUPPORTDIR");

                var resourceProgramLocation = Path.Combine(installDir, "Talrelor.Foundation.Impl.Notification.ResourceImport.exe");

                if (File.Exists(resourceProgramLocation))
                {
                    var driverFamilyId = Path.Combine(supportDir, "DriverFamilyId.txt");
                    var notificationFile = Path.Combine(supportDir, "Notification.xml");

                    if (File.Exists(driverFamilyId) && File.Exists(notificationFile))
                    {
                        ProcessUtils.LaunchAppAndWait(resourceProgramLocation, " -g \"" + driverFamilyId + "\" \"" + notificationFile + "\"");
                        InstallationSummaryLog.WriteLog("Talrelor.Foundation.Impl.Notification.ResourceImport.exe run");
                    }
                }
            });

            InsulatedAction.Run("Registering installation...", InsulatedWorkReportingOption.PrintLogItem, () =>
            {
                // When INSTRUMENT is set, the installation's default path is recorded as
                // INSTALLDIR\INSTRUMENT\INSTRUMENT_HOME; otherwise itemInfo stays empty.
                var itemInfo = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(
                    PropertyBag.GetProperty("INSTRUMENT")))
                {
                    string installDir = Path.Combine(PropertyBag.GetProperty("INSTALLDIR"),
                                                     PropertyBag.GetProperty("INSTRUMENT"),
                                                     PropertyBag.GetProperty("INSTRUMENT_HOME"));
                    Logger.Debug("setting {0} installPath to {1}", InstalledItem.DefaultPath, installDir);
                    itemInfo.Add(InstalledItem.DefaultPath, installDir);
                }
                var registrar = new InstallationRegistrar();
                registrar.RegisterInstall(
                                PropertyBag.GetProperty("INSTALL_TYPE"),
                                "InstrumentDriver", 
                                PropertyBag.GetProperty("ProductName"),
                                PropertyBag.GetProperty("ProductCode"),
                                PropertyBag.GetProperty("ProductVersion"),
                                itemInfo);
                InstallationSummaryLog.WriteLog("Installation registered");
            });
        }

        /// <summary>
        /// Keeps the shared install count in the HKLM SOFTWARE\Talrelor\UNIFI counter value,
        /// treating a missing or non-int value as 0. Example: with no value, an install writes 1; a
        /// later uninstall reads 1 in DoUninstall, removes the 32-bit folders, then writes 0. An
        /// uninstall with no value writes -1.
        /// </summary>
        private void ModifyCounter(bool install)
        {
            int? counter;
            var tmpCounter = RegistryUtil.ReadValue(RegistryHive.LocalMachine, "SOFTWARE\\Talrelor\\UNIFI", "counter", null);
            if (tmpCounter == null)
            {
                counter = 0;
            }
            else
            {
                counter = tmpCounter as int?;
                if (counter == null) counter = 0;
            }
            if (install)
            {
                counter = counter == null
                              ? null
                              : (counter + 1);
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, "SOFTWARE\\Talrelor\\UNIFI", "counter", counter);
            }
            else
            {
                counter = counter == null
                              ? null
                              : (counter - 1);
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, "SOFTWARE\\Talrelor\\UNIFI", "counter", counter);
            }
        }

        /// <summary>
        /// Moves bootrom.bin to bootrom.sys in sourceDir when it exists. Any failure, such as
        /// bootrom.sys already being there, is swallowed so the action still succeeds.
        /// </summary>
        private void RenameBootrom(string sourceDir)
        {
            //Make Rename Bootrombin SecondSequence to rename boot to sys
            string binPath = Path.Combine(sourceDir, "bootrom.bin");
            if (File.Exists(binPath))
            {
                try
                {
                    File.Move(binPath, Path.Combine(sourceDir, "bootrom.sys"));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Looks for dbFolder\script under INSTALL_SUPPORT_DIR, or under DB_ROOT\InstallSupport
        /// when that property is empty. A missing script throws only when failIfScriptNotFound is
        /// set, and a nonzero exit code from the SQL run always throws after a warning.
        /// </summary>
        private void RunDatabaseScript(string dbFolder, string script, string args, bool failIfScriptNotFound)
        {
            using (new LogFun(dbFolder, script))
            {
                string dbRoot = PropertyBag.GetProperty("DB_ROOT");
                string scriptRoot = PropertyBag.GetProperty("INSTALL_SUPPORT_DIR");
                if (string.IsNullOrEmpty(scriptRoot)) scriptRoot = Path.Combine(dbRoot, "InstallSupport");
                string scriptPath = Path.Combine(scriptRoot, dbFolder + "\\" + script);
                if (!File.Exists(scriptPath))
                {
                    if (failIfScriptNotFound) throw new FileNotFoundException(scriptPath);
                    Logger.Warn("File not found: " + scriptPath);
                    return;
                }
                int ret = SqlPlusUtils.LaunchSqlFileAsSelralinStaticUser(scriptPath, DatabaseUtils.GetDbPassword(),
                                                                    args);
                if (ret != 0)
                {
                    Logger.Warn("Error encountered running: " + scriptPath);
                    throw new Exception("ERROR: Failed to run " + scriptPath);
                }
            }
        }

        /// <summary>
        /// On register, adds both Acquity executables in INSTRUMENTS_BIN_DIR as firewall
        /// exceptions; on unregister, each is removed only when its shared count is at most 1.
        /// </summary>
        private void UpdateFirewallExceptions(bool register)
        {
            var instrPath = PropertyBag.GetProperty("INSTRUMENTS_BIN_DIR");
            if (register)
            {
                FirewallUtil.AddAuthorizedApplication(Path.Combine(instrPath, "AcquityConsole.exe"),"Acquity Console Client");
                FirewallUtil.AddAuthorizedApplication(Path.Combine(instrPath, "AcquityServer.exe"), "Acquity Console Server");
            }
            else
            {
                if (MsiUtil.GetSharedDllCount(Path.Combine(instrPath, "AcquityConsole.exe")) <= 1)
                    FirewallUtil.RemoveAuthorizedApplication(Path.Combine(instrPath, "AcquityConsole.exe"));
                if (MsiUtil.GetSharedDllCount(Path.Combine(instrPath, "AcquityServer.exe")) <= 1)
                    FirewallUtil.RemoveAuthorizedApplication(Path.Combine(instrPath, "AcquityServer.exe"));
            }
        }
    }
}
