/*
 * Keeps one in-memory model of what is installed, loaded lazily from an XML file under the install
 * folder, and rewrites the whole file after every change. Related settings such as the install
 * folder, the install-type list and database values are read and written directly in the registry.
 * Registration calls either match a fixed table of core install names or fall back to
 * instrument-package defaults, then recompute a four-part version summary and rewrite the
 * install-type registry list. Static helpers scan Windows Installer products for instrument
 * drivers and run InstallUtil against the assemblies that an exports XML marks for performance
 * counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Core.Models;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Interfaces.Models;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.MsiSupport;
using Talrelor.Deployment.Resources;
using Talrelor.Lib;

namespace Talrelor.Deployment.Core
{
    /// <summary>
    /// Reads and writes the installation registration data file and the related registry values.
    /// </summary>
    public class InstallationRegistrar : IInstallDataReader
    {
        #region Constants

        /// <summary>
        /// Joined under IQPath by InstallationInfoFileWithPath, so the data file always sits in the
        /// IQ subfolder of InstallDir.
        /// </summary>
        internal const string InstallDataFileName = "Talrelor.InstallationInfo.xml";
        /// <summary>
        /// INSTALLDIR value under "SOFTWARE\Talrelor\UNIFI"
        /// </summary>
        private const string InstallDirValueName = "INSTALLDIR";

        /// <summary>
        /// INSTALLTYPE value under "SOFTWARE\Talrelor\UNIFI"
        /// </summary>
        private const string InstallTypeValueName = "INSTALLTYPE";

        /// <summary>
        /// Subfolder of InstallDir that holds the data file; SaveInstallData creates it when it
        /// does not exist yet.
        /// </summary>
        private const string IqFoldername = "IQ";

        /// <summary>
        /// Key for the database values: HomeInstalledBy, DbInstallDttm, PSEUDO_TRANS, UUP,
        /// HomePath, dbname and Sid.
        /// </summary>
        private const string RegDbKey = @"SOFTWARE\Talrelor\UNIFI\Db";
        /// <summary>
        /// Key holding INSTALLDIR, read and cached by InstallDir, and INSTALLTYPE, which
        /// WriteInstallType rewrites after each registration change.
        /// </summary>
        private const string RegRootKey = @"SOFTWARE\Talrelor\UNIFI";

        #endregion

        #region Fields

        /// <summary>
        /// Fixed table of core install names. RegisterInstall matches it case-insensitively, and
        /// any other name is registered with weight 0 and an empty device type id. Weight only
        /// matters to DeviceTypeId, which reports the device type of the heaviest registered item.
        /// WORKSTATION and LND share one device type id.
        /// </summary>
        private readonly RegistrationItem[] _registrationItems= new[]
                                                     {
                                                         new RegistrationItem
                                                             {
                                                                 DeviceTypeId = "BB388F71D028490E9E97AD23625F99C0",
                                                                 InstallName = "WORKSTATION",
                                                                 Weight = 2000
                                                             },
                                                         new RegistrationItem
                                                             {
                                                                 DeviceTypeId = "96DCE6A5DB2F459B8DA683FDB098A89C",
                                                                 InstallName = "AS",
                                                                 Weight = 800
                                                             },
                                                         new RegistrationItem
                                                             {
                                                                 DeviceTypeId = "BB388F71D028490E9E97AD23625F99C0",
                                                                 InstallName = "LND",
                                                                 Weight = 1000
                                                             },
                                                         new RegistrationItem
                                                             {
                                                                 DeviceTypeId = "0E4BE66139344AE0A3A29441BB73B70F",
                                                                 InstallName = "ECLI",
                                                                 Weight = 300
                                                             }
                                                     };

        /// <summary>
        /// Cache for the INSTALLDIR registry value. While it is null or empty, every read of
        /// InstallDir queries the registry again, so a value written later is still picked up.
        /// </summary>
        internal string _installDir;
        /// <summary>
        /// Lazily loaded model behind Data. Every mutator edits this object and then writes all of
        /// it through SaveInstallData. It is never reloaded from disk once it has been set.
        /// </summary>
        private InstallationInfoModel _installData;
        /// <summary>
        /// While this is false, RegisterInstallation stamps the resource release note into the
        /// model and the ReleaseNote getter returns that resource text.
        /// </summary>
        bool Release = false;

        // Foundation version supported by the product
        private readonly List<Version> _supportedFoundationVersions = new List<Version>() { new Version("1.0") };
        #endregion

        #region Public Properties

        /// <summary>
        /// Returns BaseTypes in Deployment for which Installation.StartPage.htm should be modified
        /// </summary>
        /// <returns>WKG for Workgroup, WRK for Workstation, ISS for LND server, or the registered install name</returns>
        public string BaseType
        {
            // Every read reloads InstalledItems through Data and maps the first Base item's name
            // to a legacy code. For example, a registered "LND" yields "ISS", "AS" yields "WKG",
            // "WORKSTATION" yields "WRK", and "ECLI" passes through unchanged.
            get
            {
                //old harvest assumed a workstation if no registrations found.
                if (InstalledItems == null || InstalledItems.Count == 0)
                {
                    Logger.Debug("No items currently registered in InstallationInfo.xml.  Defaulting to WORKSTATION installType.");
                    return "WRK";
                }

                // Both values are taken in list order, so when several Base items exist the
                // earliest one wins and the count only produces a log line.
                var firstItem = InstalledItems.FirstOrDefault(item => item.InstallType == InstallType.Base);
                var count = InstalledItems.Count(item => item.InstallType == InstallType.Base);
                if (count == 0)
                {
                    Logger.Debug("No base installType items currently registered in InstallationInfo.xml.  Defaulting to WORKSTATION installType.");
                    return "WRK";
                }
                if (count > 1)
                {
                    Logger.Debug("More than one basetype currently installed.  There should only ever be one.");
                }

                // Trim removes surrounding whitespace so the name comparisons below see the bare
                // install name.
                string returnValue = firstItem.InstallName.Trim();
                //fixes upgrade regression.  Harvest thinks it's been given array of registered installnames
                //from install types that are registered now.  Technically that states "LND" is registered
                //when we actually registered it as "ISS"
                //AS is our new internal name for "WKG"
                //LND is our new internal name for "ISS"
                if (returnValue.Equals("LND", StringComparison.InvariantCultureIgnoreCase))
                    returnValue = "ISS";

                if (returnValue.Equals("AS", StringComparison.InvariantCultureIgnoreCase))
                    returnValue = "WKG";

                // Unlike the two checks above, this comparison is case-sensitive, so a name such
                // as "workstation" is returned unchanged.
                if (returnValue.Equals("WORKSTATION"))
                    returnValue = "WRK";

                return returnValue;
            }
        }
        /// <summary>
        /// All of these folder paths are built from InstallDir on each read. A null InstallDir
        /// makes Path.Combine throw, and an empty one yields a relative path.
        /// </summary>
        public string ClientBinDir { get { return Path.Combine(InstallDir, @"client\bin"); } }

        public string ClientPrintCaptureDir { get { return Path.Combine(InstallDir, @"client\PrintCapture"); } }

        public string ClientServiceBinDir { get { return Path.Combine(InstallDir, @"clientService\bin"); } }
        /// <summary>
        /// Reads the 64-bit key first. On a 64-bit machine, an empty result is retried under
        /// Wow6432Node. The setter writes only to the non-redirected key.
        /// </summary>
        public string DbHomeInstalledBy
        {
            get
            {
                var hb = RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "HomeInstalledBy", string.Empty) as string;

                if (string.IsNullOrEmpty(hb) && SelralinEnvironment.Is64BitMachine)
                {
                    // Try again with the wow6432 redirection in case.
                    const string wow6432RegDbKey = @"SOFTWARE\Wow6432Node\Talrelor\UNIFI\db";
                    hb = RegistryUtil.ReadValue(RegistryHive.LocalMachine, wow6432RegDbKey, "HomeInstalledBy", string.Empty) as string;
                }

                return hb;
            }
            set { RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "HomeInstalledBy", value); }
        }
        #region Db

        /// <summary>
        /// The getter has a side effect: when no timestamp is stored, it writes the current time,
        /// so the first read fixes the install time for all later reads. The value round-trips
        /// through SelralinDateTime.ToString and FromString.
        /// </summary>
        public SelralinDateTime DbInstallDttm
        {
            get
            {
                var strDbInstallDttm = RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "DbInstallDttm", string.Empty) as string;
                SelralinDateTime dbInstallDttm;
                if (string.IsNullOrEmpty(strDbInstallDttm))
                {
                    // Initialize to now
                    dbInstallDttm = SelralinDateTime.Now;
                    DbInstallDttm = dbInstallDttm;
                }
                else
                {
                    dbInstallDttm = SelralinDateTime.FromString(strDbInstallDttm);
                }
                return dbInstallDttm;
            }
            set
            {
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "DbInstallDttm", value.ToString());
            }
        }

        /// <summary>
        /// Tested by substring against BaseType. BaseType already turns "AS" into "WKG", so the WKG
        /// check is the one that matches an AS registration.
        /// </summary>
        public bool IsAppServer
        {
            get
            {
                if (string.IsNullOrEmpty(BaseType)) return false;
                if (BaseType.Contains("AS"))
                    return true;
                if (BaseType.Contains("WKG"))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// "ECLI" is not remapped by BaseType, so a client registration reaches this check with its
        /// own name.
        /// </summary>
        public bool IsClient
        {
            get
            {
                if (string.IsNullOrEmpty(BaseType)) return false;
                if (BaseType.Contains("ECLI")) return true;
                return false;
            }
        }

        /// <summary>
        /// Also true when nothing is registered, because BaseType then defaults to "WRK".
        /// </summary>
        public bool IsWorkstation
        {
            get
            {
                if (string.IsNullOrEmpty(BaseType)) return false;
                if (BaseType.Contains("WRK")) return true;
                return false;
            }
        }

        public string OracleClientDir { get { return Path.Combine(InstallDir, @"OracleClient"); } }

        /// <summary>
        /// Stored as the string "TRUE" or "FALSE". A missing value or any text other than "true"
        /// (in any case) reads as false.
        /// </summary>
        public bool PseudoEnabled
        {
            get
            {
                var pseudoEnabled = RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "PSEUDO_TRANS", string.Empty) as string;
                if (string.IsNullOrEmpty(pseudoEnabled)) return false;
                return pseudoEnabled.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
            set { RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "PSEUDO_TRANS", value ? "TRUE" : "FALSE"); }
        }

        public string ServerBinDir { get { return Path.Combine(InstallDir, @"server\bin"); } }

        /// <summary>
        /// Unified User Password
        /// </summary>
        public string Uup
        {
            get
            {
                string uup = RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "UUP", string.Empty) as string;
                if (string.IsNullOrEmpty(uup)) return string.Empty;
                return Crypto.Decrypt(uup);
            }

            set
            {
                var val = Crypto.Encrypt(value);
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "UUP", val);
            }
        }

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Static, so one setting covers every instance. It is only consulted when writing the
        /// file.
        /// </summary>
        internal static bool EncryptionEnabled { get; set; }

        internal RegistrationItem[] RegistrationItems { get { return _registrationItems; } }

        #endregion

        #region Private Properties

        /// <summary>
        /// First access loads the file. If InstallDir is empty, or the file is missing or
        /// unreadable as XML, an empty model is cached instead, and the next save writes that model
        /// out as the file.
        /// </summary>
        private InstallationInfoModel Data
        {
            get
            {
                if (_installData == null)
                    _installData = LoadInstallData();
                return _installData;
            }
        }

        #endregion

        /// <summary>
        /// Encryption starts on for every process, and internal code may switch it off before
        /// saving.
        /// </summary>
        static InstallationRegistrar()
        {
            // By default, encryption of xml configuration files is enabled.
            EncryptionEnabled = true;
        }

        #region Public methods

        /// <summary>
        /// Returns true if any instrument driver is discovered as being installed on the system.
        /// </summary>
        /// <returns></returns>
        public static bool AnyDriversInstalled()
        {
            // Collects instrument-package product codes from the registered data that are not
            // already in the known-products table. It then walks every Windows Installer product
            // and stops at the first one found in either the table or that list.
            var list = new List<string>();
            try
            {
                IInstallDataReader reader = Factory.CreateInstallDataReader();
                var drivers =
                    reader.InstalledItems.Where(x => x.InstallType == InstallType.InstrumentDriver).ToList();

                // The codes are formatted as uppercase braced GUIDs, the same form MsiEnumProducts
                // returns, so List.Contains can compare them directly.
                list.AddRange(
                    drivers.Select(item => new Guid(item.MsiId).ToString("B").ToUpper())
                        .Where(pCode => !CommonDefs.Instruments_Products.ContainsKey(pCode)));
            }
            catch (Exception ex)
            {
                // Swallowing the failure lets the installer scan still run against the
                // known-products table alone.
                Logger.Debug(ex.ToString());//just snarf up the exception because we know it happens whenever installationInfo.xml is not present.
            }

            // A braced product code is 38 characters, plus one for the terminating null that
            // MsiEnumProducts writes.
            var productCode = new StringBuilder(39);
            var cchProductBuf = 512;
            var sProductName = new StringBuilder(cchProductBuf);
            int index = 0;

            try
            {
                // MsiEnumProducts returns 0 while an index is valid and a nonzero code once the
                // products run out. The post-increment starts the scan at index 0.
                while (0 == MsiInstaller.MsiEnumProducts(index++, productCode))
                {
                    String result = productCode.ToString();

                    MsiInstaller.MsiGetProductInfo(result, "ProductName", sProductName, ref cchProductBuf);
                    var productName = sProductName.ToString();
                    // The product name is only logged; whether a product counts as a driver is
                    // decided by the product code alone.
                    if (productName.IndexOf("Talrelor", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        Logger.Debug(string.Format("ProductName {0} ProductCode '{1}'", productName, result));

                    if (CommonDefs.Instruments_Products.ContainsKey(result) ||
                        list.Contains(result))
                        return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Info("ERROR: Failed to read list of installed instrument drivers: " + ex.Message);
                Logger.Info(ex.ToString());
            }

            // Reached when the scan ends without a match or when it throws.
            return false;
        }

        /// <summary>
        /// Returns true if an instrument driver/package is installed on the system.
        /// </summary>
        /// <returns>True if an instrument driver/package is installed on the system</returns>
        public static bool AnyDriversInstalledOnCurrentSystem()
        {
            // Any() stops the check at the first element; the full driver list is still built
            // first.
            return GetInstalledDriversOnCurrentSystem().Any();
        }

        /// <summary>
        /// Gets list of instrument drivers (aka instrument packages) installed on this system
        /// </summary>
        /// <returns>List of instrument drivers installed on this system</returns>
        public static List<InstrumentDriverInfo> GetInstalledDriversOnCurrentSystem()
        {
            // Like AnyDriversInstalled, this merges registered instrument packages with the
            // known-products table. It then builds one InstrumentDriverInfo for each matching
            // installed product, holding its name, version and upgrade code.
            using (new LogFun())
            {
                var listInstalledDrivers = new List<InstrumentDriverInfo>();
                var list = new List<Guid>();
                IInstallDataReader reader = Factory.CreateInstallDataReader();
                try
                {
                    var instruments =
                        reader.InstalledItems.Where(x => x.InstallType == InstallType.InstrumentDriver).ToList();
                    // Stored as Guid values so the membership test below does not depend on the
                    // case or brace format of the installer's string.
                    list.AddRange(instruments.Select(item => new Guid(item.MsiId)).Where(pCode => !CommonDefs.Instruments_Products.ContainsKey(pCode.ToString("B"))));
                }
                catch (Exception ex)
                {
                    Logger.Debug("Error: Failed to get list of installed drivers via InstallationInfo.xml: " + ex.Message);
                    Logger.Error(ex.ToString()); //just snarf up the exception because we know it happens whenever installationInfo.xml is not present.
                }

                var productCodes = new StringBuilder(39);
                var index = 0;
                try
                {
                    while (0 == MsiInstaller.MsiEnumProducts(index++, productCodes))
                    {
                        int bufferSize = 512;
                        var productCodeString = productCodes.ToString();
                        // If parsing or any later step throws, the catch below ends the whole
                        // scan, and the drivers gathered so far are returned.
                        var productCode = Guid.Parse(productCodeString);

                        // The table lookup uses the uppercase braced form; the registered list is
                        // matched by Guid value.
                        var isTalrelorInstrumentPackage =
                            CommonDefs.Instruments_Products.ContainsKey(
                                productCode.ToString("B").ToUpper()) ||
                            list.Contains(productCode);

                        if (!isTalrelorInstrumentPackage)
                            continue;

                        var sProductName = new StringBuilder(bufferSize);
                        MsiInstaller.MsiGetProductInfo(productCode.ToString("B"),
                            "ProductName", sProductName, ref bufferSize);

                        var productName = sProductName.ToString();
                        var sProductVersion = new StringBuilder(bufferSize);
                        MsiInstaller.MsiGetProductInfo(productCodes.ToString(), "VersionString", sProductVersion, ref bufferSize);
                        var productVersion = sProductVersion.ToString();
                        Logger.Debug("ProductName {0} ProductCode '{1}' ProductVersion '{2}'", productName, productCode, productVersion);
                        //msi data consumed sucessfully, create a custom object to be used instead of an msi type and add it to the collection
                        var instrumentDriverInfo = new InstrumentDriverInfo
                        {
                            DisplayName = productName,
                            MsiProductCode = productCode,
                            Version = productVersion
                        };
                        // The upgrade code is looked up per product through MsiUtil after the
                        // basic fields are filled.
                        instrumentDriverInfo.MsiUpgradeCode = MsiUtil.GetUpgradeCode(productCode);

                        listInstalledDrivers.Add(instrumentDriverInfo);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info("ERROR: Failed to read list of installed instrument drivers: " + ex.Message);
                    Logger.Info(ex.ToString());
                }
                // Partial results are returned when the scan fails part-way; an empty list means
                // no match or an early failure.
                return listInstalledDrivers;
            }
        }
        
        /// <summary>
        /// Goes through the private DeviceId setter, which logs the change and writes the file
        /// immediately.
        /// </summary>
        public void ConfigureDeviceId(Guid Id)
        {
            DeviceId = Id;
        }

        /// <summary>
        /// Retrieve the install data file
        /// </summary>
        /// <returns></returns>
        public InstallationInfoModel GetInstallData()
        {
            return LoadInstallData();
        }

        /// <summary>
        /// Returns registered service release versions in list order, skipping entries whose
        /// version is an empty string.
        /// </summary>
        public List<string> GetInstalledSR()
        {
            var releaselist = new List<string>();
            foreach (var relinfo in Data.ServiceReleases)
            {
                if (!relinfo.ServcieReleaseVersion.Equals(""))
                    releaselist.Add(relinfo.ServcieReleaseVersion);
            }
            return releaselist;
        }

        /// <summary>
        /// The loop does not stop at a match, so the last item with that exact, case-sensitive name
        /// wins. An empty string means no match.
        /// </summary>
        public string GetMsiID(string installName)
        {
            string msid = string.Empty;
            foreach (var insinfo in Data.InstalledItems)
            {
                if (insinfo.InstallName.Equals(installName))
                    msid = insinfo.MsiId;
            }
            return msid;
        }

        /// <summary>
        /// Replaces any feature release with the same id and then clears every service release.
        /// GetProductInfo then derives the version from the highest feature release until another
        /// service release is registered.
        /// </summary>
        public void RegisterFeatureRelease(string frversion, string id)
        {
            var fr = new FeatureReleaseInfo
                {
                    FeatureReleaseVersion = frversion,
                    FeatureReleaseID = id
                };
            FeatureReleaseInfo foundInstall =
                Data.FeatureReleases.FirstOrDefault(item => (item.FeatureReleaseID == id));
            if (foundInstall != null)
            {
                Data.FeatureReleases.Remove(foundInstall);
            }

            Data.FeatureReleases.Add(fr);
            Data.ServiceReleases.Clear();
            SaveInstallData(Data);
        }

        /// <summary>
        /// Replaces any hotfix with the same HotfixID and then saves. Service release registration
        /// clears this list.
        /// </summary>
        public void RegisterHotfix(Guid hotfixID, string displayID, string description, SelralinDateTime dttm)
        {
            var hf = new HotfixInfo
                {
                    HotfixID = hotfixID,
                    InstallDttm = dttm,
                    DisplayID = displayID,
                    Description = description
                };
            HotfixInfo foundInstall = Data.Hotfixes.FirstOrDefault(item => (item.HotfixID == hotfixID));
            if (foundInstall != null)
            {
                Data.Hotfixes.Remove(foundInstall);
            }

            Data.Hotfixes.Add(hf);
            SaveInstallData(Data);
        }

        /// <summary>
        /// Registers an installation, using the known core registration data when the install name matches one,
        /// otherwise registering it as an instrument package.
        /// </summary>
        public void RegisterInstall(string installName, string installType, string displayName, string msiId, string version,
            Dictionary<string, string> installPaths = null)
        {
            installName = installName.TrimEnd(new[] { '\0' });
            installType = installType.TrimEnd(new[] { '\0' });
            displayName = displayName.TrimEnd(new[] { '\0' });
            msiId = msiId.TrimEnd(new[] { '\0' });
            version = version.TrimEnd(new[] { '\0' });
            using (new LogFun(installName, installType, displayName, msiId, version, installPaths))
            {
                try
                {
                    // Matching is case-insensitive, but the stored name is the table's spelling.
                    // For example, "lnd" is registered as "LND" with weight 1000.
                    var regItem = _registrationItems.FirstOrDefault(x => x.InstallName.Equals(installName, StringComparison.InvariantCultureIgnoreCase));
                    if (regItem == null)
                    {
                        // Not one of the core installations.  Must be an instrument package
                        regItem = new RegistrationItem()
                        {
                            Weight = 0,
                            InstallName = installName,
                            DeviceTypeId = SelralinGuid.ToString(Guid.Empty)
                        };
                    }
                    // A malformed msiId makes new Guid throw a FormatException before anything is
                    // stored; it is logged and rethrown to the caller.
                    RegisterInstallation(regItem.InstallName, installType, version, displayName, regItem.DeviceTypeId, regItem.Weight, SelralinGuid.ToString(new Guid(msiId)), installPaths);

                    UpdateVersionSummary();
                }
                catch (Exception ex)
                {
                    Logger.ReportException("ERROR: Failed to register installation: " + ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Enum.Parse is case-insensitive and throws ArgumentException for an unknown type name
        /// before the model is touched. An existing entry with the same name is replaced, not
        /// duplicated.
        /// </summary>
        public void RegisterInstallation(string installName, string installtype, string version,
                                         string displayName, string deviceTypeId, int installWeight, string msiId, Dictionary<string, string> installPaths = null)
        {
            var installType = (InstallType)Enum.Parse(typeof(InstallType), installtype, true);
            var item = new InstalledItem
            {
                DeviceTypeId = deviceTypeId,
                DisplayName = displayName,
                InstallName = installName,
                InstallType = installType,
                InstallWeight = installWeight,
                MsiId = msiId,
                InstallPaths = installPaths
            };
            // This match is case-sensitive, whereas UnregisterInstallation matches names
            // case-insensitively.
            InstalledItem foundItem = Data.InstalledItems.FirstOrDefault(item2 => (item2.InstallName == installName));
            if (foundItem != null)
            {
                Data.InstalledItems.Remove(foundItem);
            }

            Data.InstalledItems.Add(item);
            if (item.InstallType == InstallType.Base)
            {
                Data.Version = version;
                if (Data.ServiceReleases != null)
                    Data.ServiceReleases.Clear();
                if (Data.FeatureReleases != null)
                    Data.FeatureReleases.Clear();
            }
            if (!Release)
                Data.ReleaseNote = Resources.Resources.RELEASE_NOTE;

            //both the new "VersionSummary" element in the xml file, and the "Version" element specific to the base Installtype.
            UpdateVersionSummary();

            SaveInstallData(Data);
            WriteInstallType();
        }

        /// <summary>
        /// Delegates to the shared routine with uninstall set to false, so InstallUtil runs in
        /// install mode for each listed assembly.
        /// </summary>
        public void RegisterPerformanceCounters(string consolidatedExports, string assemblyFolder)
        {
            using (new LogFun(consolidatedExports, assemblyFolder))
            {
                DoPerformanceCounterRegistration(consolidatedExports, assemblyFolder, false);
            }
        }

        /// <summary>
        /// Stored in the model and written to the file at once; the ServicePrefix getter reads it
        /// back.
        /// </summary>
        public void RegisterServicePrefix(string servicePrefix)
        {
            Data.ServicePrefix = servicePrefix;
            SaveInstallData(Data);
        }

        /// <summary>
        /// Replaces any service release with the same id and clears all hotfixes. It does not touch
        /// feature releases or recompute the summary.
        /// </summary>
        public void RegisterServiceRelease(string srversion, string id)
        {
            var sr = new ServiceReleaseInfo
                {
                    ServcieReleaseVersion = srversion,
                    ServcieReleaseID = id
                };
            ServiceReleaseInfo foundInstall =
                Data.ServiceReleases.FirstOrDefault(itemm => (itemm.ServcieReleaseID == id));
            if (foundInstall != null)
            {
                Data.ServiceReleases.Remove(foundInstall);
            }

            Data.ServiceReleases.Add(sr);
            Data.Hotfixes.Clear();
            SaveInstallData(Data);
        }

        /// <summary>
        /// Update a single install path of registered item 
        /// </summary>
        /// <param name="installName">name of item.  See <see cref="IqInstallType"/></param>
        /// <param name="installPathKey">key in InstallPaths dictionary</param>
        /// <param name="installPath">new install path</param>
        public void SetInstallPath(string installName, string installPathKey, string installPath)
        {
            using (new LogFun(installName, installPathKey, installPath))
            {
                int index = Data.InstalledItems.FindIndex(item => item.InstallName == installName);

                if (index == -1)
                    throw new Exception(string.Format("No entry for {0} found in InstallationInfo.xml", installName));
                string oldPath;
                Data.InstalledItems[index].InstallPaths.TryGetValue(installPathKey, out oldPath);
                Data.InstalledItems[index].InstallPaths[installPathKey] = installPath;
                Logger.Debug(string.Format("updated entry {0} to {1}, was {2}", installPathKey, installPath, oldPath));
                Save();
            }
        }

        /// <summary>
        /// Update a single install path of registered item 
        /// </summary>
        /// <param name="productCode">MSI Product code of item to update</param>
        /// <param name="installPathKey">key in InstallPaths dictionary</param>
        /// <param name="installPath">new install path</param>
        public void SetInstallPath(Guid productCode, string installPathKey, string installPath)
        {
            using (new LogFun(productCode, installPathKey, installPath))
            {
                var processed = false;
                foreach (var item in Data.InstalledItems)
                {
                    Guid itemMsiGuid;
                    if (Guid.TryParse(item.MsiId, out itemMsiGuid))
                    {
                        if (itemMsiGuid == productCode)
                        {
                            if (processed) throw new Exception("Multiple entries for productCode found in InstallationInfo.xml");

                            string oldPath;
                            item.InstallPaths.TryGetValue(installPathKey, out oldPath);
                            item.InstallPaths[installPathKey] = installPath;
                            Logger.Debug("updated entry {0} to {1}, was {2}", installPathKey, installPath, oldPath);
                            processed = true;
                            Save();
                        }
                    }
                }
                if (!processed) throw new Exception("Could not find specified productCode in InstallationInfo.xml");
            }
        }

        public void SetVersion(string version, string versionComment)
        {
            version = version.TrimEnd(new[] { '\0' });
            versionComment = versionComment.TrimEnd(new[] { '\0' });

            using (new LogFun(version, versionComment))
            {
                try
                {
                    Logger.Debug("Old Version Value: ver={0} comment={1}", Version, VersionComment);
                    Version = version;
                    VersionComment = versionComment;
                    Logger.Info("Version Updated: ver={0} comment={1}", Version, VersionComment);
                    InstallationSummaryLog.WriteLog("Version Updated: ver={0} comment={1}", Version, VersionComment);
                    UpdateVersionSummary();
                }
                catch (Exception ex)
                {
                    Logger.ReportException("ERROR: Failed to set install version: " + ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Names match case-insensitively. When no items remain, the data file is deleted even if
        /// nothing was removed, and IO or access errors from the delete are ignored. The cached
        /// model stays in memory.
        /// </summary>
        public void UnregisterInstallation(string installName)
        {
            InstalledItem foundItem = Data.InstalledItems.FirstOrDefault(item => (item.InstallName.Equals(installName, StringComparison.InvariantCultureIgnoreCase)));
            if (foundItem != null)
            {
                Data.InstalledItems.Remove(foundItem);
                SaveInstallData(Data);
                WriteInstallType();
            }

            if (Data.InstalledItems.Count == 0)
            {
                try
                {
                    File.Delete(InstallationInfoFileWithPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Same routine as registration, with uninstall set to true, so InstallUtil removes the
        /// counters.
        /// </summary>
        public void UnregisterPerformanceCounters(string consolidatedExports, string assemblyFolder)
        {
            using (new LogFun(consolidatedExports, assemblyFolder))
            {
                DoPerformanceCounterRegistration(consolidatedExports, assemblyFolder, true);
            }
        }

        /// <summary>
        /// Update new VersionSummary element in InstallationInfo.xml based on existing Version information.
        /// </summary>
        public void UpdateVersionSummary()
        {
            string FVersion;
            string SVersion;
            string BNumber;

            string pVer;
            GetProductInfo(out pVer, out FVersion, out SVersion, out BNumber);

            // Create and Insert/Update a VersionSummary item.  i.e. ProductVersion will be unique throughout this xml.
            var versionSummary = new InstalledVersionSummary
                {
                    ProductVersion = pVer,
                    FeatureRelease = FVersion,
                    ServiceRelease = SVersion,
                    BuildNumber = BNumber
                };
            Data.Version = pVer + "." + FVersion + "." + SVersion + "." + BNumber;

            InstalledVersionSummary foundInstall =
                Data.InstalledVersionSummarys.FirstOrDefault(item => (item.ProductVersion == pVer));

            if (foundInstall != null)
            {
                Data.InstalledVersionSummarys.Remove(foundInstall);
            }

            Data.InstalledVersionSummarys.Add(versionSummary);

            SaveInstallData(Data);

        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Both paths must exist first, otherwise a FileNotFoundException is thrown. Listed files
        /// that are not present in assemblyFolder are skipped without a message. Any failure is
        /// logged and rethrown.
        /// </summary>
        internal static void DoPerformanceCounterRegistration(string consolidatedExports, string assemblyFolder,
                                                              bool uninstall)
        {
            try
            {
                if (!File.Exists(consolidatedExports))
                    throw new FileNotFoundException("Could not find specified xml file: " + consolidatedExports);
                if (!Directory.Exists(assemblyFolder))
                    throw new FileNotFoundException("Could not find specified path: " + assemblyFolder);

                List<string> nameofPerfcountDLL = GetPerfCounterFiles(consolidatedExports);

                if (nameofPerfcountDLL.Count == 0)
                {
                    Logger.Warn("No assemblies specified require performance counter registration.");
                }

                foreach (string name in nameofPerfcountDLL)
                {
                    var fileFullPath = Path.Combine(assemblyFolder, name);
                    if (File.Exists(fileFullPath))
                    {
                        DotNetUtils.RunMicrosoftInstallUtil(fileFullPath, false, uninstall);
                        //certain scare words are keyed off of to pass/fail, so omit the word Error. (LoggerDefs.EXCEPTION_WARNING)
                        Logger.Info((uninstall ? "Unregistered" : "Registered") + " performance counter: " + name);
                        InstallationSummaryLog.WriteLog((uninstall ? "Unregistered" : "Registered") + " performance counter: " + name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: Failed to perform performance counter registration: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Only the file is removed. The cached model is left as it is, so the next save writes it
        /// back.
        /// </summary>
        internal void PurgeInstallData()
        {
            FileUtils.DeleteFile(InstallationInfoFileWithPath, FileUtils.FileDeleteOptions.ThrowOnError);
        }

        /// <summary>
        /// Writes the cached model as it stands. Internal callers use it after editing the live
        /// lists exposed by the properties.
        /// </summary>
        internal void Save()
        {
            SaveInstallData(Data);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Expects ProjectGroups/ProjectGroup/Exports/Project elements and collects the File values
        /// of projects whose PerfCounter attribute is "true" in any case. Element() on the document
        /// returns the root only when it is named ProjectGroups; otherwise the root is used anyway,
        /// so either way the walk starts at the root.
        /// </summary>
        private static List<string> GetPerfCounterFiles(string consolidatedExports)
        {
            var exports = new List<string>();

            XDocument xd = XDocument.Parse(File.ReadAllText(consolidatedExports));
            XElement pgs = xd.Element(XName.Get("ProjectGroups")) ?? xd.Root;

            if (pgs != null)
            {
                IEnumerable<XElement> pgGroup = pgs.Elements(XName.Get("ProjectGroup"));

                foreach (XElement pg in pgGroup)
                {
                    XElement projectItem = pg.Element(XName.Get("Exports"));
                    if (projectItem != null)
                    {
                        IEnumerable<XElement> projects = projectItem.Elements(XName.Get("Project"));
                        foreach (XElement project in projects)
                        {
                            XAttribute perfCounter = project.Attribute(XName.Get("PerfCounter"));
                            if (perfCounter != null && perfCounter.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                            {
                                IEnumerable<XElement> files = project.Elements(XName.Get("File"));
                                foreach (XElement file in files)
                                {
                                    //Files which are not directly part of the IQ install don't have a leading '\'
                                    if (!file.Value.StartsWith("\\") &&
                                         (file.Value.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) ||
                                          file.Value.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        exports.Add(file.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return exports;
        }

        /// <summary>
        /// Feature releases are compared on the second dotted segment of their version.
        /// </summary>
        private string FindHighFeatureVer(List<FeatureReleaseInfo> fr)
        {
            int i = 0;
            var vers = new string[fr.Count];
            foreach (var Release in fr)
            {
                vers[i] = Release.FeatureReleaseVersion;
                i++;
            }

            return GetHighVersion(vers, 1);
        }

        /// <summary>
        /// Service releases are compared on the third dotted segment of their version.
        /// </summary>
        private string FindHighServiceVer(List<ServiceReleaseInfo> sr)
        {
            int i = 0;
            var vers = new string[sr.Count];
            foreach (var Release in sr)
            {
                vers[i] = Release.ServcieReleaseVersion;
                i++;
            }

            return GetHighVersion(vers, 2);
        }
        /// <summary>
        /// Helper function to get digits by position separated by a period.
        /// </summary>
        /// <param name="ver">String representing version</param>
        /// <param name="pos">Position of value desired</param>
        /// <returns>String number from specified position of version string</returns>
        private string GetDigit(string ver, int pos)
        {
            string[] digits = ver.Split('.');
            return digits[pos];
        }

        /// <summary>
        /// Determines which version number in an array of version numbers has the highest value at a certain postion
        /// </summary>
        /// <param name="versions">Array of version numbers</param>
        /// <param name="pos">Position of interest. i.e. postion 0 = Product version, 1 = Feature release, 2 = service release,  3 = build number.</param>
        /// <returns>String value representing highest value version</returns>
        private string GetHighVersion(string[] versions, int pos)
        {
            int highIndex = 0;
            var vers = new int[versions.Length];
            int i;
            for (i = 0; i < versions.Length; i++)
            {
                vers[i] = Convert.ToInt16(GetDigit(versions[i], pos));
            }

            // The highest value is found first, and the loop below then picks which entry carries
            // it.
            int highVal = vers.Max();

            //Need to loop the value and find them if there is any value duplicated.
            //if so, we need to find the latest position for new number as the new version.
            //example : FVersion is "1.0.0.2" or "1.0.0.5"
            for (i = 0; i < versions.Length; i++)
            {
                if (highVal == Convert.ToInt16(GetDigit(versions[i], pos)))
                    highIndex = i;
            }

            return versions[highIndex];
        }
        
        /// <summary>
        /// Gets the current version string from InstallationInfo xml data file and parses out the values to the 4 section digit format for filling the VersionSummary element
        /// </summary>
        /// <param name="pver">Product Version</param>
        /// <param name="fver">Feature Version</param>
        /// <param name="sver">Service Version</param>
        /// <param name="bnum">Build Number</param>
        private void GetProductInfo(out string pver, out string fver, out string sver, out string bnum)
        {
            string version = Data.Version;
            List<FeatureReleaseInfo> listFR = Data.FeatureReleases;
            List<ServiceReleaseInfo> listSR = Data.ServiceReleases;

            if (listFR.Count == 0 && listSR.Count == 0)
            {
                ParseProductVersion(version, out pver, out fver, out sver, out bnum);
            }
            else if (listFR.Count > 0 && listSR.Count == 0)
            {
                ParseProductVersion(FindHighFeatureVer(listFR), out pver, out fver, out sver, out bnum);
            }
            else if (listSR.Count > 0)
            {
                ParseProductVersion(FindHighServiceVer(listSR), out pver, out fver, out sver, out bnum);
            }
            else
            {
                pver = string.Empty;
                fver = string.Empty;
                sver = string.Empty;
                bnum = string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty model without touching the disk when InstallDir is empty or the file is
        /// missing. The caller (Data) caches whatever comes back.
        /// </summary>
        private InstallationInfoModel LoadInstallData()
        {
            if (string.IsNullOrEmpty(InstallDir))
            {
                Logger.Debug("Warning: InstallDir is empty, return an empty InstallDataModel");
                return new InstallationInfoModel();
            }
            string installationDataFileWithPath = InstallationInfoFileWithPath;
            if (!File.Exists(installationDataFileWithPath))
            {
                Logger.Debug("Warning: File '{0}' doesn't exist, return an empty InstallDataModel",
                                  installationDataFileWithPath);
                return new InstallationInfoModel();
            }

            // An IOException while opening or reading the file, such as a lock held by another
            // writer, is retried every second; any other failure, such as access denied, is
            // thrown. Content that fails to parse returns an empty model at once.
            while (true)
            {
                try
                {
                    using (var sr = new StreamReader(installationDataFileWithPath))
                    {
                        try
                        {
                            string contents = sr.ReadToEnd();
                            return new InstallationInfoModel(contents);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("Failed to deserialize InstallData xml file: " + installationDataFileWithPath);
                            Logger.Warn(ex.ToString());
                            return new InstallationInfoModel();
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Warn(ex.ToString());
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// People using this installation software to check for software updates were getting a confusing version format
        /// that was a pain to parse.  What they wanted was one known format which this code is using.
        /// All sections return a valid value now, and our known default value is zero instead of the original empty string.
        /// </summary>
        /// <param name="version"></param>
        /// <param name="pver"></param>
        /// <param name="fver"></param>
        /// <param name="sver"></param>
        /// <param name="bnum"></param>
        private void ParseProductVersion(string version, out string pver, out string fver, out string sver, out string bnum)
        {
            string[] fullIqVerArray = version.Split('.');
            bnum = sver = fver = pver = string.Empty;
            if (fullIqVerArray.Length > 0) { pver = fullIqVerArray[0]; }
            else { pver = "0"; }
            if (fullIqVerArray.Length > 1) { fver = fullIqVerArray[1]; }
            else { fver = "0"; }
            if (fullIqVerArray.Length > 2) { sver = fullIqVerArray[2]; }
            else { sver = "0"; }
            if (fullIqVerArray.Length > 3) { bnum = fullIqVerArray[3]; }
            else { bnum = "0"; }
        }

        /// <summary>
        /// The model is serialized to a UTF-8 XML string before the file is opened, so a
        /// serialization failure leaves the existing file intact. The file is opened exclusively
        /// with write-through and truncated, and an IOException triggers a retry every second with
        /// no limit.
        /// </summary>
        private void SaveInstallData(InstallationInfoModel data)
        {
            using (new LogFun(data))
            {
                if (string.IsNullOrEmpty(InstallDir))
                    throw new ArgumentException("INSTALLDIR registry value not specified under key: HKLM\\SOFTWARE\\Talrelor");

                string installationDataFileWithPath = InstallationInfoFileWithPath;
                if (!Directory.Exists(IQPath))
                {
                    Logger.Debug("Warning: Folder '{0}' doesn't exist, create folder", IQPath);
                    Directory.CreateDirectory(IQPath);
                }
                var sb = new Utf8StringWriter();
                data.ToXml().Save(sb);
                while (true)
                {
                    try
                    {
                        using (Stream s = new FileStream(installationDataFileWithPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                        {
                            using (var sr = new StreamWriter(s))
                            {
                                var toWrite = sb.ToString();
                                // Encryption covers the whole XML text, so the file on disk is not
                                // readable XML while EncryptionEnabled is set.
                                if (EncryptionEnabled)
                                    toWrite = Crypto.Encrypt(toWrite);
                                sr.Write(toWrite);
                                // Leaving the using blocks disposes the writer and stream, which
                                // flushes the text before the loop ends.
                                break;
                            }
                        }
                    }
                    catch (IOException ex) //can be thrown by both the FileStream ctor and SW ctor
                    {
                        Logger.Warn(ex.ToString());
                        Thread.Sleep(1000);
                    }
                }
                if (!File.Exists(installationDataFileWithPath))
                    Logger.Debug(string.Format("Warning: File '{0}' doesn't exist", installationDataFileWithPath));
            }
        }

        /// <summary>
        /// Builds the list from scratch each time: "DB" first when a database home path is set,
        /// then every registered install name in list order. For example, a local database with
        /// WORKSTATION and one package gives DB, WORKSTATION, and the package name.
        /// </summary>
        private void WriteInstallType()
        {
            var installTypes = new List<string>();

            if (DbIsLocal)
                installTypes.Add("DB");

            foreach (var item in Data.InstalledItems)
            {
                installTypes.Add(item.InstallName);
            }

            RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegRootKey, InstallTypeValueName, installTypes.ToArray());
        }
        #endregion

        /// <summary>
        /// A non-empty value is what makes DbIsLocal true, which in turn adds "DB" to the
        /// install-type list.
        /// </summary>
        public string DbHomePath
        {
            get { return RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "HomePath", string.Empty) as string; }
            internal set { RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "HomePath", value); }
        }

        public List<Version> GetSupportedInstrumentFoundationVersions()
        {
            return _supportedFoundationVersions;
        }

        /// <summary>
        /// Membership uses Version equality, so every component of foundationVersion must match an
        /// entry exactly.
        /// </summary>
        public bool IsFoundationVersionSupported(Version foundationVersion)
        {
            List<Version> supportedFoundationVersion = GetSupportedInstrumentFoundationVersions();
            return supportedFoundationVersion.Contains(foundationVersion);
        }

        public bool DbIsLocal
        {
            get { return !string.IsNullOrEmpty(DbHomePath); }
        }

        /// <summary>
        /// Database name from connection string, prefix
        /// </summary>
        public string DbName
        {
            get { return RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "dbname", string.Empty) as string; }
            internal set { RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "dbname", value); }
        }

        /// <summary>
        /// Oracle SID
        /// </summary>
        public string DbSid
        {
            get { return RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "Sid", string.Empty) as string; }
            internal set { RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "Sid", value); }
        }

        /// <summary>
        /// Database type: Oracle, SQLServer
        /// </summary>
        public string DbType
        {
            get { return RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "DBTYPE", string.Empty) as string; }
            internal set { RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegDbKey, "DBTYPE", value); }
        }

        /// <summary>
        /// The first read on a model without an id generates a new GUID and saves it, so the id
        /// stays stable from then on. A stored id that is not a valid GUID makes the Guid
        /// constructor throw.
        /// </summary>
        public Guid DeviceId
        {
            get
            {
                var id = Data.DeviceId;
                if (string.IsNullOrEmpty(id))
                {
                    id = SelralinGuid.ToString(Guid.NewGuid());
                    Data.DeviceId = id;
                    SaveInstallData(Data);
                }
                return new Guid(id);
            }
            private set
            {
                using (new LogFun(value))
                {
                    Logger.Info("SETTING DEVICEID!!!!  This should only happen during upgrade installs to match deviceID of previous system");
                    Data.DeviceId = SelralinGuid.ToString(value);
                    SaveInstallData(Data);
                }
            }
        }

        /// <summary>
        /// The device type id of the highest weighted installation
        /// </summary>
        public Guid DeviceTypeId
        {
            get
            {
                var installedItems = InstalledItems;
                if (installedItems == null || installedItems.Count == 0) return Guid.Empty;

                var foundItem = installedItems[0];
                foreach (var installedItem in installedItems)
                {
                    if (installedItem.InstallWeight > foundItem.InstallWeight)
                        foundItem = installedItem;
                }
                if (string.IsNullOrEmpty(foundItem.DeviceTypeId)) return Guid.Empty;

                return new Guid(foundItem.DeviceTypeId);
            }
        }

        public string ServicePrefix
        {
            get
            {
                string prefix = Data.ServicePrefix;
                return prefix;
            }
        }

        /// <summary>
        /// The setter writes the registry before updating the cache. Reads return the cached value
        /// once it is non-empty, and an empty result is logged as a warning on every read.
        /// </summary>
        public string InstallDir
        {
            get
            {
                if (string.IsNullOrEmpty(_installDir))
                {
                    _installDir = RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegRootKey, InstallDirValueName, string.Empty) as string;
                }

                if (string.IsNullOrEmpty(_installDir))
                    Logger.Warn("InstallationRegistrar Warning: InstallDir value is empty.");

                return _installDir;
            }
            set
            {
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, RegRootKey, InstallDirValueName, value);
                _installDir = value;
            }
        }

        /// <summary>
        /// Returns the live list inside the cached model, so changes made through it are written
        /// only by the next save.
        /// </summary>
        public List<InstalledItem> InstalledItems
        {
            get
            {
                List<InstalledItem> items = Data.InstalledItems;
                return items;
            }
        }

        /// <summary>
        /// Empty when InstallDir is empty, which InstallationInfoFileWithPath then turns into a
        /// bare file name.
        /// </summary>
        public string IQPath
        {
            get
            {
                if (string.IsNullOrEmpty(InstallDir))
                    return string.Empty;
                return Path.Combine(InstallDir, IqFoldername);
            }
        }

        /// <summary>
        /// With no InstallDir this is just the file name, which is relative to the current
        /// directory. Load and save check InstallDir before using it.
        /// </summary>
        public string InstallationInfoFileWithPath
        {
            get { return Path.Combine(IQPath, InstallDataFileName); }
        }

        /// <summary>
        /// Product serial number
        /// </summary>
        public string SerialNumber
        {
            get { return Data.SerialNumber; }
        }

        /// <summary>
        /// The setter saves immediately but does not refresh the version summary; SetVersion does
        /// both.
        /// </summary>
        public string Version
        {
            get { return Data.Version; }
            set
            {
                Data.Version = value;
                SaveInstallData(Data);
            }
        }

        public string VersionComment
        {
            get { return Data.VersionComment; }
            set
            {
                Data.VersionComment = value;
                SaveInstallData(Data);
            }
        }

        #region Hotfix release

        /// <summary>
        /// These release lists are the model's live lists, so changes made through them need a Save
        /// to reach the file.
        /// </summary>
        public List<HotfixInfo> Hotfixes
        {
            get { return Data.Hotfixes; }
        }

        public List<ServiceReleaseInfo> ServiceReleases
        {
            get { return Data.ServiceReleases; }
        }

        public List<FeatureReleaseInfo> FeatureReleases
        {
            get { return Data.FeatureReleases; }
        }

        /// <summary>
        /// The getter does not read the stored note: it returns the resource text unless Release is
        /// set. The setter stores the value in the model and saves.
        /// </summary>
        public string ReleaseNote
        {
            get
            {
                if (Release)
                    return string.Empty;
                else
                    return Resources.Resources.RELEASE_NOTE;
            }
            set
            {
                Data.ReleaseNote = value;
                SaveInstallData(Data);
            }
        }

        /// <summary>
        /// Live list that UpdateVersionSummary keeps at one entry per ProductVersion.
        /// </summary>
        public List<InstalledVersionSummary> InstalledVersionSummarys
        {
            get
            {
                List<InstalledVersionSummary> items = Data.InstalledVersionSummarys;
                return items;
            }
        }
        #endregion

        /// <summary>
        /// BaseType maps "LND" to "ISS", so a registered LND server is detected through the ISS
        /// check.
        /// </summary>
        public bool IsLNDServer
        {
            get
            {
                if (string.IsNullOrEmpty(BaseType)) return false;
                if (BaseType.Contains("LND"))
                    return true;
                if (BaseType.Contains("ISS"))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Returns the matching package's own InstallPaths dictionary, not a copy, or a new empty
        /// one when none matches. Guid.Parse runs on each instrument package's MsiId, so a
        /// malformed id throws.
        /// </summary>
        public Dictionary<string, string> GetInstalledDriverLocation(Guid driverId)
        {
            Dictionary<string, string> driverpaths = new Dictionary<string, string>();
            var item = InstalledItems.FirstOrDefault(x => x.InstallType == InstallType.InstrumentDriver && Guid.Parse(x.MsiId) == driverId);
            if (item != null)
                driverpaths = item.InstallPaths;
            return driverpaths;
        }

        /// <summary>
        /// Returns a list of installed packages
        /// </summary>
        /// <returns>List of installed packages</returns>
        public List<InstalledPackageInfo> GetInstalledDrivers()
        {
            var repository = ReflectionUtils.GetRepository();
            var installedDrivers = repository.GetInstalledDrivers();

            return installedDrivers.Select(item => new InstalledPackageInfo()
            {
                Name = item.DisplayName,
                Id = item.PackageID,
                RootId = item.PackageRootID,
                Version = item.PackageVersion
            }).ToList();
        }

        /// <summary>
        /// Row type for the core registration table: the install name to match, the device type id
        /// to record, and the weight DeviceTypeId compares.
        /// </summary>
        internal class RegistrationItem
        {
            public string DeviceTypeId { get; set; }

            public string InstallName { get; set; }

            public int Weight { get; set; }
        }
    }
}
