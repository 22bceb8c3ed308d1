/*
 * Builds a record of what is deployed on one machine and writes it as XML.
 * GenerateInstallationInfo drives the whole run: it backs up any existing default file, sets up
 * logging and the service user, and reads the database version. It then loads the embedded lookup
 * table for that version, finds the machine's device id and type, and maps every deployed package
 * to its lookup entry by MSI product code. The repository and the lookup table are fields shared
 * by these steps and created on first use. Any failure surfaces as an exception, which
 * GenerateInstallationInfo turns into a false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Xml.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Core.Models;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.IDeviceMgmt.Server;
using Talrelor.Lib;
using Talrelor.Lib.Logging;
using Talrelor.Lib.Services;
using Talrelor.Models.All.Security;
using Logger = Talrelor.Lib.Logging.Logger;
using LogLevel = Talrelor.Lib.Logging.LogLevel;

namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// Disaster recovery class is responsible for replicating a complete system
    /// using the Talrelor.InstallationInfo.xml file to guide it in deploying the packages.
    /// </summary>
    internal class DisasterRecovery
    {
        /// <summary>
        /// Created on first access through Repository, and then reused for both the version query
        /// and the package query.
        /// </summary>
        private IDeploymentRepository _deploymentRepository;
        private List<InstalledItem> _installItemsLookupTable;

        private IDeploymentRepository Repository
        {
            get { return _deploymentRepository ?? (_deploymentRepository = Factory.CreateDeploymentRepository()); }
        }

        /// <summary>
        /// Falls back to a lookup loaded with empty version and culture only while the field is
        /// still null. GenerateInstallationInfo fills the field first through
        /// SetInstallItemsLookupTableType with the database version, so package matching uses that
        /// table.
        /// </summary>
        private List<InstalledItem> InstallItemsLookupTable
        {
            get { return _installItemsLookupTable ?? (_installItemsLookupTable = GetInstalledItemsLookupTable(String.Empty, String.Empty)); }
        }

        /// <summary>
        /// This function generates an installation information Xml file using data
        /// that is currently stored in the database.  This includes which packages
        /// are currently installed with additional information: package version,
        /// installation path, and unique identifier for each package (i.e. MsiId).
        /// </summary>
        /// <param name="machineName">The machine that the generated xml file will represent</param>
        /// <param name="verboseLogging">Enable additional logging to obtain more detailed results</param>
        /// <param name="targetFile">An optional argument that specifies where the file should be placed. The file will not be encrypted if this is specified</param>
        /// <returns>False if this function failed to write the Xml file</returns>
        public bool GenerateInstallationInfo(string machineName, bool verboseLogging, string targetFile = null)
        {
            // Every step below reports failure by throwing, and the catch logs the message and
            // turns it into false, so callers only see the boolean.
            try
            {
                bool encryptResults = false;
                InstallationRegistrar registrar = new InstallationRegistrar();
                var installedInfoFile = Path.Combine(registrar.InstallDir, @"IQ\Talrelor.InstallationInfo.xml");

                // The previous default file is copied to a timestamped name in the same IQ folder
                // before anything is written, even when a different target is given. File.Copy
                // does not overwrite, so an existing file with that backup name makes the run
                // fail.
                if (File.Exists(installedInfoFile))
                {
                    string backupName = FileUtils.GetTimestampedFileName("Talrelor.InstallationInfo", "xml");
                    File.Copy(installedInfoFile, Path.Combine(registrar.InstallDir, "IQ", backupName));
                }

                // Only the default location is encrypted, and an explicit target gets plain XML.
                if (targetFile == null)
                {
                    targetFile = installedInfoFile;
                    encryptResults = true;
                }

                InitializeLogging(verboseLogging);

                using (new LogFun(machineName, targetFile))
                {
                    InitializeSecurity();

                    string version = GetDbVersion();
                    // Loads the lookup for the database version and the empty culture; if no
                    // lookup entry matches them, the run is aborted.
                    SetInstallItemsLookupTableType(version, String.Empty);

                    Guid deviceId = GetDeviceIdByMachineName(machineName);
                    Guid appDeviceType = GetDeviceTypeByMachineName(machineName);

                    // The main item is the first lookup entry whose device type matches this
                    // machine's, compared in the string form SelralinGuid produces. It goes into the
                    // output ahead of the deployed packages.
                    var mainItem = InstallItemsLookupTable.FirstOrDefault(x => x.DeviceTypeId.Equals(SelralinGuid.ToString(appDeviceType)));
                    if (mainItem == null) throw new Exception("Could not find specified main install item: " + appDeviceType);

                    var packages = GetAllInstalledPackages();

                    var model = GenerateInstallationInfoModel(deviceId, version, mainItem, packages);
                    WriteInstallationInfoToFile(targetFile, model, encryptResults);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Write(LogLevel.Error, "Exception thrown: " + e.Message);
                return false;
            }
        }

        private static void InitializeLogging(bool verbose)
        {
            // For an executing assembly file named Tool.exe, the log file is Tool.exe.log under
            // Logger.DefaultPath.
            var path = Path.Combine(Logger.DefaultPath, Path.GetFileName(Assembly.GetExecutingAssembly().Location) + ".log");
            InstallLogging.InitializeLogging(new TalrelorLibLogger(), verbose, true, path, true);
        }

        private static XDocument ReadEmbeddedXml(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A resource name that matches nothing gives a null stream, which is logged and
                // returned as a null document instead of being thrown.
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string content = reader.ReadToEnd();
                        return XDocument.Parse(content);
                    }
                }

                Logger.Write(LogLevel.Error, "Stream was null.");
                return null;
            }
        }

        private static void WriteInstallationInfoToFile(string targetFile, InstallationInfoModel installationInfoModel, bool encryptResults)
        {
            using (new LogFun(targetFile, "InstallationInfoModel", encryptResults))
            {
                // The XML is built in memory first, so the complete text can be encrypted as one
                // string before it is written.
                StringWriter stringWriter = new Utf8StringWriter();
                installationInfoModel.ToXml().Save(stringWriter);

                // Opening with append set to false replaces any existing content of the target
                // file.
                using (StreamWriter fileWriter = new StreamWriter(targetFile, false))
                {
                    string xmlString = stringWriter.ToString();

                    if (encryptResults)
                    {
                        xmlString = Crypto.Encrypt(xmlString);
                    }

                    fileWriter.Write(xmlString);
                }

                Logger.Write(LogLevel.Info, "Successfully wrote file: " + targetFile);
            }
        }

        private InstallationInfoModel GenerateInstallationInfoModel(Guid deviceId, string dbVersion,
            InstalledItem mainItem, IEnumerable<InstalledItem> otherPackages)
        {
            using (new LogFun())
            {
                var installationInfoModel = new InstallationInfoModel
                {
                    DeviceId = SelralinGuid.ToString(deviceId),
                    Version = dbVersion,
                    VersionComment = dbVersion
                };

                // The main item is added before the deployed packages, so it is always the first
                // entry in InstalledItems.
                installationInfoModel.InstalledItems.Add(mainItem);
                foreach (var package in otherPackages) installationInfoModel.InstalledItems.Add(package);

                var summary = ParseProductVersion(dbVersion);
                installationInfoModel.InstalledVersionSummarys.Clear();
                installationInfoModel.InstalledVersionSummarys.Add(summary);

                // int.Parse throws on a non-numeric third part, which fails the whole run through
                // the caller's catch.
                int serviceRelease = int.Parse(summary.ServiceRelease);
                if (serviceRelease > 0)
                {
                    var sr = new ServiceReleaseInfo();
                    sr.ServcieReleaseVersion = dbVersion;
                    installationInfoModel.ServiceReleases.Add(sr);
                }

                return installationInfoModel;
            }
        }

        private IEnumerable<InstalledItem> GetAllInstalledPackages()
        {
            using (new LogFun())
            {
                // Guid.Empty selects the repository query for all deployed packages instead of one
                // device's.
                return GetInstalledPackages(Guid.Empty);
            }
        }

        private string GetDbVersion()
        {
            using (new LogFun())
            {
                string dbVersion = Repository.ReadDBVersion();
                Logger.Write(LogLevel.Info, "UNIFI version indicated by database is: " + dbVersion);
                return dbVersion;
            }
        }

        /// <summary>
        /// Searches app server devices before workstations and returns the first node whose
        /// computer name matches, ignoring case under the current culture. A name found in neither
        /// list throws.
        /// </summary>
        private Guid GetDeviceIdByMachineName(string machineName)
        {
            using (new LogFun(machineName))
            {
                var deviceMgmt = DeviceManagementFactory.CreateInstance();

                Guid[] deviceTypes = { CommonDefs.DeviceTypeID_AppServer, CommonDefs.DeviceTypeID_Workstation };

                foreach (Guid deviceType in deviceTypes)
                {
                    List<DataDirectoryNode> nodes = deviceMgmt.LoadVisibleDeviceNodes(deviceType);

                    foreach (DataDirectoryNode node in nodes)
                    {
                        var metadata = deviceMgmt.LoadDeviceMetaData(node.NodeID);

                        if (metadata.ComputerName.Equals(machineName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Logger.Write(LogLevel.Info,
                                string.Format("DeviceID for {0} is {1}", metadata.ComputerName, metadata.DeviceID));
                            return metadata.DeviceID;
                        }
                    }
                }

                throw new Exception("Could not find Device with specified machine name: " + machineName);
            }
        }

        /// <summary>
        /// Uses the same search order and matching as GetDeviceIdByMachineName, so both calls
        /// resolve to the same node; this one returns that node's device type.
        /// </summary>
        private Guid GetDeviceTypeByMachineName(string machineName)
        {
            using (new LogFun(machineName))
            {
                var deviceMgmt = DeviceManagementFactory.CreateInstance();

                Guid[] deviceTypes = { CommonDefs.DeviceTypeID_AppServer, CommonDefs.DeviceTypeID_Workstation };

                foreach (Guid deviceType in deviceTypes)
                {
                    List<DataDirectoryNode> nodes = deviceMgmt.LoadVisibleDeviceNodes(deviceType);

                    foreach (DataDirectoryNode node in nodes)
                    {
                        var metadata = deviceMgmt.LoadDeviceMetaData(node.NodeID);

                        if (metadata.ComputerName.Equals(machineName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Logger.Write(LogLevel.Info,
                                string.Format("DeviceType for {0} is {1}", metadata.ComputerName, metadata.DeviceTypeID));
                            return metadata.DeviceTypeID;
                        }
                    }
                }

                throw new Exception("Could not find Device with specified machine name: " + machineName);
            }
        }

        private List<InstalledItem> GetInstalledItemsLookupTable(string version, string culture)
        {
            using (new LogFun(version, culture))
            {
                var registrar = new InstallationRegistrar();
                var installedItemsDoc = ReadEmbeddedXml("Talrelor.Deployment.InstallUtil.installedItems.xml");
                if (installedItemsDoc.Root == null) throw new Exception("Invalid XML.  Could not find root element.");
                var installedItemsCollection = installedItemsDoc.Root.Elements("installedItems");

                // Picks the first installedItems element whose version equals the requested one up
                // to the minor part and whose culture matches exactly, so 5.1.0 and 5.1.7 select
                // the same entry. An element missing either attribute throws when it is examined.
                var installedItems = installedItemsCollection.FirstOrDefault(
                    x =>
                        VersionUtils.VersionEquals(x.Attribute("version").Value, version, VersionUtils.VersionCompareDepth.Minor) && 
                        x.Attribute("culture").Value.Equals(culture));

                if (installedItems == null) throw new Exception("Could not find the appropriateinstalledItems lookup.");

                var result = new List<InstalledItem>();

                foreach (var item in installedItems.Elements().Select(element => new InstalledItem(element)))
                {
                    Dictionary<string, string> table = new Dictionary<string, string>();

                    if (item.MsiId == null)
                    {
                        throw new Exception("Invalid data within InstalledItems Lookup XML.  Make sure you specify a namespace.");
                    }

                    // Paths under any other root pass through unchanged, because Replace matches
                    // case-sensitively. A repeated key would make Add throw.
                    foreach (var path in item.InstallPaths)
                    {
                        //These were the paths that were used when the installation order file was created.
                        //We now need to point them at the actual location of the UNIFI product.
                        var actualPath = path.Value.Replace(@"C:\Program Files\Talrelor\UNIFI", registrar.InstallDir);
                        table.Add(path.Key, actualPath);
                    }

                    item.InstallPaths = table;
                    result.Add(item);
                }

                return result;
            }

        }

        /// <summary>
        /// Swaps the root of path for installDrive: "C:\A\b.dll" with "D:\" loses its
        /// three-character root "C:\" and becomes "D:\A\b.dll".
        /// </summary>
        private string SetPathRoot(string path, string installDrive)
        {
            var pathWithoutDrive = path.Substring(Path.GetPathRoot(path).Length);
            var result = Path.Combine(installDrive, pathWithoutDrive);
            return result;
        }

        private IEnumerable<InstalledItem> GetInstalledPackages(Guid deviceId)
        {
            // Keyed by package name, so if the repository reports the same package more than once,
            // the later match replaces the earlier one and each name appears once in the result.
            var result = new Dictionary<string, InstalledItem>();

            IEnumerable<InstallationSummary> installed;

            if (deviceId == Guid.Empty)
            {
                installed = Repository.GetDeployedPackages(PackageCategory.All);
            }
            else
            {
                installed = Repository.GetDeployedPackages(deviceId, PackageFilterType.DeviceId, PackageCategory.All);
            }

            // This first pass only logs each deployed package with its product code and status, so
            // the log lists them all even when matching later fails.
            Logger.Write(LogLevel.Info, "Count of installed packages = " + installed.Count());
            foreach (InstallationSummary item in installed)
            {
                InstallationSummary summary = item;
                Logger.Write(LogLevel.Info,
                    string.Format("    {0} - {1} - {2}", summary.PackageName, summary.MsiProductCode, summary.Status));
            }

            foreach
                (InstallationSummary item in installed)
            {
                InstallationSummary installationSummary = item;

                if (InstallItemsLookupTable == null) throw new Exception("InstallItemsLookupTable is null");

                // The product code is converted to the same string form the lookup MsiIds use. A
                // deployed package with no lookup entry aborts the whole generation.
                string idToFind = SelralinGuid.ToString(installationSummary.MsiProductCode);

                InstalledItem match = InstallItemsLookupTable.FirstOrDefault(x => x.MsiId.Equals(idToFind));

                if (match == null)
                {
                    var msg = string.Format("Could not find lookup match for {0}.  Msiproduct code: {1}", installationSummary.PackageName, installationSummary.MsiProductCode);
                    throw new Exception(msg);
                }

                result[installationSummary.PackageName] = match;
            }

            return result.Values;
        }

        private void InitializeSecurity()
        {
            using (new LogFun())
            {
                // Keeps an existing current user and creates a ServiceUser only when none is set;
                // GenerateInstallationInfo calls this before any database or device query.
                if (ServiceUtilities.CurrentUser == null) ServiceUtilities.CurrentUser = new ServiceUser();
                Logger.Write(LogLevel.Info, "Connection established as " + ServiceUtilities.CurrentUser.FullName);
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long", Justification = "Parsing version")]
        private InstalledVersionSummary ParseProductVersion(string version)
        {
            // Each part defaults to "0", so a version with fewer than four dot-separated parts
            // leaves the missing trailing parts at "0".
            var summary = new InstalledVersionSummary { ServiceRelease = "0", BuildNumber = "0", FeatureRelease = "0", ProductVersion = "0" };

            // Parts fill product, feature, service release and build in that order. Anything
            // beyond the fourth part is ignored, so "5.1.2.30.9" keeps build "30".
            string[] pieces = version.Split('.');

            if (pieces.Length > 0)
            {
                summary.ProductVersion = pieces[0];
                if (pieces.Length > 1) summary.FeatureRelease = pieces[1];
                if (pieces.Length > 2) summary.ServiceRelease = pieces[2];
                if (pieces.Length > 3) summary.BuildNumber = pieces[3];
            }

            return summary;
        }

        private void SetInstallItemsLookupTableType(string version, string culture)
        {
            // Replaces any lazily loaded table outright, so later reads of InstallItemsLookupTable
            // use this version and culture.
            _installItemsLookupTable = GetInstalledItemsLookupTable(version, culture);
        }
    }
}
