/*
 * Upgrades installed instrument drivers through public entry points that each return 0 when they
 * finish. The repository path (ImportDatabase and UpgradeDrivers) turns deployed driver packages
 * into InstrumentDriverInfo records and writes them to a numbered backup XML file. It then
 * replaces the package store with RemovePackages followed by AddPackages, rebinds each record to
 * the new package that has the same root ID, and schedules, performs and records the installs. The
 * LND path works on MSI files instead: it uninstalls each product, matches the new MSIs by upgrade
 * code and runs msiexec on them. The repository, package controller, registrar and MSI property
 * set are created lazily, cached on the instance and shared by every call. Several repository
 * methods are reached by reflection by name, and proxy descriptors from an instrument builder XML
 * file are pushed to the repository at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Talrelor.Lib.Xml;
using Talrelor.Deployment.Models;
using System.Linq;
using System.Xml;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Core;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces.Models;
using Talrelor.Deployment.Interfaces;
using Talrelor.Lib;
using System.Reflection;
using System.Text;

namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// Its only state is the lazily created collaborators, each built on first use and reused for
    /// every later call on the same instance.
    /// </summary>
    public class DriverUpgradeAdmin
    {
        /// <summary>
        /// Base name of the backup file; when it already exists, SaveBackupFile falls back to
        /// numbered variants such as SelralinUpgradeDriverInfo_0.xml.
        /// </summary>
        private const string FileName = "SelralinUpgradeDriverInfo.xml";

        private IDeploymentPackageController _packageController;
        private IDeploymentRepository _repository;
        private Dictionary<string, string> properties;
        private InstallationRegistrar register;

        /// <summary>
        /// Resolved through ReflectionUtils on first access and then cached; UninstallDrivers() and
        /// InstallPendingDrivers use it to run pending package actions.
        /// </summary>
        private IDeploymentPackageController PackageController
        {
            get
            {
                if (_packageController == null)
                    _packageController = ReflectionUtils.GetPackageController();
                return _packageController;
            }
        }

        /// <summary>
        /// Property set passed to every driver MSI run by InstallDrivers, built once from the
        /// registrar values that are current at first access.
        /// </summary>
        private Dictionary<string, string> Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = new Dictionary<string, string>();
                    // INSTALLDIR is the parent of Registrar.InstallDir in double quotes, so paths
                    // with spaces survive on the msiexec command line; for example C:\Program
                    // Files\X\Bin becomes "C:\Program Files\X".
                    properties["INSTALLDIR"] =
                        string.Format("\"{0}\"", Path.GetDirectoryName(Registrar.InstallDir));

                    properties["RUN_VIA_INSTALLUTIL"] = "TRUE";
                    properties["PSEUDO_TRANS"] = Registrar.PseudoEnabled ? "TRUE" : "FALSE";
                    // ARPSYSTEMCOMPONENT=1 keeps the driver products out of the installed-programs
                    // list, and REBOOT=ReallySuppress below stops Windows Installer from
                    // restarting the machine.
                    properties["ARPSYSTEMCOMPONENT"] = "1";
                    properties["BASE_TYPE"] = Registrar.BaseType;
                    // Server features are requested only when the registrar reports a local
                    // database.
                    properties["INCLUDE_SERVER_FEATURES"] = Registrar.DbIsLocal ? "1" : "0";
                    properties["REBOOT"] = "ReallySuppress";
                }

                return properties;
            }
        }

        private InstallationRegistrar Registrar
        {
            get
            {
                if (register == null)
                    register = new InstallationRegistrar();
                return register;
            }
        }

        private IDeploymentRepository Repository
        {
            get
            {
                if (_repository == null)
                    _repository = ReflectionUtils.GetRepository();
                return _repository;
            }
        }


        /// <summary>
        /// Before the packages are swapped, it snapshots every deployed driver and marks it
        /// InProcess. After UpgradePackages has replaced the package store, it rebinds the snapshot
        /// to the new package IDs, installs them and refreshes proxy descriptors. It always returns
        /// 0; failures surface as exceptions.
        /// </summary>
        public int ImportDatabase(string path, bool force, string driverCategory)
        {
            using (LogFun logFun = new LogFun("Upgrade import database drivers"))
            {
                List<InstrumentDriverInfo> Drivers = new List<InstrumentDriverInfo>();

                try
                {
                    // ToList enumerates the deployed packages once, before their statuses are
                    // changed inside the loop.
                    List<InstallationSummary> deployedPackages = Repository.GetDeployedPackages(PackageCategory.InstrumentDriver).ToList();

                    foreach (InstallationSummary deployedPackage in deployedPackages)
                    {
                        InstrumentDriverInfo driverInfo = GetDriverInfo(deployedPackage);

                        // Packages with no definition are skipped and keep their current status.
                        if (driverInfo != null)
                        {
                            Drivers.Add(driverInfo);

                            Logger.Write(LogLevel.Debug, string.Format("Retrieved deployed driver=[{0}].", driverInfo.DisplayName));
                            Repository.SetDeploymentStatusWithPackageName(
                                deployedPackage.DeviceId,
                                deployedPackage.PackageId,
                                InstallStatus.Installing,
                                new Dictionary<string,string>(),
                                Guid.Empty,
                                string.Empty,
                                deployedPackage.PackageName);
                        }
                    }

                    Logger.Write(LogLevel.Debug, string.Format("Retrieved deployed drivers, count=[{0}].", Drivers.Count));
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex.Message);
                    // Any failure while gathering drivers or setting statuses is rethrown wrapped,
                    // with the original as the inner exception.
                    throw new Exception("Failed to retrieve drivers information: ", ex);
                }

                // SaveBackupFile swallows its own failures, so a missing backup never stops the
                // upgrade.
                if (Drivers.Count > 0)
                    SaveBackupFile(Drivers);
                else
                    InstallationSummaryLog.WriteLog("No drivers are installed");

                // Runs even when no drivers are deployed, so the package store is replaced in
                // every case.
                UpgradePackages(path, force, driverCategory);

                // UpdateNewPackageIDs must follow UpgradePackages, because it matches the snapshot
                // by root ID against the packages that are available after the swap.
                if (Drivers.Count > 0)
                {
                    Drivers = UpdateNewPackageIDs(Drivers);
                    InstallPendingDrivers(Drivers);
                    // On this path, proxy descriptors are refreshed only when drivers were found.
                    UpdateProxyDescriptors();
                }
            }

            return 0;
        }

        /// <summary>
        /// Method is used to find out whether application server got upgraded
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public Boolean IsAppServerUpgraded(String version)
        {
            // The database client is reached entirely by late binding. The method reads the first
            // COR_DBVersion row and returns true only on an exact, case-sensitive string match
            // with version. A null version, no row, a mismatch or any exception all give false.
            try
            {
                // The connection comes from invoking CreateConnection on the database client found
                // under the registrar's server bin directory.
                var conn = ReflectionUtils.RunDatabaseClientMethod(Registrar.ServerBinDir, "CreateConnection", null);

                if (conn != null)
                {
                    var connType = conn.GetType();
                    var command = connType.InvokeMember("CreateCommand", BindingFlags.InvokeMethod, null, conn, new object[] { "select version from COR_DBVersion" });

                    if (command != null)
                    {
                        var reader = command.GetType().InvokeMember("ExecuteReader", BindingFlags.InvokeMethod, null, command, new object[] { });
                        if (reader != null)
                        {
                            var readerType = reader.GetType();
                            var read = readerType.InvokeMember("Read", BindingFlags.InvokeMethod, null, reader, new object[] { });
                            // Only the first row is read; Read returns false when the table is
                            // empty, and the method then falls through to false.
                            if (read != null && ((bool)read))
                            {
                                // GetString is called with the column name "version", not an
                                // ordinal.
                                var serverVersion = (String)readerType.InvokeMember("GetString", BindingFlags.InvokeMethod, null, reader, new object[] { "version" });
                                Console.WriteLine("App server version is: [" + serverVersion + "]");
                                if (version != null && version.Equals(serverVersion))
                                {
                                    Dispose(reader);
                                    return true;
                                }
                            }
                            Dispose(reader);
                        }
                        Dispose(command);
                    }
                    Dispose(conn);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and printed, and the method still returns false, so callers
                // cannot tell a failure from a mismatch.
                Logger.Error("Failed to retrieve application server version");
                Console.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// Works on the drivers that InstallationRegistrar reports as installed on this machine
        /// rather than on repository records, and it always returns 0.
        /// </summary>
        public int LND_UpgradeDrivers(string newDriversPath)
        {
            using (LogFun logFun = new LogFun("Upgrade LND drivers"))
            {
                InstallationRegistrar regObj = new InstallationRegistrar();
                List<InstrumentDriverInfo> Drivers = InstallationRegistrar.GetInstalledDriversOnCurrentSystem();

                if (Drivers.Count > 0)
                {
                    // Uninstalling must come first, because UpdateMsiFileNamesBasedOnUninstallCode
                    // then overwrites each MsiProductCode with the code of the new MSI.
                    UninstallDrivers(Drivers);

                    UpdateMsiFileNamesBasedOnUninstallCode(newDriversPath, Drivers);

                    // Relies on the FileName and MsiProductCode values set by the preceding step.
                    InstallDrivers(newDriversPath, Drivers);

                    // The repository's UDF scanner runs only after drivers were actually
                    // reinstalled.
                    Repository.RunUDFScanner();
                }
                else
                    InstallationSummaryLog.WriteLog("No drivers are installed");

                // Unlike ImportDatabase, this path refreshes proxy descriptors even when no
                // drivers were installed.
                UpdateProxyDescriptors();
            }

            return 0;
        }

        /// <summary>
        /// Schedules and performs uninstall of every deployed driver package through the repository
        /// path, discards the returned list and always returns 0.
        /// </summary>
        public int RemoveAllDrivers()
        {
            UninstallDrivers();

            return 0;
        }

        /// <summary>
        /// Same repository upgrade as WRK_UpgradeDrivers, but without the proxy descriptor refresh.
        /// </summary>
        public int WKG_UpgradeDrivers(string path, bool force, string driverCategory)
        {
            using (LogFun logFun = new LogFun("Upgrade WORKGROUP drivers"))
            {
                UpgradeDrivers(path, force, driverCategory);
            }

            return 0;
        }

        public int WRK_UpgradeDrivers(string path, bool force, string driverCategory)
        {
            using (LogFun logFun = new LogFun("Upgrade WORKSTATION drivers"))
            {
                UpgradeDrivers(path, force, driverCategory);
                UpdateProxyDescriptors();
            }

            return 0;
        }

        /// <summary>
        ///  Just checks if object is disposal. If yes then dispose     
        /// </summary>
        /// <param name="obj"></param>
        private  void Dispose(Object obj)
        {
            // Null or non-disposable objects are ignored, so the late-bound results in
            // IsAppServerUpgraded can be passed in whatever their type.
            if (obj != null)
            {
                if (obj is IDisposable)
                {
                    ((IDisposable)obj).Dispose();
                }
            }
        }

        /// <summary>
        /// Returns null for a null summary or a package without a definition; otherwise it copies
        /// the identifiers from the summary. ModelID and FirmwareIDs are filled only when the root
        /// element of InfoXml is named Info. A missing ModelId child, or a firmware element without
        /// an ID attribute, makes the access throw.
        /// </summary>
        private InstrumentDriverInfo GetDriverInfo(InstallationSummary summary)
        {
            if (summary == null)
                return null;

            PackageDefinition packageDefinition = Repository.GetPackageDefinition(summary.PackageId);

            if (packageDefinition == null)
                return null;

            InstrumentDriverInfo driverInfo = new InstrumentDriverInfo
            {
                DeviceID = summary.DeviceId,
                PackageID = summary.PackageId,
                PackageRootID = summary.PackageRootId,
                PackageVersion = summary.PackageVersion,
                DisplayName = summary.PackageName
            };

            XElement infoElement = XDocument.Parse(packageDefinition.InfoXml).Element("Info");

            if (infoElement != null)
            {
                driverInfo.ModelID = infoElement.Element("ModelId").Value;
                driverInfo.FirmwareIDs = new List<string>();

                // Firmware IDs are upper-cased, so "ab12" is stored as "AB12".
                foreach (XElement fw in infoElement.Elements("firmware"))
                    driverInfo.FirmwareIDs.Add(fw.Attribute("ID").Value.ToUpper());
            }

            return driverInfo;
        }

        /// <summary>
        /// Runs msiexec once per driver, in list order, using the MSI file name and product code
        /// set by UpdateMsiFileNamesBasedOnUninstallCode. It then reads the installed version by
        /// that product code and sends an upgrade notification that compares it with
        /// driverInfo.Version.
        /// </summary>
        private void InstallDrivers(string newDriversPath, List<InstrumentDriverInfo> driversToInstall)
        {
            Logger.Debug(
                    string.Format("{0} drivers will be installed", driversToInstall.Count));

            foreach (InstrumentDriverInfo driverInfo in driversToInstall)
            {
                string driverFilePath = Path.Combine(newDriversPath, driverInfo.FileName);

                var driverName = Path.GetFileNameWithoutExtension(driverFilePath);
                // Each driver gets its own log file under the common application data folder, in
                // Talrelor\Logs\Installation, named from the MSI file name without its extension.
                string logFilePath = LogNameGenerator.GenerateName(driverName,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor\\Logs\\Installation"));

                // The command line combines the MSI path, the shared Properties set and the
                // per-driver log path.
                string commandLine = MsiUtil.FormatMsiArgString(driverFilePath, Properties, true, logFilePath);
                MsiUtil.RunMsiExec(commandLine);

                string updatedVersion = MsiUtil.GetProductVersion(driverInfo.MsiProductCode);

                SendDriverUpgradeNotification(driverInfo.DisplayName, driverInfo.Version, updatedVersion);
            }
        }

        /// <summary>
        /// Does nothing for a null or empty list. Every currently deployed driver package is
        /// flagged as an upgrade, not only those in drivers, and the whole set is passed to
        /// PerformPendingActions. The driver list then goes to InsertDriverVersions.
        /// </summary>
        private void InstallPendingDrivers(List<InstrumentDriverInfo> drivers)
        {
            if (drivers == null || drivers.Count == 0)
                return;

            try
            {               
                var deployedPackages = Repository.GetDeployedPackages(PackageCategory.InstrumentDriver);

                if (deployedPackages != null && deployedPackages.Any())
                {
                    foreach (var package in deployedPackages)
                        package.IsUpgrade = true;

                    PackageController.PerformPendingActions(deployedPackages);
                    Logger.Debug("Performed pending actions - install");

                    //As all the drivers are installed run update driver versions
                    var upgrade = Repository.GetType().GetMethod("InsertDriverVersions",
                                          BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    object[] p = new object[] { drivers };
                    upgrade.Invoke(Repository, p);

                    Logger.Debug("Inserted driver versions into ACQ table");
                }
                else
                {
                    Logger.Debug("No deployed packages found to install");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
                // The rethrown message embeds the full text of the original exception, and no
                // inner exception is kept.
                throw new Exception("Failed to install drivers: " + ex);
            }
        }

        /// <summary>
        /// Serializes the driver list, parses it into an XDocument and saves it under the first
        /// free name. Any failure is only logged, so the caller continues without a backup.
        /// </summary>
        private void SaveBackupFile(List<InstrumentDriverInfo> drivers)
        {
            try
            {
                string serialString = XmlAccessor.SerializeXml(drivers);
                XDocument document = XDocument.Parse(serialString);
                string fileName = Path.Combine(DeploymentHelper.ProgramDataDirUNIFI, DriverUpgradeAdmin.FileName);

                int count = 0;
                // Picks the first free name in order: the base name, then _0, _1 and so on; if the
                // base file and _0 exist, the backup goes to SelralinUpgradeDriverInfo_1.xml.
                while (File.Exists(fileName))
                {
                    fileName = Path.Combine(DeploymentHelper.ProgramDataDirUNIFI,
                        string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(DriverUpgradeAdmin.FileName), count, Path.GetExtension(DriverUpgradeAdmin.FileName)));
                    count++;
                }

                document.Save(fileName);

                Logger.Write(LogLevel.Debug, string.Format("Saved backup file with deployed drivers, File=[{0}].", fileName));
            }
            catch
            {
                Logger.Debug("Failed to save backup file with deployed drivers.");
            }
        }

        private void SaveInstallationInfo(bool encrypt)
        {
            // EncryptionEnabled is static, so the setting also affects any other
            // InstallationRegistrar instance that saves later.
            InstallationRegistrar.EncryptionEnabled = encrypt;
            Registrar.Save();
        }

        /// <summary>
        /// Builds the audit event "DepUpgradeDriver" with a flat string array of triples (field
        /// name, value, "false") for the name, old version and new version.
        /// </summary>
        private void SendDriverUpgradeNotification(string driverDisplayName, string oldVersion, string newVersion)
        {
            using (LogFun logFun = new LogFun(driverDisplayName, oldVersion + " --> " + newVersion))
            {
                object[] saveNotificationParams = new object[]
                {
                    "DepUpgradeDriver",
                    new string[]
                    {   
                        "name",       driverDisplayName,      "false",
                        "oldVersion", oldVersion,             "false",
                        "newVersion", newVersion,             "false",
                    }
                };

                SendNotification(saveNotificationParams);

                Logger.Debug("Audit driver upgrade event saved");
            }
        }

        /// <summary>
        /// The array elements become the reflected call's arguments one by one, so their count and
        /// types must match SaveNotification on the repository's runtime type.
        /// </summary>
        private void SendNotification(object[] parametersArray)
        {
            if (parametersArray == null)
                throw new ArgumentNullException("parametersArray");

            MethodInfo upgrade = Repository.GetType().GetMethod("SaveNotification", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            upgrade.Invoke(Repository, parametersArray);
        }

        /// <summary>
        /// Marks every deployed driver package Uninstall and IsUpgrade, including packages without
        /// definitions. The whole list goes to PerformPendingActions, but only when at least one
        /// driver record was built. The returned records are what UpgradeDrivers later reinstalls.
        /// </summary>
        private List<InstrumentDriverInfo> UninstallDrivers()
        {
            List<InstrumentDriverInfo> Drivers = new List<InstrumentDriverInfo>();
            List<InstallationSummary> deployedPackages = null;
            try
            {
                deployedPackages = Repository.GetDeployedPackages(PackageCategory.InstrumentDriver).ToList();

                foreach (InstallationSummary deployedPackage in deployedPackages)
                {
                    deployedPackage.Status = InstallStatus.UninstallPending;
                    deployedPackage.IsUpgrade = true;

                    InstrumentDriverInfo driverInfo = GetDriverInfo(deployedPackage);

                    if (driverInfo != null)
                    {
                        Drivers.Add(driverInfo);

                        Logger.Write(LogLevel.Debug, string.Format("Retrieved deployed driver=[{0}], schedule uninstall.", driverInfo.DisplayName));
                    }
                }

                Logger.Debug(string.Format("Retrieved deployed drivers, count=[{0}].", Drivers.Count));
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
                // A failure while reading deployed packages is wrapped before any backup is
                // written or any uninstall is performed.
                throw new Exception("Failed to retrieve drivers information: ", ex);
            }

            if (Drivers.Count > 0)
            {
                // The backup is written before the uninstall runs, so it reflects the packages as
                // they were deployed.
                SaveBackupFile(Drivers);

                try
                {
                    PackageController.PerformPendingActions(deployedPackages);
                    Logger.Debug("Performed pending actions - uninstall");
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex.Message);
                    throw new Exception("Failed to uninstall drivers: " + ex);
                }
            }
            else
                InstallationSummaryLog.WriteLog("No drivers are installed");

            return Drivers;
        }

        /// <summary>
        /// Uninstalls at MSI level by each driver's current product code, one product at a time.
        /// </summary>
        private void UninstallDrivers(List<InstrumentDriverInfo> drivers)
        {
            Logger.Debug(string.Format("{0} drivers to uninstall", drivers.Count));

            foreach (InstrumentDriverInfo driverInfo in drivers)
            {
                MsiUtil.UninstallProduct(driverInfo.MsiProductCode);
            }
        }

        /// <summary>
        /// Method is used to Update MsiFile names based on uninstall Code
        /// </summary>
        /// <param name="SourcePath"></param>
        /// <param name="Drivers"></param>
        private void UpdateMsiFileNamesBasedOnUninstallCode(string SourcePath, IEnumerable<InstrumentDriverInfo> Drivers)
        {
            // Builds a map from upgrade code to MSI path; if two files share an upgrade code, the
            // one that Directory.GetFiles returns later wins.
            string[] driverFileCollection = Directory.GetFiles(SourcePath, "*.msi");
            Dictionary<Guid, string> driverUpgradeCodes = new Dictionary<Guid, string>();

            foreach (var driverFile in driverFileCollection)
            {
                var upgradeCode = MsiUtil.GetUpgradeCode(driverFile);
                driverUpgradeCodes[upgradeCode] = driverFile;
            }

            foreach (var item in Drivers)
            {
                // A driver with no matching MSI stops the run with an exception. On the LND path
                // this happens after the old products were uninstalled and before any install
                // starts.
                if (!driverUpgradeCodes.ContainsKey(item.MsiUpgradeCode))
                    throw new Exception("Could not find corresponding MSI to upgrade: " + item.DisplayName);

                string msiFile = driverUpgradeCodes[item.MsiUpgradeCode];
                string FileName = new FileInfo(msiFile).Name;

                item.FileName = FileName;
                // The product code of the new MSI replaces the old one; InstallDrivers uses it to
                // read the installed version.
                item.MsiProductCode = Guid.Parse(MsiUtil.GetProductCode(msiFile));
            }
        }

        /// <summary>
        /// Returns null for a null or empty list. For each available driver package, every driver
        /// with the same root ID takes the new package ID and is scheduled for install on its own
        /// device. Drivers whose root matches no available package are left out of the result.
        /// </summary>
        private List<InstrumentDriverInfo> UpdateNewPackageIDs(List<InstrumentDriverInfo> drivers)
        {
            if (drivers == null || drivers.Count == 0)
                return null;

            List<InstrumentDriverInfo> updatedDrivers = new List<InstrumentDriverInfo>();
            try
            {
                List<PackageSummary> availablePackages = Repository.GetAvailablePackages(PackageCategory.InstrumentDriver).ToList();

                foreach (var pckg in availablePackages)
                {
                    // For example, a driver with root R1 and old PackageID 10 becomes PackageID 25
                    // when an available package has Id 25 and RootId R1. If two available packages
                    // share that root, the driver is added twice and keeps the later ID.
                    var driversMatches = from x in drivers where x.PackageRootID == pckg.RootId select x;
                    if (driversMatches != null && driversMatches.Any())
                    {
                        foreach (var driver in driversMatches)
                        {
                            driver.PackageID = pckg.Id;
                            updatedDrivers.Add(driver);
                            Dictionary<string,string> driverVersion = new Dictionary<string,string>();
                            const string notes = "";
                            Repository.ScheduleInstall(driver.DeviceID, driver.PackageID, driverVersion, notes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
                // The rethrown message embeds the full text of the original exception, and no
                // inner exception is kept.
                throw new Exception("Failed to update package id: " + ex);
            }

            Logger.Debug("Schedule install for new drivers");

            return updatedDrivers;
        }

        /// <summary>
        /// GetInstrumentBuilder returns the XML and fills proxyDescFile through the out argument.
        /// When it returns null, the method exits without updating or deleting anything.
        /// </summary>
        private void UpdateProxyDescriptors()
        {
            using (LogFun logFun = new LogFun())
            {
                string proxyDescFile = string.Empty;

                try
                {
                    XDocument proxyDescriptorsDoc = DeploymentHelper.GetInstrumentBuilder(out proxyDescFile);
                    if (proxyDescriptorsDoc == null)
                        return;

                    foreach (XElement instrumentElement in proxyDescriptorsDoc.Descendants("instrument"))
                    {
                        // Each instrument's name attribute must hold a GUID. A missing attribute
                        // or a bad value throws, the failure is logged as Fatal and rethrown, and
                        // the file is not deleted.
                        string instrumentId = (string)instrumentElement.Attribute("name").Value;

                        Logger.Write(LogLevel.Debug, string.Format("UpdateProxyDescriptors: Found instrument element with id={0}", instrumentId));

                        Guid guid = new Guid(instrumentId);
                        // Only the first proxyDescriptor under each instrument is used;
                        // instruments without one are skipped.
                        XElement proxyDescriptor = instrumentElement.Descendants("proxyDescriptor").FirstOrDefault();

                        if (proxyDescriptor == null)
                        {
                            Logger.Debug("UpdateProxyDescriptors: no proxyDescriptor found");
                            continue;
                        }

                        StringBuilder stringBuilder = new StringBuilder();
                        XmlWriterSettings settings = new XmlWriterSettings();
                        settings.OmitXmlDeclaration = true;
                        settings.Indent = true;
                        // Entitize writes newline characters inside the XML as character
                        // references, so the stored string keeps them through later parsing.
                        settings.NewLineHandling = NewLineHandling.Entitize;
                        using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, settings))
                            proxyDescriptor.Save(xmlWriter);

                        string xml = stringBuilder.ToString();
                        Logger.Debug(string.Format("UpdateProxyDescriptors: proxyDescriptors={0}", xml));

                        Repository.UpdateProxyDescriptor(guid, xml);

                        Logger.Write(LogLevel.Debug, String.Format("UpdateProxyDescriptors: updated proxy descriptor for instrument {0}", guid.ToString()));
                    }

                    Logger.Debug("UpdateProxyDescriptors: updated proxy descriptors. Deleting file");

                    try
                    {
                        // The file is deleted only after every instrument has been processed; a
                        // failed delete is logged and ignored.
                        FileUtils.DeleteFile(proxyDescFile, FileUtils.FileDeleteOptions.ThrowOnError);
                    }
                    catch(Exception e)
                    {
                        Logger.Write(LogLevel.Debug, String.Format("UpdateProxyDescriptors: Unable to delete file '{0}'. Ignoring the problem. Details: {1}", proxyDescFile, e));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(LogLevel.Fatal, Constants.LogArea, string.Format("Unable to read/parse the file '{0}'. Details: {1}", proxyDescFile, ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// The order matters here. The registrar is saved unencrypted before the uninstall and
        /// encrypted after it. UpgradePackages must replace the store before UpdateNewPackageIDs
        /// can find the new packages, and the drivers are installed only after they have been
        /// rescheduled.
        /// </summary>
        private void UpgradeDrivers(string path, bool force, string driverCategory)
        {
            SaveInstallationInfo(false);

            List<InstrumentDriverInfo> Drivers = UninstallDrivers();

            SaveInstallationInfo(true);

            UpgradePackages(path, force, driverCategory);

            // The driver list from UninstallDrivers() is never null, so this count check is what
            // selects the reinstall step.
            if (Drivers.Count > 0)
            {
                Drivers = UpdateNewPackageIDs(Drivers);

                InstallPendingDrivers(Drivers);
            }
        }

        /// <summary>
        /// Invokes the repository's RemovePackages through reflection with no arguments, then adds
        /// the packages from path through PackageAdministration. Any failure in either step is
        /// rethrown as a single wrapped exception.
        /// </summary>
        private void UpgradePackages(string path, bool force, string driverCategory)
        {
            try
            {
                var upgrade = Repository.GetType().GetMethod("RemovePackages", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                upgrade.Invoke(Repository, null);

                Logger.Debug("Removed old packages - Deployment & Acquisition");
                                              
                PackageAdministration pkgAdmin = new PackageAdministration();
                pkgAdmin.AddPackages(path, force, driverCategory);
                InstallationSummaryLog.WriteLog("Package Installer run");
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
                throw new Exception("Failed to remove/insert packages: " + ex);
            }
        }
    }
}
