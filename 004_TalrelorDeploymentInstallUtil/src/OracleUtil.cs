/*
 * UninstallOracle is the main entry point. It picks the target home from a home list built from
 * the registry, runs the vendor deinstallers for homes flagged as installed by the product, and
 * then removes the instance, processes, services, folders, PATH entries, inventory records,
 * registry keys and local groups in a fixed order. The home list is scanned from the registry on
 * the first read of OracleHomeList and cached after that. The chosen home is kept in
 * _activeOracleHome, which the deinstall and folder helpers read, so they depend on
 * UninstallOracle having set it. Oracle base folders found during inventory cleanup collect in
 * OracleBaseDirs and are deleted only when CleanupOracleBase is called afterwards.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Core;
using Talrelor.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// Holds state for one run: neither the cached home list nor OracleBaseDirs is ever cleared, so
    /// a second uninstall on the same instance works from the values gathered by the first.
    /// </summary>
    class OracleUtil
    {
        /// <summary>
        /// Lower bound for GetVersionStatus: any version below this is reported as Invalid.
        /// </summary>
        private readonly Version _oraVerMinimum = new Version("8.1.0.0");
        /// <summary>
        /// Versions from _oraVerMinimum up to, but not including, this value are NotRecommended;
        /// this value and anything newer are Valid.
        /// </summary>
        private readonly Version _oraVerValid = new Version("10.2.0.0");
        /// <summary>
        /// Collects ORACLE_BASE folders read from the registry and found by the drive scan. Entries
        /// are only ever added, duplicates included, and CleanupOracleBase deletes each one.
        /// </summary>
        private readonly List<string> OracleBaseDirs = new List<string>();

        /// <summary>
        /// Set by UninstallOracle and read by DeinstallOracle, OraLaunchUninstall and
        /// DeleteOracleFolders. It stays null until UninstallOracle sets it.
        /// </summary>
        private OracleInfo _activeOracleHome;
        /// <summary>
        /// Null until OracleHomeList is first read.
        /// </summary>
        private List<OracleInfo> _oracleHomeList;

        public List<OracleInfo> OracleHomeList
        {
            // Runs the registry scan only once. Later reads return the same list, so homes added
            // or removed after the first read are not seen.
            get {
                if (_oracleHomeList == null)
                    LoadOracleHomeList();

                return _oracleHomeList;
            }
        }

        public string ProgramDataDir
        {
            get {
                // Resolves the machine-wide application data folder and creates the subfolder on
                // demand. A creation failure is only logged and the path is still returned, so a
                // caller can receive a folder that does not exist.
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor\\UNIFI");
                if (!Directory.Exists(dataDir)) {
                    try {
                        Directory.CreateDirectory(dataDir);
                    }
                    catch (Exception e) {
                        Logger.ReportException("Create directory:" + dataDir, e);
                    }
                }
                return dataDir;
            }
        }

        public string UnifiLogDir
        {
            get {
                // Same create-on-demand pattern as ProgramDataDir, applied to the shared logs
                // folder.
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor\\Logs");
                if (!Directory.Exists(logDir)) {
                    try {
                        Directory.CreateDirectory(logDir);
                    }
                    catch (Exception e) {
                        Logger.ReportException("Create directory:" + logDir, e);
                    }
                }
                return logDir;
            }
        }

        /// <summary>
        /// Removes the ASM home. It reads the home path from the KEY_ASM12C ORACLE_HOME value and
        /// runs deinstall.bat twice, first as a check and then for real. Afterwards it deletes the
        /// folder, the Start menu group and the bin entry in PATH, whatever the deinstaller
        /// returned.
        /// </summary>
        public void OraASMLaunchUninstall(string logDir)
        {
            string oracleInstanceHome = string.Empty;
            // Retrieve ASM OH from registry
            if (RegistryUtil.KeyExists(RegistryHive.LocalMachine, "SOFTWARE\\Oracle"))
            {
                oracleInstanceHome = (string)RegistryUtil.ReadValue(RegistryHive.LocalMachine, "SOFTWARE\\ORACLE\\KEY_ASM12C", "ORACLE_HOME", string.Empty);
                if (string.IsNullOrEmpty(oracleInstanceHome)) return; // appropriate ASM reg key/value doesn't exist
                Directory.GetDirectoryRoot(oracleInstanceHome);
            }

            // When the batch file is missing, this throws before anything is deleted;
            // DeinstallOracle catches FileNotFoundException and only logs a warning.
            string runner = Path.Combine(oracleInstanceHome, "deinstall\\deinstall.bat");
            if (!File.Exists(runner))
                throw new FileNotFoundException("Could not find Oracle OUI: " + runner);

            string logFile = Path.Combine(logDir, "deinstall_ASM.log");
            // The check-only pass appends both stdout and stderr to logFile through the
            // redirection in the argument string; -o and -logdir both point at logDir.
            string args = string.Format(" -o {0} -logdir {0} -silent -checkonly >> {1} 2>&1", logDir, logFile);
            int cmdRetCode = ProcessUtils.LaunchAppAndWaitNoLogging(runner, args);
            // Only a zero exit from the check pass leads to the real deinstall. Any other code
            // skips straight to the forced cleanup below.
            if (cmdRetCode == 0)
            {
                // The real pass reads its parameter file from logDir, the same directory given to
                // the check pass with -o. A non-zero exit here is only logged.
                args = string.Format(" -o {0} -logdir {0} -silent -paramfile={1} >> {2} 2>&1", logDir, Path.Combine(logDir, "deinstall_ASM.rsp"), logFile);
                cmdRetCode = ProcessUtils.LaunchAppAndWaitNoLogging(runner, args);
                if (cmdRetCode != 0)
                {
                    Logger.Debug("Process returned {0}", cmdRetCode);
                }
            }
            // The home folder is deleted even if the deinstaller was skipped or failed. A delete
            // failure is logged at debug level and does not stop the remaining steps.
            try
            {
                var folder = new DirectoryInfo(oracleInstanceHome);
                folder.DeleteFolderRecursive();
            }
            catch (Exception x)
            {
                Logger.Debug("Unable to delete {0}: {1}", oracleInstanceHome, x);
            }
            var adminUtil = new DatabaseAdministration();
            adminUtil.CleanupStartMenu(@"Programs\Oracle - ASM");


            // Drops the ASM bin folder from the machine PATH; RemoveFromPath decides which entries
            // match.
            RemoveFromPath(Path.Combine(oracleInstanceHome, "bin"));
        }

        /// <summary>
        /// Throws when homePath matches no entry in OracleHomeList. The comparison uses PathEquals
        /// against each home path read from the registry.
        /// </summary>
        public void UninstallOracle(string homePath)
        {
            using (new LogFun(homePath))
            {
                _activeOracleHome = OracleHomeList.FirstOrDefault(x => x.Home.PathEquals(homePath));
                if (_activeOracleHome == null)
                    throw new Exception("Could not find home: " + homePath);


                // The vendor deinstallers run only for homes carrying the installed-by flag. Every
                // step below runs for any matched home.
                if (_activeOracleHome.IsInstalledByTalrelor)
                {
                    DeinstallOracle();
                }

                // The instance is deleted with oradim before any folder deletion below. Processes
                // are killed and services removed before the folders are deleted. The ASM
                // processes are killed a second time after the ASM services have been deleted.
                DeleteOracleInstance(homePath, _activeOracleHome.Sid);
                TerminateOracleProcesses();
                TerminateOracleASMProcesses();
                DeleteOracleServices(_activeOracleHome.Sid);
                DeleteOracleASMServices();
                TerminateOracleASMProcesses();
                // DeleteOracleFolders works from _activeOracleHome, so it has to stay after the
                // assignment above.
                DeleteOracleFolders();
                DeleteOracleDataFolders();
                RestorePathVariable();

                //Let's cleanup the inventory of talrelor oracle installs being displayed in OUI for consitenacy and housecleaning
                CleanupOracleInventory(true);

                // Runs after DeinstallOracle, whose ASM step reads the KEY_ASM12C value that this
                // method deletes.
                DeleteOracleRegistryKeys(_activeOracleHome.Sid);
                // Each group that does not exist is skipped, and a failure on one group is only
                // logged.
                DeleteDbaGroup();
                DeleteAsmGroups();
            }
        }

        /// <summary>
        /// Reads the two ORACLE_BASE values into OracleBaseDirs before deleting their keys, since
        /// the values are gone once the keys are deleted. It then edits each inventory.xml to drop
        /// homes whose Name contains the product or ASM marker, deleting their folders as it goes.
        /// isUninstall is passed on to GetOracleInventoryList, where true prevents the drive scan
        /// and the console prompt.
        /// </summary>
        public void CleanupOracleInventory(bool isUninstall = false)
        {
            using (new LogFun())
            {
                try
                {
                    Logger.Info("Beginning Cleanup of Oracle Inventory");

                    //Let's get the Oracle_Base directory entries
                    try
                    {
                        // ReadValue is called here without a default. An exception from the first
                        // read also skips the second one, because both share this try.
                        string oracleBase = (string)RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\KEY_UNIFI", "ORACLE_BASE");
                        if (!string.IsNullOrEmpty(oracleBase))
                        {
                            OracleBaseDirs.Add(oracleBase);
                        }

                        oracleBase = (string)RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\KEY_UNIFI12C", "ORACLE_BASE");
                        if (!string.IsNullOrEmpty(oracleBase))
                        {
                            OracleBaseDirs.Add(oracleBase);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to read Oracle_BASE from registry: {0}", e);
                    }

                    Logger.Info("Removing {0}", @"SOFTWARE\Oracle\KEY_UNIFI");
                    // The four deletes share one try, so a failure on one skips all the deletes
                    // after it. The log message names only the first key.
                    try
                    {
                        RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\KEY_UNIFI");
                        RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\KEY_UNIFI12C");
                        RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\ASM");
                        RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\ASM12C");
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to remove {0}, encountered exception: {1}", @"SOFTWARE\Oracle\KEY_UNIFI", e);
                    }

                    // With isUninstall false and no inst_loc value, this call can prompt on the
                    // console for each inventory folder it finds.
                    var oraInventoryLocList = GetOracleInventoryList(isUninstall);

                    foreach (var oraInvLoc in oraInventoryLocList)
                    {
                        var inventoryLoc = Path.Combine(oraInvLoc, @"ContentsXML\inventory.xml");

                        try
                        {
                            var doc = XDocument.Load(inventoryLoc);
                            // XDocument.Element returns the root only when the root element itself
                            // is named HOME_LIST. Any other root takes the else branch, which
                            // removes the whole inventory folder.
                            var root = doc.Element("HOME_LIST");

                            if (root != null)
                            {
                                // A home is selected when its Name attribute contains either
                                // literal marker, case-sensitively. For example, a Name of
                                // OraDB12Home1 stays, while a Name ending in ASM12C is removed.
                                var elemsToRemove = root.Elements().Where(xe => xe.Attribute("Name").Value.Contains("UNIFI") || xe.Attribute("Name").Value.Contains("ASM"));

                                foreach (XElement element in elemsToRemove.ToList())
                                {
                                    // The home's folder is deleted before its entry is removed. A
                                    // missing or empty LOC skips only the folder deletion, not the
                                    // entry removal.
                                    var loc = element.Attribute("LOC");
                                    if (loc != null && !string.IsNullOrEmpty(loc.Value))
                                    {
                                        CleanupOracleLoc(loc.Value);
                                    }

                                    Logger.Info("Deleting {0} from Oracle Inventory Homes", element);
                                    element.Remove();
                                }

                                //remove read-only property to inventory xml file
                                File.SetAttributes(inventoryLoc, FileAttributes.Normal);
                                // The read-only attribute is cleared first so that Save can
                                // overwrite the file. The file is saved even when no element
                                // matched.
                                doc.Save(inventoryLoc);

                                //Check to see if home list is empty?
                                if (!root.Elements().Any())
                                {
                                    Logger.Info("Oracle Inventory only contained UNIFI entries, deleting inventory");
                                    // The whole inventory folder and the inst_loc value are
                                    // removed only when every home entry has gone.
                                    RemoveOracleInventoryDir(inventoryLoc);
                                }
                            }
                            else
                            {
                                Logger.Info("Oracle Inventory didn't contain any HOME entries, deleting inventory");
                                RemoveOracleInventoryDir(inventoryLoc);
                            }
                        }
                        catch (Exception e)
                        {
                            // A missing inventory.xml or ContentsXML folder is treated like an
                            // empty inventory, so the surrounding folders are still cleaned up.
                            // Any other error only stops work on this one inventory.
                            if (e is FileNotFoundException || e is DirectoryNotFoundException)
                            {
                                Logger.Info("Oracle Inventory XML not found.  Checking Oracle Install Location population");
                                RemoveOracleInventoryDir(inventoryLoc);
                            }
                            else
                            {
                                Logger.Error("Unexpected error in Cleaning up inventory: {0}", e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Caught Unexpected exception: {0}", e);
                }
            }
        }

        /// <summary>
        /// Removes an Oracle install folder only when it has no subdirectories. Directory.Delete is
        /// non-recursive here, so loose files make it fail, and that failure is just logged. The
        /// whole SOFTWARE\Oracle key is deleted whenever no subdirectories were found, even if the
        /// folder delete failed.
        /// </summary>
        private static void CheckDeleteOracleInstallLocation(string oracleDir)
        {
            using (new LogFun())
            {
                //Let's first check to see if this Oracle location is empty, if so, delete it
                if (!Directory.GetDirectories(oracleDir).Any())
                {
                    Logger.Info("Oracle Install Location is empty, deleting {0}", oracleDir);
                    try
                    {
                        Directory.Delete(oracleDir);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to delete {0}: {1}", oracleDir, e);
                    }

                    //Also delete the Talrelor Oracle virtual registry key
                    Logger.Info("Removing {0}", @"SOFTWARE\Oracle");
                    try
                    {
                        RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle");
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to remove {0}, encountered exception: {1}", @"SOFTWARE\Oracle", e);
                    }
                }
                else
                {
                    Logger.Info("Oracle Install Location: {0} is not empty, leaving it alone", oracleDir);
                }
            }
        }

        /// <summary>
        /// Normally returns the single inst_loc registry value. When that value is empty and
        /// isUninstall is false, it searches every ready fixed drive and asks on the console before
        /// adding each Program Files\Oracle\Inventory it finds. Any Oracle base folder found on a
        /// drive is added to OracleBaseDirs without asking. With isUninstall true, the registry
        /// value is returned as it is, even when empty.
        /// </summary>
        private IEnumerable<string> GetOracleInventoryList(bool isUninstall = false)
        {
            using (new LogFun())
            {
                string oracleInventoryLocation = (string)RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\ORACLE", "inst_loc");
                var homeInventoryLocation = new List<string>();

                
                if (string.IsNullOrEmpty(oracleInventoryLocation) && !isUninstall)
                {
                    //Let's look for the Oracle Inventory Directory in non-default locations on drives 
                    DriveInfo[] allDrives = DriveInfo.GetDrives();

                    foreach (var d in allDrives)
                    {
                        // Only drives that are ready and of type Fixed are searched; removable,
                        // network and optical drives are skipped.
                        if (d.IsReady && d.DriveType == DriveType.Fixed)
                        {
                            //look for Oracle Inventory directory in Program Files
                            var loc = Path.Combine(d.Name, @"Program Files\Oracle\Inventory");
                            if (Directory.Exists(loc))
                            {
                                // oracleInventoryLocation is overwritten for each drive, so the
                                // prompt and log lines always refer to the folder just found.
                                oracleInventoryLocation = loc;
                                Logger.Info("Found Oracle Inventory Location at: {0}", oracleInventoryLocation);
                                Console.WriteLine("Discovered Oracle Inventory at: {0}.  Add to cleanup list? (Y/N)", oracleInventoryLocation);
                                string line = Console.ReadLine();
                                // Only Y or Yes, in any case, accepts. A null from ReadLine when
                                // input is closed, or any other answer, declines.
                                if (line != null && (line.Equals("Y", StringComparison.InvariantCultureIgnoreCase) || line.Equals("Yes", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    Logger.Info("Adding Oracle Inventory Location at: {0} to cleanup list", oracleInventoryLocation);
                                    homeInventoryLocation.Add(oracleInventoryLocation);
                                }
                                else
                                {
                                    Logger.Info("User declined to add Oracle Inventory Location at: {0} to cleanup list", oracleInventoryLocation);
                                }
                            }

                            //Grab any Talrelor Oracle base dir to add to following uninstall steps
                            var oraBaseLoc = Path.Combine(d.Name, @"Talrelor\Oracle");
                            if (Directory.Exists(oraBaseLoc))
                            {
                                OracleBaseDirs.Add(oraBaseLoc);
                            }
                        }
                    }
                }
                else
                {
                    //Only a single inventory to account for
                    Logger.Info("Read Oracle Inventory Location from registry.  Located at: {0}", oracleInventoryLocation);
                    homeInventoryLocation.Add(oracleInventoryLocation);
                }

                return homeInventoryLocation;
            }
        }

        /// <summary>
        /// Takes the path of inventory.xml and climbs two levels. For C:\Program
        /// Files\Oracle\Inventory\ContentsXML\inventory.xml, it recursively deletes C:\Program
        /// Files\Oracle\Inventory and then checks C:\Program Files\Oracle for removal.
        /// </summary>
        private static void RemoveOracleInventoryDir(string currOracleInventoryPath)
        {
            using (new LogFun())
            {
                //We need to delete this inventory from the system
                //Need to step up it twice to get non-inventory folder
                var currOracleInventory = Directory.GetParent(Path.GetDirectoryName(currOracleInventoryPath)).FullName;
                var currOracleDir = Directory.GetParent(currOracleInventory).FullName;
                Logger.Info("Oracle Inventory is empty of all Homes, deleting {0}", currOracleInventory);
                try
                {
                    Directory.Delete(currOracleInventory, true);
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to delete {0}: {1}", currOracleInventory, e);
                }


                //The information in the Oracle Inventory Pointer file on system is now no longer valid, need to delete it
                Logger.Info("Oracle Inventory directory has been deleted.  Removing referencing registry key value.");
                Logger.Info("Removing {0}", @"SOFTWARE\Oracle");
                try
                {
                    // inst_loc points at the folder just deleted, so the value is removed even
                    // when that delete failed. CheckDeleteOracleInstallLocation may then remove
                    // the whole key.
                    RegistryUtil.DeleteValue(RegistryHive.LocalMachine, @"SOFTWARE\Oracle", "inst_loc");
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to remove {0}, encountered exception: {1}", Path.Combine(RegistryHive.LocalMachine.ToString(), @"SOFTWARE\Oracle", "inst_loc"), e);
                }

                CheckDeleteOracleInstallLocation(currOracleDir);
            }
        }

        /// <summary>
        /// A non-empty path that does not exist returns at once. An empty path falls through to
        /// DirectoryInfo, whose ArgumentException is caught and logged.
        /// </summary>
        private static void CleanupOracleLoc(string oracleLoc)
        {
            using (new LogFun(oracleLoc))
            {
                if (!string.IsNullOrEmpty(oracleLoc) && !Directory.Exists(oracleLoc))
                {
                    Logger.Info("Specified Oracle location to be removed, {0}, does not exist", oracleLoc);
                    return;
                }

                try
                {
                    DirectoryInfo folder = new DirectoryInfo(oracleLoc);

                    Logger.Info("Deleting Oracle Location: {0}", folder.FullName);
                    //Try a bit stronger method to delete based on known PathTooLongException issue
                    folder.DeleteFolderRecursive();
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to delete {0}, with exception: {1}", oracleLoc, e);
                }
            }
        }

        /// <summary>
        /// Deletes every folder gathered in OracleBaseDirs, so it does nothing until
        /// CleanupOracleInventory or GetOracleInventoryList has filled the list. A duplicate entry
        /// just finds the folder already gone and returns.
        /// </summary>
        public void CleanupOracleBase()
        {
            using (new LogFun())
            {
                foreach (var oraBase in OracleBaseDirs)
                {
                    CleanupOracleLoc(oraBase);
                }
            }
        }

        public void DeleteLockedFolder(DirectoryInfo dir)
        {
        }

        /// <summary>
        /// Returns Process objects, not IDs, for every process with a loaded module of the same
        /// file name as strFile. The match uses the file name only and is case-sensitive, so a
        /// same-named DLL loaded from any other folder also matches.
        /// </summary>
        private static ArrayList GetFileLockedInProcesses(string strFile)
        {
            ArrayList pidList = new ArrayList();
            String strFileName = System.IO.Path.GetFileName(strFile);
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                // Reading Modules throws for processes that cannot be inspected, such as protected
                // ones or those of a different bitness. Such processes are logged and skipped.
                if (process.Threads.Count > 0)
                    try
                    {
                        foreach (ProcessModule Module in process.Modules)
                            if (Module.ModuleName == strFileName)
                            {
                                pidList.Add(process);
                                break;
                            }
                    }
                    catch (Exception e)
                    {
                        Logger.ReportException("******************** WHY?? See QRS. Unable to add processmodule to list", e);
                    }
            }
            return pidList;
        }

        /// <summary>
        /// Reads ProductVersion from bin\sqlplus.exe and trims it to at most four parts, since
        /// Version accepts two to four. For example, 12.1.0.2.0 loses its last part and becomes
        /// 12.1.0.2.
        /// </summary>
        private static Version GetOracleVersion(string oracleHome)
        {
            if (String.IsNullOrEmpty(oracleHome))
                throw new ArgumentNullException(oracleHome);

            string oraSqlFile = Path.Combine(oracleHome, @"bin\sqlplus.exe");
            string retVal = string.Empty;
            if (File.Exists(oraSqlFile))
            {
                retVal = FileVersionInfo.GetVersionInfo(oraSqlFile).ProductVersion;
                if (!string.IsNullOrEmpty(retVal))
                {
                    while (retVal.Split('.').Count() > 4)
                    {
                        retVal = retVal.Substring(0, retVal.LastIndexOf('.'));
                    }
                }
            }

            if (string.IsNullOrEmpty(retVal))
            {
                //Try a name check in oracle path
                if (oracleHome.Contains("10"))
                    retVal = "10.0.0.0";
                else if (oracleHome.Contains("11"))
                    retVal = "11.0.0.0";
                else if (oracleHome.Contains("12"))
                    retVal = "12.0.0.0";
            }

            Logger.Debug("GetOracleVersion({0}) returns: {1}", oracleHome, retVal);
            if (String.IsNullOrEmpty(retVal))
                return null;
            // new Version throws on a string that is not two to four numeric parts.
            return new Version(retVal);
        }

        /// <summary>
        /// True only when path equals a logical drive root string, ignoring case. For example, c:\
        /// matches C:\, but C: and C:\data do not. Callers use it so that a drive root itself is
        /// never deleted.
        /// </summary>
        private static bool IsADrive(string path)
        {
            string[] logicalDrives = Directory.GetLogicalDrives();
            var logicalDrivePath = logicalDrives.FirstOrDefault(x => x.Equals(path, StringComparison.InvariantCultureIgnoreCase));
            return !string.IsNullOrEmpty(logicalDrivePath);
        }

        /// <summary>
        /// Walks key and all of its subkeys depth-first. Each key holding an ORACLE_HOME value adds
        /// one OracleInfo, unless a home with an equal path is already in homes; this also stops
        /// the same home seen under both registry views from being added twice. Every home found is
        /// flagged as installed by the product, the SID falls back to a fixed default when missing
        /// or empty, and Is32On64 follows whether the key path contains Wow6432.
        /// </summary>
        private static void SearchOracleHomes(string key, List<OracleInfo> homes)
        {
            try
            {
                if (!RegistryUtil.KeyExists(RegistryHive.LocalMachine, key))
                    return;

                using (SelralinRegistryKey rkHome = SelralinRegistry.LocalMachine.OpenSubKey(key))
                {
                    if (rkHome == null)
                        return;

                    // Is there a Oracle_Home entry right here? If so, add it
                    string[] valueNames = rkHome.GetValueNames();
                    if (valueNames.Contains("ORACLE_HOME"))
                    {
                        var homePath = (string)rkHome.GetValue("ORACLE_HOME", string.Empty);
                        if (!homes.Exists(x => x.Home.PathEquals(homePath)))
                        {
                            OracleInfo info = new OracleInfo { Home = homePath, Key = key };
                            if (valueNames.Contains("ORACLE_SID"))
                                info.Sid = (string)rkHome.GetValue("ORACLE_SID", string.Empty);
                            if (valueNames.Contains("ORACLE_HOME_NAME"))
                                info.HomeName = (string)rkHome.GetValue("ORACLE_HOME_NAME", string.Empty);
                            info.Is32On64 = key.Contains("Wow6432");
                            info.IsInstalledByTalrelor = true;

                            if(string.IsNullOrEmpty(info.Sid))
                                info.Sid = "UNIFI";

                            homes.Add(info);
                        }
                    }

                    //Recursive search for all sub keys
                    string[] subKeys = rkHome.GetSubKeyNames();
                    foreach (string subkey in subKeys)
                    {
                        // Each recursive call has its own catch, so an exception in one subkey is
                        // printed there and the loop here continues with the sibling subkeys.
                        SearchOracleHomes(key + "\\" + subkey, homes);
                    }
                }
            }
            catch (SystemException e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Sets the attributes to normal, so the folder can be deleted reliably
        /// </summary>
        /// <param name="info"></param>
        private static void SetFileAttributeRecursive(DirectoryInfo info)
        {
            // Clears attributes on files directly inside info and on files in subfolders at every
            // depth.
            foreach (FileInfo file in info.GetFiles())
            {
                File.SetAttributes(file.FullName, FileAttributes.Normal);
            }
            DirectoryInfo[] subFolder = info.GetDirectories();
            foreach (DirectoryInfo folder in subFolder)
            {
                FileInfo[] fileInfo = folder.GetFiles();
                foreach (FileInfo file in fileInfo)
                {
                    File.SetAttributes(file.FullName, FileAttributes.Normal);
                }
                SetFileAttributeRecursive(folder);
            }
        }

        /// <summary>
        /// Chooses the vendor removal by registered install type. An AS entry runs
        /// PrepareUninstall.bat from the InstallSupport folder under ORACLE_BASE, then the database
        /// and ASM deinstallers. A WORKSTATION entry runs only the database deinstaller. With
        /// neither entry, nothing runs; AS is tested first, so it wins when both are present.
        /// </summary>
        private void DeinstallOracle()
        {
            var installRegistrar = new InstallationRegistrar();

            var uninstallLogs = Path.Combine(Path.GetTempPath(), "UNIFI_UninstallLogs");
            // CreateDirectory leaves an existing folder as it is, so logs from earlier runs are
            // kept.
            Directory.CreateDirectory(uninstallLogs);

            if (installRegistrar.InstalledItems.FirstOrDefault(item => item.InstallName == "AS") != null)
            {
                // for Oracle client uninstall
                string oracleBase = string.Empty;
                if (RegistryUtil.KeyExists(RegistryHive.LocalMachine, "SOFTWARE\\Oracle"))
                {
                    oracleBase = Path.Combine((string)RegistryUtil.ReadValue(RegistryHive.LocalMachine, "SOFTWARE\\ORACLE\\KEY_UNIFI12c", "ORACLE_BASE", string.Empty), "InstallSupport");
                }

                var appFolder = Path.Combine(oracleBase, "PrepareUninstall.bat");
                // The arguments are the SID, a fixed password argument, and a shell redirection
                // that appends output to PrepareUninstall.log in ProgramDataDir.
                var scriptArgs = " " + "UNIFI" + " " + "DB_PASSWORD_PLACEHOLDER" + " " + ">>" + ProgramDataDir + "\\" + "PrepareUninstall.log";
                try
                {
                    // The three calls share one try, so a FileNotFoundException from the database
                    // deinstaller also skips the ASM deinstaller.
                    ProcessUtils.LaunchAppAndWait(appFolder, scriptArgs);
                    OraLaunchUninstall(uninstallLogs);
                    OraASMLaunchUninstall(uninstallLogs);
                }
                catch (FileNotFoundException)
                {
                    Logger.Warn("Failed to execute OUI uninstall.  Existing Oracle install appears corrupt.");
                }
            }
            else if (installRegistrar.InstalledItems.FirstOrDefault(item => item.InstallName == "WORKSTATION") != null)
            {

                try
                {
                    OraLaunchUninstall(uninstallLogs);
                }
                catch (FileNotFoundException)
                {
                    Logger.Warn("Failed to execute OUI uninstall.  Existing Oracle install appears corrupt.");
                }
            }
        }

        /// <summary>
        /// Deletes the fixed list of local groups tied to the database SIDs and to generic Oracle
        /// roles. A group that does not exist is skipped, and a failure on one group does not stop
        /// the others.
        /// </summary>
        private void DeleteDbaGroup()
        {
            using (new LogFun())
            {
                var adminUtil = new UserAdministration();
                string[] unifiDbGroups = { "ORA_UNIFI_DBA", "ORA_UNIFI_OPER", "ORA_UNIFI_SYSBACKUP", "ORA_UNIFI_SYSDG", "ORA_UNIFI_SYSKM", "ORA_UNIFI12C_DBA", "ORA_UNIFI12C_OPER", "ORA_UNIFI12C_SYSBACKUP", "ORA_UNIFI12C_SYSDG", "ORA_UNIFI12C_SYSKM", "ORA_DBA", "ORA_CLIENT_LISTENERS", "ORA_GRID_LISTENERS", "ORA_OPER", "ORA_INSTALL" };
                foreach (var group in unifiDbGroups)
                {
                    try
                    {
                        if (adminUtil.LocalGroupExists(group))
                            adminUtil.DeleteLocalGroup(group);
                    }
                    catch (Exception x)
                    {
                        Logger.Debug("Unable to remove local group {0}: {1}", group, x);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as DeleteDbaGroup, applied to the ASM-related local groups.
        /// </summary>
        private void DeleteAsmGroups()
        {
            using (new LogFun())
            {
                var adminUtil = new UserAdministration();
                string[] unifiAsmGroups = { "ORA_ASM_DBA", "ORA_ASM_OPER", "ORA_ASM_SYSBACKUP", "ORA_ASM_SYSDG", "ORA_ASM_SYSKM", "ORA_ASM12C_DBA", "ORA_ASM12C_OPER", "ORA_ASM12C_SYSBACKUP", "ORA_ASM12C_SYSDG", "ORA_ASM12C_SYSKM", "ORA_ASMADMIN", "ORA_ASMDBA", "ORA_ASMOPER" };
                foreach (var group in unifiAsmGroups)
                {
                    try
                    {
                        if (adminUtil.LocalGroupExists(group))
                            adminUtil.DeleteLocalGroup(group);
                    }
                    catch (Exception x)
                    {
                        Logger.Debug("Unable to remove local group {0}: {1}", group, x);
                    }
                }
            }
        }

        /// <summary>
        /// Tries FileUtils.DeleteLockedFile first and returns if no process has a module with this
        /// file name loaded. Otherwise it kills each such process, logging any failed kill, and
        /// tries the delete once more.
        /// </summary>
        private static void DeleteLockedFile(string file)
        {
            FileUtils.DeleteLockedFile(file);

            var pidList = GetFileLockedInProcesses(file);
            if (pidList.Count <= 0)
                return;

            foreach (Process p in pidList)
            {
                try
                {
                    p.Kill();
                    Logger.Info("Terminated process: " + p.ProcessName);
                }
                catch (Exception e)
                {
                    Logger.Warn("Failed to kill process: " + p.ProcessName + e.Message);
                }
            }
            try
            {
                FileUtils.DeleteLockedFile(file);
            }
            catch (Exception e)
            {
                Logger.ReportException("Remove file:" + file, e);
            }
        }

        /// <summary>
        /// Stops each listed service that exists, waiting up to 60 seconds, and then deletes it.
        /// msdtc is in this list, but it is only stopped here, not deleted.
        /// </summary>
        private void DeleteOracleASMServices()
        {
            using (new LogFun())
            {
                List<string> services = new List<string> {"msdtc", "OracleRemExecService", "OracleASMService+ASM", "OracleASMTNSListener", "OracleOHService"};
                foreach (string service in services)
                {
                    if (ServiceUtil.ServiceExists(service))
                    {
                        // Only OracleRemExecService goes through the non-logging stop; every other
                        // service uses StopService with the default termination options.
                        if (service.Equals("OracleRemExecService"))
                        {
                            ServiceUtil.StopServiceNoLog(service, TimeSpan.FromSeconds(60));
                        }
                        else
                        {
                            ServiceUtil.StopService(service, TimeSpan.FromSeconds(60) , ServiceUtil.TerminationOptions.Normal, throwError: true);
                        }
                        if (!service.Equals("msdtc"))
                            ServiceUtil.DeleteService(service);
                    }
                }
            }
        }

        /// <summary>
        /// Reads %windir%\v.txt line by line and stops at the first empty line or the end of the
        /// file. The two characters after the first '=' are taken as a drive: path=D:\data gives
        /// D:, and the fixed top-level folder on D: is deleted. v.txt is deleted afterwards, so a
        /// later run returns at the existence check.
        /// </summary>
        private void DeleteOracleDataFolders()
        {
            using (new LogFun())
            {
                string windir = Environment.GetEnvironmentVariable("windir");
                string tempFileToRetrieveEnvironmentVariable = windir + "\\v.txt";
                if (!File.Exists(tempFileToRetrieveEnvironmentVariable))
                {
                    //data folders have been deleted previously
                    return;
                }

                // need to work around this due to an issue with CreateProcess with redirection
                // that causes handles to be inherited incorrectly.  Particulary CreateProcess 
                // with redirection will open handles and when the child process terminates, 
                // the parent will have invalid handle values
                string line = string.Empty;
                StreamReader temp = new StreamReader(tempFileToRetrieveEnvironmentVariable);
                line = temp.ReadLine();
                // until v.txt is  an empty string
                while (!string.IsNullOrEmpty(line))
                {
                    // remove "path="
                    var index = line.IndexOf("=") + 1;
                    var waterFolderPath = line.Substring(index, 2) + @"\Talrelor";

                    try
                    {
                        var folder = new DirectoryInfo(waterFolderPath);
                        if (folder.Exists)
                        {
                            // The IsADrive guard keeps a drive root from being deleted. Attributes
                            // are cleared first so read-only files do not stop Delete(true).
                            if (!IsADrive(folder.FullName))
                            {
                                //let's delete data folder(s)
                                Logger.Info("Deleting UNIFI Oracle data folders:  " + folder.FullName);
                                SetFileAttributeRecursive(folder);
                                folder.Delete(true);
                                Logger.Info("UNIFI Oracle data folders:  " + folder.FullName + " deleted.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Info("The process failed: " + e);
                    }
                    line = temp.ReadLine();
                }
                temp.Close();
                // delete v.txt
                if (!IsADrive(tempFileToRetrieveEnvironmentVariable))
                {
                    try
                    {
                        File.Delete(tempFileToRetrieveEnvironmentVariable);
                        Logger.Info("Deleting v.txt.");
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Deleting v.txt failed." + e);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the parent folder of the home. The home path is upper-cased and every \ORACLE12C
        /// is removed, so C:\app\Oracle12c becomes C:\APP. Work is done only when that folder
        /// exists and the home is flagged as installed by the product. Afterwards it removes the
        /// tmp folder and then the fixed top-level folder on the same drive root.
        /// </summary>
        private void DeleteOracleFolders()
        {
            using (new LogFun())
            {
                var uninstallVer = _activeOracleHome.Home.ToUpper();
                uninstallVer = uninstallVer.Replace("\\ORACLE12C", string.Empty);

                if (Directory.Exists(uninstallVer) && _activeOracleHome.IsInstalledByTalrelor)
                {
                    // delete Oracle application folders
                    try
                    {
                        var folder = new DirectoryInfo(uninstallVer);
                        if (folder.Exists)
                        {
                            if (!IsADrive(folder.FullName))
                            {
                                Logger.Info("Deleting UNIFI Oracle folders:  " + folder.FullName);
                                SetFileAttributeRecursive(folder);
                                // oci.dll and perf11.ora are deleted first, killing any process
                                // that holds them, before the recursive delete of the whole
                                // folder.
                                TryToKillOciDll(_activeOracleHome.Home);

                                //Also find if client install and if so, we need to perform the same killmechanism on the ASM folder
                                var installRegistrar = new InstallationRegistrar();

                                if (
                                    installRegistrar.InstalledItems.FirstOrDefault(
                                        item => item.InstallName == "AS") != null)
                                {
                                    //Client Install - Need to kill ASM as well
                                    string aseOhPath = Path.Combine(Directory.GetDirectoryRoot(_activeOracleHome.Home),
                                        @"Talrelor\oracle\ASM");
                                    TryToKillOciDll(aseOhPath);
                                }

                                folder.Delete(true);
                                Logger.Info("UNIFI Oracle folders:  " + folder.FullName + " deleted.");
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Created since there is a limit of 248 characters in directory names.  Oracle created a few from paths that are too long
                        var folder = new DirectoryInfo(uninstallVer);
                        // Any failure in the block above, including one raised by TryToKillOciDll,
                        // leads to a second attempt with DeleteFolderRecursive.
                        folder.DeleteFolderRecursive();
                    }

                    //Need to delete temp Talrelor WDM files left behind if present
                    var wdmTempPath = Path.Combine(Path.GetPathRoot(uninstallVer), @"Talrelor\tmp");
                    try
                    {
                        if (Directory.Exists(wdmTempPath))
                        {
                            DirectoryInfo tempWdmDir = new DirectoryInfo(wdmTempPath);
                            tempWdmDir.DeleteFolderRecursive();
                            Logger.Info("UNIFI WDM tmp folders: " + tempWdmDir.FullName + " deleted");
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.Debug("Unable to remove {0}: {1}", wdmTempPath, x.Message);
                    }

                    //Cleanup if tmp was the last folder in Talrelor dir
                    var unifiDir = new DirectoryInfo(Path.Combine(Path.GetPathRoot(uninstallVer), "Talrelor"));
                    try
                    {
                        // A non-empty top-level folder goes through FileUtils.DeleteFolderNative;
                        // an empty one uses the plain non-recursive Delete.
                        if (unifiDir.EnumerateFileSystemInfos().Any())
                            FileUtils.DeleteFolderNative(unifiDir.FullName);
                        else
                            unifiDir.Delete();
                    }
                    catch(Exception x)
                    {
                        Logger.Debug("Unable to remove {0}: {1}", unifiDir, x.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs oradim -delete -sid with the given SID from the home's bin folder. When oradim.exe
        /// is already gone, the step is skipped without any log entry beyond the one above.
        /// </summary>
        private void DeleteOracleInstance(string oracleHome, string sid)
        {
            using (new LogFun(oracleHome, sid))
            {
                Logger.Info("Executing: Delete Oracle instance");

                string oradimFile = Path.Combine(oracleHome, @"bin\oradim.exe");
                string oradimArgs = " -delete -sid " + sid;
                if (File.Exists(oradimFile))
                {
                    ProcessUtils.LaunchAppAndWait(oradimFile, oradimArgs);
                }
            }
        }

        /// <summary>
        /// Deletes the product's Db keys in both registry views, the DB console keys for sid, and
        /// the fixed DEINSTALL, KEY_ASM, KEY_ASM12C, ocr, olr and SCR keys. It then deletes every
        /// listed service key under ControlSet001 to 003 and CurrentControlSet: 18 roots times 4
        /// control sets gives 72 deletions. With sid ORCL, one of them is
        /// SYSTEM\ControlSet001\Services\OracleServiceORCL.
        /// </summary>
        private void DeleteOracleRegistryKeys(string sid)
        {
            using (new LogFun(sid))
            {
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Talrelor\UNIFI\Db");
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Talrelor\UNIFI\Db");

                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\sysman\OracleDBConsole" + sid);
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\ORACLE\SYSMAN\OracleDBConsole" + sid);

                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\DEINSTALL");
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\KEY_ASM");
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\KEY_ASM12C");
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\ocr");
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\olr");
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Oracle\SCR");

                // Several entries embed sid. The rest use fixed names, so they are removed
                // whatever SID the home had.
                List<string> registryRoots = new List<string>
                {
                    @"\Services\Oracle" + sid + "ClrAgent",
                    @"\Services\Oracle" + sid + "iSQL*Plus",
                    @"\Services\OracleJobScheduler" + sid,
                    @"\Services\OracleService" + sid,
                    @"\Services\OracleMTSRecoveryService",
                    @"\Services\Oracle" + sid + "CMAdmin",
                    @"\Services\Oracle" + sid + "CMan",
                    @"\Services\Oracle ACFS",
                    @"\Services\Oracle ADVM",
                    @"\Services\Oracle Data Provider for .NET",
                    @"\Services\Oracle OKS",
                    @"\Services\OracleASMService+ASM",
                    @"\Services\OracleASMTNSListener",
                    @"\Services\OracleOHService",
                    @"\Services\OracleVssWriterUNIFI",
                    @"\Services\OracleDBConsoleUNIFI",
                    @"\Services\OracleUNIFITNSListener",
                    @"\Services\OracleRemExecServiceV2"
                };

                string[] controlSetNames = new string[] { @"SYSTEM\ControlSet001", @"SYSTEM\ControlSet002", @"SYSTEM\ControlSet003", @"SYSTEM\CurrentControlSet" };

                foreach (var regRoot in registryRoots)
                {
                    foreach (var conSet in controlSetNames)
                    {
                        RegistryUtil.DeleteKey(RegistryHive.LocalMachine, conSet + regRoot);
                    }
                }
            }
        }

        /// <summary>
        /// Stops MSDTC first if it is running. It then stops and deletes each SID-derived service
        /// that exists, each with a 60-second stop timeout; for sid ORCL the list includes
        /// OracleServiceORCL and OracleORCLTNSListener.
        /// </summary>
        private void DeleteOracleServices(string sid)
        {
            using (new LogFun(sid))
            {
                if (ServiceUtil.ServiceExists("MSDTC") && ServiceUtil.IsServiceStarted("MSDTC"))
                    ServiceUtil.StopService("MSDTC", TimeSpan.FromSeconds(60), throwError: true);

                List<string> services = new List<string> {"Oracle" + sid + "ClrAgent", "Oracle" + sid + "iSQL*Plus",
                    "Oracle" + sid + "TNSListener", "OracleDBConsole" + sid, "OracleJobScheduler" + sid,
                    "OracleService" + sid, "OracleMTSRecoveryService", "OracleVssWriter" + sid, "Oracle" + sid +"CMAdmin",
                    "Oracle" + sid + "CMan", "OracleRESTListener"};
                foreach (string service in services)
                {
                    if (ServiceUtil.ServiceExists(service))
                    {
                        ServiceUtil.StopService(service, TimeSpan.FromSeconds(60), throwError: true);
                        ServiceUtil.DeleteService(service);
                    }
                }
            }
        }

        private OraVersionStatus GetVersionStatus(Version version)
        {
            if (version < _oraVerMinimum) // 8.1.0.0
            {
                return OraVersionStatus.Invalid;
            }
            else if (version >= _oraVerMinimum && version < _oraVerValid) // 8.1.0.0 <= v < 10.2.0.0
            {
                return OraVersionStatus.NotRecommended;
            }

            return OraVersionStatus.Valid;
        }

        /// <summary>
        /// Scans the 64-bit and the Wow6432Node Oracle roots into one list; the second scan skips
        /// homes already found by path. A home whose version cannot be found keeps a null Version
        /// and the default VerStatus.
        /// </summary>
        private void LoadOracleHomeList()
        {
            _oracleHomeList = new List<OracleInfo>();
            SearchOracleHomes(@"SOFTWARE\Oracle", _oracleHomeList);
            SearchOracleHomes(@"SOFTWARE\Wow6432Node\ORACLE", _oracleHomeList);

            foreach (var item in _oracleHomeList)
            {
                item.Version = GetOracleVersion(item.Home);
                if (item.Version != null)
                    item.VerStatus = GetVersionStatus(item.Version);
            }
        }

        /// <summary>
        /// Runs the same two-pass deinstall as OraASMLaunchUninstall for the active home, with its
        /// own log and parameter file names. A missing deinstall.bat throws before the PATH and
        /// environment changes below, so those are skipped in that case. Otherwise ORACLE_HOME and
        /// PERL5LIB are removed at machine level and the home folder is deleted, whatever the
        /// deinstaller returned.
        /// </summary>
        private void OraLaunchUninstall(string logDir)
        {
            using (new LogFun())
            {
                string runner = Path.Combine(_activeOracleHome.Home, "deinstall\\deinstall.bat");
                if (!File.Exists(runner))
                    throw new FileNotFoundException("Could not find Oracle deinstaller: " + runner);

                string logFile = Path.Combine(logDir, "deinstall_UNIFI12c.log");
                string args = string.Format(" -o {0} -logdir {0} -silent -checkonly >> {1} 2>&1", logDir, logFile);
                var cmdRetCode = ProcessUtils.LaunchAppAndWaitNoLogging(runner, args);
                
                if (cmdRetCode == 0)
                {
                    args = string.Format(" -o {0} -logdir {0} -silent -paramfile={1} >> {2} 2>&1", logDir, Path.Combine(logDir, "deinstall_UNIFI12c.rsp"), logFile);
                    cmdRetCode = ProcessUtils.LaunchAppAndWaitNoLogging(runner, args);
                    if (cmdRetCode != 0)
                    {
                        Logger.Debug("Process returned {0}", cmdRetCode);
                    }
                }
                
                //remove from order PATH env var
                RemoveFromPath(Path.Combine(_activeOracleHome.Home, "bin"));
                // Passing null with the Machine target deletes the variable instead of setting it
                // to an empty value.
                Environment.SetEnvironmentVariable("ORACLE_HOME", null, EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("PERL5LIB", null, EnvironmentVariableTarget.Machine);

                try
                {
                    var folder = new DirectoryInfo(_activeOracleHome.Home);
                    folder.DeleteFolderRecursive();
                }
                catch (Exception x)
                {
                    Logger.Debug("Unable to delete {0}: {1}", _activeOracleHome.Home, x);
                }
            }
        }

        /// <summary>
        /// Rebuilds PATH from the machine-level value and writes the result to the machine-level
        /// variable. An entry is dropped when it is empty or names pathToRemove, ignoring case and
        /// a trailing backslash, and every kept entry gets a trailing semicolon. For pathToRemove
        /// C:\db\bin and PATH C:\tools;;C:\db\bin;C:\db, the result is C:\tools;C:\db;. Each call
        /// starts from the machine value, so it sees what an earlier call wrote.
        /// </summary>
        private void RemoveFromPath(string pathToRemove)
        {
            using (new LogFun(pathToRemove))
            {
                string env = string.Empty, oldEnv = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? string.Empty;
                var oldEnvArray = oldEnv.Split(';');
                Logger.Debug("Old values in path environment variable:");
                foreach (var newEnv in oldEnvArray)
                {
                    Logger.Debug("    " + newEnv);
                    if (String.IsNullOrEmpty(newEnv) || newEnv.TrimEnd('\\').Equals(pathToRemove.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    else
                    {
                        env += (newEnv + ";");
                    }
                }
                Environment.SetEnvironmentVariable("Path", env, EnvironmentVariableTarget.Machine);
                Logger.Debug("New Path environment variable saved: ");
                var newEnvArray = env.Split(';');
                foreach (var newEnv in newEnvArray)
                {
                    Logger.Debug("    " + newEnv);
                }
            }
        }

        /// <summary>
        /// Removes the server bin folder reported by InstallationRegistrar.ServerBinDir from the
        /// machine PATH.
        /// </summary>
        private void RestorePathVariable()
        {
            using (new LogFun())
            {
                var installRegistrar = new InstallationRegistrar();
                RemoveFromPath(installRegistrar.ServerBinDir);
            }
        }

        /// <summary>
        /// Runs taskkill /F /im from the system folder to force-end every process with that image
        /// name. The log line is written whatever taskkill returned, including when nothing was
        /// running.
        /// </summary>
        private void TaskkillProcess(string process)
        {
            string appFolder = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
            string scriptArgs = " /F /im " + process;
            ProcessUtils.LaunchAppAndWait(appFolder, scriptArgs);
            Logger.Info("Kill process: " + process);
        }

        private void TerminateOracleASMProcesses()
        {
            using (new LogFun())
            {
                // These names include .exe because they are passed to taskkill as image names.
                List<string> processnames = new List<string> {"evmd.exe", "evmlogger.exe", "ocssd.exe", "nmupm.exe", "cssdagent.exe"};
                foreach (string process in processnames)
                {
                    TaskkillProcess(process);
                }
            }
        }

        private void TerminateOracleProcesses()
        {
            using (new LogFun())
            {
                // Unlike the taskkill list, these names have no extension; each one is passed to
                // ProcessUtils.TerminateProcess in turn.
                List<string> processNames = new List<string> {"LSNRCTL", "TNSLSNR", "ocssd", "perl", "java",
                    "OraClrAgnt", "ExtProc", "nmesrvc", "isqlplussvc", "java", "emagent", "MSDTC",
                    "INSTRU~1", "javaw", "OraVssw", "sqlplus"};
                foreach (string processName in processNames)
                {
                    ProcessUtils.TerminateProcess(processName);
                }
            }
        }

        /// <summary>
        /// For each of BIN\oci.dll and dbs\perf11.ora under path that exists, it stops msdtc if
        /// running and deletes the file. If that delete fails, DeleteLockedFile kills the processes
        /// that have the file loaded and retries. Missing files are only logged.
        /// </summary>
        private static void TryToKillOciDll(string path)
        {
            using (new LogFun())
            {

                var filesToSearch = new List<string>
                {
                    Path.Combine(path, @"BIN\oci.dll"),
                    Path.Combine(path, @"dbs\perf11.ora")
                };

                foreach (var file in filesToSearch)
                {
                    if (!File.Exists(file))
                    {
                        Logger.Debug("File not found: " + file);
                    }
                    else
                    {
                        try
                        {
                            if (ServiceUtil.ServiceExists("msdtc") && ServiceUtil.IsServiceStarted("msdtc"))
                                ServiceUtil.StopService("msdtc", TimeSpan.FromSeconds(60), throwError: true);
                            Logger.Debug("Delete file: {0}", file);
                            File.Delete(file);
                        }
                        catch (Exception x)
                        {
                            Logger.Debug("Initial attempt to delete {0} failed: {1}", file, x.Message);

                            DeleteLockedFile(file);
                        }
                    }
                }
            }
        }
    }
}
