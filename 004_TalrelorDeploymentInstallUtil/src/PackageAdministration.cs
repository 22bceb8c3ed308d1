/*
 * Administers installer packages in the deployment repository. An import walks a folder for
 * package definition files and loads each one into a PackageDefinition, optionally filtering it by
 * category. It verifies the CRC against the file the definition names, reads ProductCode and
 * ProductVersion from MSI files, and passes the result through an AddPackageDelegate to
 * InsertPackageInDatabase, which checks version compatibility before writing. Recalc inserts
 * nothing and instead rewrites the HashValue and HashMethod elements of definition XML with
 * freshly computed CRC32 values. The repository and the category filter fields are kept per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Xml.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.IQ;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.Interfaces.Models;


namespace Talrelor.Deployment.InstallUtil
{
    public class PackageAdministration
    {
        /// <summary>
        /// Signature of the insert step that ProcessPackage invokes once a package has passed its
        /// checks.
        /// </summary>
        private delegate void AddPackageDelegate(InstallPackageItem pgkItem, PackageDefinition packageDef, bool installAsPending, bool force);
        private IDeploymentRepository _repository;
        /// <summary>
        /// Together with _packageType this forms the category filter read by ProcessPackage. While
        /// it is true, every category is imported and _packageType is ignored.
        /// </summary>
        private bool _importAllTypes = true;
        private PackageCategory _packageType = PackageCategory.InstrumentDriver;
        private const string PRODUCT_CODE = "ProductCode";
        private const string PRODUCT_VERSION = "ProductVersion";

        /// <summary>
        /// Algorithm used by Recalc and RecalcFolder for new hashes. Its name, produced with the
        /// "F" format, is what gets written to HashMethod, for example "CRC32".
        /// </summary>
        const IQ.Crc.CrcAlgorithm _defaultCrcAlgorithm = IQ.Crc.CrcAlgorithm.CRC32;


        /// <summary>
        /// Imports a single definition file. Unlike AddPackages it leaves the category filter as it
        /// is, so a filter set earlier on this instance still applies.
        /// </summary>
        public void AddPackage(string pkgDefFilename, bool force)
        {
            using (new LogFun(pkgDefFilename))
            {
                InitRepository();
                ProcessPackage(pkgDefFilename, force, InsertPackageInDatabase);
            }
        }

        /// <summary>
        /// Adds the mutiple packages to database based on the driver category
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="force">if set to <c>true</c> [force].</param>
        /// <param name="driverCategory">The driver category. null for all.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">xmlFile argument is null or empty</exception>
        public int AddPackages(string path, bool force, string driverCategory)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("xmlFile argument is null or empty");

            // Trailing NUL characters are stripped from the path and the category before use, so a
            // padded value still names the real directory and can match a category.
            path = path.TrimEnd('\0');

            if (!string.IsNullOrEmpty(driverCategory))
                driverCategory = driverCategory.TrimEnd('\0');

            using (new LogFun(path, force, driverCategory))
            {
                InitRepository();
                //Set the driver category to be imported.
                SetPackageCategoryFilter(driverCategory);
                // Always returns 0, because ProcessPackagesFolder logs per-file failures instead
                // of reporting them through the result.
                return ProcessPackagesFolder(path, force, InsertPackageInDatabase);
            }
        }


        /// <summary>
        /// Accepts either a directory, handed to RecalcFolder, or a single XML file whose root
        /// holds several Package elements. Each Filename is resolved relative to that XML file's
        /// directory, and a missing file is logged and keeps its old hash. The whole document is
        /// then written back in place as indented UTF-8. A save failure is only logged, and the
        /// result is 0 either way.
        /// </summary>
        public int Recalc(string xmlFile, string driverCategory)
        {
            SetPackageCategoryFilter(driverCategory);

            if (System.IO.Directory.Exists(xmlFile))
                return RecalcFolder(xmlFile,driverCategory);

            var dir = Path.GetDirectoryName(xmlFile);

            Logger.Info("Reading " + xmlFile);
            var doc = XDocument.Load(xmlFile);
            var packages = doc.Root.Elements("Package");

            foreach (var p in packages)
            {
                var fname = p.Element("Filename").Value;
                fname = Path.Combine(dir, fname);

                if (!File.Exists(fname))
                {
                    Logger.Error("File not found: " + fname);
                    continue;
                }

                var h = Crc.Generate(fname, _defaultCrcAlgorithm);

                p.Element("HashValue").Value = Convert.ToBase64String(h.Value);
                // HashMethod is overwritten as well, so a definition that used CRC16 becomes CRC32
                // after recalculation.
                p.Element("HashMethod").Value = _defaultCrcAlgorithm.ToString("F");
            }


            try
            {
                Logger.Info("Updating {0}", xmlFile);
                var writer = new System.Xml.XmlTextWriter(xmlFile, System.Text.Encoding.UTF8);
                writer.Formatting = System.Xml.Formatting.Indented;
                doc.Save(writer);
                writer.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }


            return 0;
        }

        /// <summary>
        /// Treats each definition file in the folder as one package whose root element carries
        /// Filename, HashValue and HashMethod, and rewrites that file in place. The try surrounds
        /// the whole loop, so the first exception, such as a malformed XML file, ends processing of
        /// the remaining files. That exception is logged and 0 is still returned.
        /// </summary>
        public int RecalcFolder(string path, string driverCategory)
        {

            try
            {
                var fnames = Directory.GetFiles(path, "*" + Constants.PackageDefExtension);


                foreach (var fname in fnames)
                {
                    var doc = XDocument.Load(fname);
                    var package = doc.Root;


                    var crcFile = package.Element("Filename").Value;
                    crcFile = Path.Combine(Path.GetDirectoryName(fname), crcFile);

                    // A missing installer only skips its own definition, and that definition file
                    // is not rewritten.
                    if (!File.Exists(crcFile))
                    {
                        Logger.Warn("Skipping Package({0}).  Associated MSI file not found", Path.GetFileName(crcFile));
                        continue;
                    }

                    var h = Crc.Generate(crcFile, _defaultCrcAlgorithm);

                    package.Element("HashValue").Value = Convert.ToBase64String(h.Value);
                    package.Element("HashMethod").Value = _defaultCrcAlgorithm.ToString("F");


                    Logger.Info("Updating {0}", fname);
                    var writer = new System.Xml.XmlTextWriter(fname, System.Text.Encoding.UTF8);
                    writer.Formatting = System.Xml.Formatting.Indented;
                    doc.Save(writer);
                    writer.Close();

                }


            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }


            return 0;

        }


        public void SetPackageFlag(Guid packageId, PackageFlags flags)
        {
            InitRepository();
            _repository.SetPackageFlags(packageId, flags);
        }
 

        /// <summary>
        /// Returns only Driver-category packages, whatever category filter is set on this instance.
        /// </summary>
        internal IEnumerable<PackageSummary> ListPackages()
        {
            InitRepository();
            return _repository.GetAllPackages(PackageCategory.InstrumentDriver);
        }

        /// <summary>
        /// Removes each Driver-category package from the database one at a time and logs it; when
        /// none are found it only logs that fact. The result is always 0, and a repository
        /// exception stops the loop and propagates to the caller.
        /// </summary>
        internal int RemoveAllPackages()
        {
            InitRepository();

            var packages = _repository.GetAllPackages(PackageCategory.InstrumentDriver);
            if (!packages.Any())
                Logger.Info("No packages found in database.");

            foreach (var pkg in packages)
            {
                _repository.RemovePackageFromDatabase(pkg.Id);
                Logger.Info("Package removed: {0} v{1}", pkg.Name, pkg.Version);
            }

            return 0;
        }
    



        #region Private Methods

        /// <summary>
        /// Creates the repository on first use only; later calls on the same instance reuse it.
        /// </summary>
        private void InitRepository()
        {
            if (_repository == null)
                _repository = ReflectionUtils.GetRepository();
        }

        /// <summary>
        /// Inserts a package to database
        /// </summary>
        /// <param name="pkgItem">The PGK item.</param>
        /// <param name="packageDef">The package def.</param>
        /// <param name="installAsPending">if set to <c>true</c> [install as pending].</param>
        private void InsertPackageInDatabase(InstallPackageItem pkgItem, PackageDefinition packageDef, bool installAsPending, bool force)
        {
            using (new LogFun())
            {
                var reg = new InstallationRegistrar();

                // Before the insert, a minimum product version gate compares the definition's
                // value with the installed version reported by InstallationRegistrar, both parsed
                // by VersionUtils. When the gate trips, the package is skipped with a warning
                // unless force is set; with force it is inserted after the warning.
                if (!string.IsNullOrEmpty(packageDef.MinimumProductVersion))
                {
                    var packageVersion = VersionUtils.GetVersionFromString(packageDef.MinimumProductVersion);
                    var productVersion = VersionUtils.GetVersionFromString(reg.Version);

                    if (packageVersion > productVersion)
                    {
                        if (!force)
                        {
                            Logger.Warn("Package '{0}' requires UNIFI version {1} but version {2} is installed. Skipping...", packageDef.DisplayName, packageVersion, productVersion);
                            return;
                        }

                        Logger.Warn("Package '{0}' requires UNIFI version {1} but version {2} is installed. Allowed to continue (/force)...", packageDef.DisplayName, packageVersion, productVersion);
                    }
                }

                // The foundation version gate works the same way. A foundation version the
                // registrar does not support skips the package unless force is set, and with force
                // only a warning is logged.
                if (!string.IsNullOrEmpty(packageDef.FoundationVersion))
                {
                    var foundationVersion = VersionUtils.GetVersionFromString(packageDef.FoundationVersion);

                    // check if InstFoundation is a supported version
                    if (!reg.IsFoundationVersionSupported(foundationVersion))
                    {
                        if (!force)
                        {
                            Logger.Warn("Package '{0}' requires Instrument Foundation {1}, which is not supported by this version of UNIFI. Skipping...", packageDef.DisplayName, foundationVersion);
                            return;
                        }

                        Logger.Warn("Package '{0}' requires Instrument Foundation {1}, which is not supported by this version of UNIFI. Allowed to continue (/force)...", packageDef.DisplayName, foundationVersion);
                    }
                }


                Logger.Info("Inserting package '{0}' to database", packageDef.DisplayName);

                // Reached only after both gates pass or are overridden by force. The item carries
                // the definition and the file stream that ProcessPackage prepared.
                _repository.AddPackageToDatabase(pkgItem);

                // When installAsPending is set, the package is also marked Pending for this
                // device's id from InstallationRegistrar, together with its MSI properties,
                // product code and info XML.
                if (installAsPending)
                {
                    Logger.Info("Marking package '{0}' as Install Pending", packageDef.DisplayName);
                    _repository.SetDeploymentStatus(reg.DeviceId, packageDef.PackageId, InstallStatus.InstallPending,
                                                    packageDef.MsiProperties, packageDef.MsiProductCode, packageDef.InfoXml);
                }
            }

        }

        /// <summary>
        /// Process a package definition xml file and insert the package into the database.
        /// </summary>
        /// <param name="xmlFile">The XML file.</param>
        /// <param name="insertPackage">The add package method.</param>
        private void ProcessPackage(string xmlFile, bool forceInsert, AddPackageDelegate InsertPackage)
        {
            // A missing file, a null delegate or a definition that fails to parse throws out of
            // this method. Every failure after the category filter is caught below and logged as a
            // skip, so the catch in ProcessPackagesFolder only sees the earlier ones.
            if (!File.Exists(xmlFile))
                throw new FileNotFoundException(xmlFile);

            if (InsertPackage == null)
                throw new ArgumentException("InsertPackage");

            var xml = File.ReadAllText(xmlFile);
            var packageDef = PackageDefinition.FromXml(xml);

            // The item starts with Stream.Null, so a definition without a file name is still
            // inserted with an empty stream.
            var pkgItem = new InstallPackageItem
                {
                    ItemInfo = packageDef,
                    ItemStream = System.IO.Stream.Null
                };

            // if this is a filter package, only insert the package if it is the correct type
            if (!_importAllTypes &&   _packageType != packageDef.PackageType)
                return;

            try
            {
                if ( !String.IsNullOrEmpty(packageDef.FileName))
                {
                    // open the file and attach it's stream to the package
                    var dir = Path.GetDirectoryName(xmlFile);
                    var fname = Path.Combine(dir, packageDef.FileName);

                    pkgItem.ItemStream = File.OpenRead(fname);
                    packageDef.StreamSize = (int)pkgItem.ItemStream.Length;
                    IQ.Crc h;
                    // The definition's hash method selects CRC16 or CRC32. Any other method
                    // throws, and the catch below turns that into a skipped package.
                    switch (packageDef.StreamHashMethod)
                    {
                        case HashMethod.CRC16:
                            {
                                h = IQ.Crc.Generate(fname, IQ.Crc.CrcAlgorithm.CRC16);
                            }
                            break;
                        case HashMethod.CRC32:
                            {
                                h = IQ.Crc.Generate(fname, IQ.Crc.CrcAlgorithm.CRC32);
                            }
                            break;
                        default:
                            {
                                throw new Exception(string.Format("Invalid hash method for package: {0}",
                                                                  packageDef.DisplayName));
                            }
                    }
                    // The computed CRC must match the stored bytes exactly. Without force a
                    // mismatch throws and the package is skipped; with force it only warns. Either
                    // way the stored value is then replaced by the computed one, so the database
                    // receives the hash of the actual file.
                    if (!packageDef.StreamHashValue.SequenceEqual(h.Value))
                    {
                        if (forceInsert)
                        {
                            Logger.Warn("CRC Mismatch for package {0}.", packageDef.DisplayName);
                        }
                        else
                            throw new Exception(string.Format("CRC Mismatch for package {0}.",packageDef.DisplayName));
                    }

                    packageDef.StreamHashValue = h.Value;

                    // Only file names ending in "msi", in any letter case, are opened as Windows
                    // Installer packages to read ProductCode and ProductVersion.
                    if (fname.EndsWith("msi", true, CultureInfo.InvariantCulture))
                    {
                        var names = new List<string> {PRODUCT_CODE, PRODUCT_VERSION};
                        var props = MsiUtil.GetMsiProperties(fname, names);

                        // A ProductCode that is not a valid GUID makes Guid.Parse throw, which
                        // skips the package.
                        packageDef.MsiProductCode = Guid.Parse(props[PRODUCT_CODE]);

                        // A non-empty MSI ProductVersion overrides the definition's Version, and
                        // any difference is logged at debug level; an empty one keeps the
                        // definition's value. For example, a definition saying 2.0 for an MSI
                        // reporting 2.0.1 is stored as 2.0.1.
                        if (!String.IsNullOrEmpty(props[PRODUCT_VERSION]))
                        {
                            if (packageDef.Version != props[PRODUCT_VERSION])
                            {
                                Logger.Debug("Version mismatch for package {0} : {1} != {2}",
                                             packageDef.DisplayName, packageDef.Version, props[PRODUCT_VERSION]);
                                Logger.Debug("  PackageDef {0} : MSI {1}", packageDef.Version, props[PRODUCT_VERSION]);
                            }

                            packageDef.Version = props[PRODUCT_VERSION];
                        }
                        else
                            Logger.Debug("Unable to retrieve version from MSI, using PackageDef");
                    }
                    else // non MSI installer, such as instrument firmware
                        packageDef.MsiProductCode = packageDef.PackageId;

                    // This is only a warning: an MSI whose product code differs from the
                    // definition's PackageId is still inserted. Non-MSI files never trigger it,
                    // since their product code was just set to the package id.
                    if (packageDef.PackageId != packageDef.MsiProductCode)
                    {
                        Logger.Warn("Driver Id mismatch for package {0} ", packageDef.DisplayName);
                        Logger.Debug("  Driver Id {0} Product Code {1}", packageDef.PackageId, packageDef.MsiProductCode);
                    }

                }
                else
                {
                    // With no installer file, the file name becomes a single space and no hash or
                    // MSI checks run.
                    packageDef.FileName = " ";
                }

                InsertPackage(pkgItem, packageDef, false, forceInsert);
            }
            catch (Exception ex)
            {
                Logger.Warn("{0}...skipping", ex.Message);
            }
        }

        /// <summary>
        /// Process the packages folder and insert each installer package into the database.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="forceInsert">if set to <c>true</c> [force insert][Force the insertion of a package that has a different HashValue from what was expected].</param>
        private int ProcessPackagesFolder(string path, bool forceInsert, AddPackageDelegate insertPackage)
        {
            // Only files with the package definition extension are processed, each one
            // independently: a failing file is logged and the loop continues. The result is always
            // 0.
            var fnames = Directory.GetFiles(path, "*" + Constants.PackageDefExtension);

            foreach (var fname in fnames)
            {
                try
                {
                    ProcessPackage(fname, forceInsert, insertPackage);
                }
                catch (Exception ex)
                {
                    var filename = Path.GetFileName(fname);
                    Logger.Warn("Failed to insert package: {0}, Error: {1}", filename, ex.Message);
                }
            }

            return 0;
        }


        /// <summary>
        /// Sets the package category filter.
        /// </summary>
        /// <param name="driverCategory">The Driver category to import.</param>
        private void SetPackageCategoryFilter(string driverCategory)
        {
            // A null category leaves the current filter untouched. The match is exact and
            // case-sensitive: "InstrumentFirmware" imports only Firmware packages. An unrecognised
            // value such as "instrumentfirmware" switches the filter off and imports every type.
            if (driverCategory == null) 
                return;

            _importAllTypes = false;

            switch (driverCategory)
            {
                case "InstrumentDriver":
                    _packageType = PackageCategory.InstrumentDriver;
                    break;

                case "InstrumentFirmware":
                    _packageType = PackageCategory.InstrumentFirmware;
                    break;

                case "SdmsDataAdapter":
                    _packageType = PackageCategory.SdmsDataAdapter;
                    break;

                case "SystemDriver":
                    _packageType = PackageCategory.SystemDriver;
                    break;

                default:
                    _importAllTypes = true;
                    break;
            }

        }
  

        #endregion
    }
}
