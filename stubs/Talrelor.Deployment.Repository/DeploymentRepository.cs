/*
 * Stand-in for the product server's DeploymentRepository (assembly Talrelor.Deployment.Repository),
 * which 005 ReflectionUtils loads by name; not in this repository. It keeps the deployment database
 * in the store folder (DeploymentStore, setting DEPLOYMENT_REPOSITORY_STORE) so that a later run sees
 * what an earlier one stored, and answers the members the InstallUtil jobs call: DB version, packages
 * with their streams and definitions, deployments per device with their status, drivers to upgrade,
 * driver versions, notifications and proxy descriptors. RemovePackages, InsertDriverVersions and
 * SaveNotification are called by reflection by name and are on no interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Interfaces.Models;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.Repository
{
    /// <summary>
    /// The deployment repository over the store folder.
    /// </summary>
    public class DeploymentRepository : IDeploymentRepository
    {
        private const string PackagesTable = "Packages.xml";
        private const string DeploymentsTable = "Deployments.xml";
        private const string DBVersionTable = "COR_DBVersion.txt";

        /// <summary>Connects as the administrator: fails when the database (store folder) is not there.</summary>
        public void AuthenticateAsAdmin()
        {
            DeploymentStore.Open();
        }

        #region DB version

        public string ReadDBVersion()
        {
            DeploymentStore.Open();
            var path = DeploymentStore.File(DBVersionTable);
            if (!File.Exists(path))
                throw new InvalidOperationException("COR_DBVersion holds no version");
            return File.ReadAllText(path).Trim();
        }

        public void SaveDBVersion(string versionString)
        {
            DeploymentStore.Open();
            File.WriteAllText(DeploymentStore.File(DBVersionTable), versionString);
        }

        #endregion

        #region Packages

        public void AddPackageToDatabase(InstallPackageItem packageDef)
        {
            var def = packageDef.ItemInfo;
            var packages = DeploymentStore.Load(PackagesTable, "packages");
            if (FindPackage(packages, def.PackageId) != null)
                throw new InvalidOperationException(string.Format("Package {0} ({1}) is already in the database", def.DisplayName, def.PackageId));

            Directory.CreateDirectory(DeploymentStore.File("Streams"));
            using (var source = packageDef.ItemStream ?? Stream.Null)
            using (var target = File.Create(StreamFile(def.PackageId)))
            {
                source.CopyTo(target);
                def.StreamSize = (int)target.Length;
            }

            packages.Root.Add(new XElement("package",
                new XAttribute("foundationVersion", def.FoundationVersion ?? string.Empty),
                new XAttribute("minProductVersion", def.MinimumProductVersion ?? string.Empty),
                DeploymentStore.ToXml(def)));
            DeploymentStore.Save(packages, PackagesTable);
        }

        public void RemovePackageFromDatabase(Guid packageId)
        {
            RemovePackagesWhere(def => def.PackageId == packageId);
        }

        /// <summary>
        /// Drops every instrument driver package, its stream, its deployments and its driver versions.
        /// </summary>
        public void RemovePackages()
        {
            RemovePackagesWhere(def => def.PackageType == PackageCategory.InstrumentDriver);
        }

        public PackageDefinition GetPackageDefinition(Guid packageId)
        {
            var package = FindPackage(DeploymentStore.Load(PackagesTable, "packages"), packageId);
            return package == null ? null : ReadDefinition(package);
        }

        public Stream GetPackageStream(Guid packageId)
        {
            DeploymentStore.Open();
            return File.OpenRead(StreamFile(packageId));
        }

        public IEnumerable<PackageSummary> GetAllPackages(PackageCategory packageType)
        {
            return ReadPackages().Where(def => InCategory(def, packageType)).Select(ToSummary).ToList();
        }

        /// <summary>The enabled packages of the category.</summary>
        public IEnumerable<PackageSummary> GetAvailablePackages(PackageCategory packageType)
        {
            return ReadPackages().Where(def => InCategory(def, packageType) && (def.Flags & PackageFlags.Disabled) == 0)
                .Select(ToSummary).ToList();
        }

        public void SetPackageFlags(Guid packageId, PackageFlags flags)
        {
            var packages = DeploymentStore.Load(PackagesTable, "packages");
            var package = FindPackage(packages, packageId);
            if (package == null)
                throw new ArgumentException("No package " + packageId);
            var def = ReadDefinition(package);
            def.Flags = flags;
            package.Elements().First().ReplaceWith(DeploymentStore.ToXml(def));
            DeploymentStore.Save(packages, PackagesTable);
        }

        #endregion

        #region Deployments

        public IEnumerable<InstallationSummary> GetDeployedPackages(PackageCategory packageType)
        {
            return ReadDeployments(packageType).ToList();
        }

        public IEnumerable<InstallationSummary> GetDeployedPackages(Guid filterId, PackageFilterType filterType, PackageCategory packageType)
        {
            return ReadDeployments(packageType)
                .Where(s => (filterType == PackageFilterType.DeviceId ? s.DeviceId : s.PackageId) == filterId).ToList();
        }

        public void ScheduleInstall(Guid deviceId, Guid packageId, Dictionary<string, string> msiProperties, string installationInfo)
        {
            var def = GetPackageDefinition(packageId);
            if (def == null)
                throw new ArgumentException("No package " + packageId);
            WriteDeployment(deviceId, packageId, InstallStatus.InstallPending, msiProperties, def.MsiProductCode, installationInfo, null);
        }

        public void ScheduleUninstall(Guid deviceId, Guid packageId)
        {
            var deployments = DeploymentStore.Load(DeploymentsTable, "deployments");
            var row = FindDeployment(deployments, deviceId, packageId);
            if (row == null)
                throw new ArgumentException(string.Format("Package {0} is not deployed on device {1}", packageId, deviceId));
            row.SetAttributeValue("status", InstallStatus.UninstallPending);
            DeploymentStore.Save(deployments, DeploymentsTable);
        }

        public void SetDeploymentStatus(Guid deviceId, Guid packageId, InstallStatus status, Dictionary<string, string> msiProperties, Guid msiProductCode, string installationInfo)
        {
            WriteDeployment(deviceId, packageId, status, msiProperties, msiProductCode, installationInfo, null);
        }

        public void SetDeploymentStatusWithPackageName(Guid deviceId, Guid packageId, InstallStatus status, Dictionary<string, string> msiProperties, Guid msiProductCode, string installationInfo, string packageName)
        {
            WriteDeployment(deviceId, packageId, status, msiProperties, msiProductCode, installationInfo, packageName);
        }

        public void DeleteDeploymentStatus(Guid deviceId, Guid packageId)
        {
            var deployments = DeploymentStore.Load(DeploymentsTable, "deployments");
            var row = FindDeployment(deployments, deviceId, packageId);
            if (row != null)
            {
                row.Remove();
                DeploymentStore.Save(deployments, DeploymentsTable);
            }
        }

        public bool IsPackageVersionInstalled(Guid packageID, Guid msiProductCode)
        {
            return ReadDeployments(PackageCategory.All).Any(s => s.PackageId == packageID && s.MsiProductCode == msiProductCode && s.Status == InstallStatus.Installed);
        }

        #endregion

        #region Drivers

        /// <summary>The instrument drivers installed on any device.</summary>
        public List<InstrumentDriverInfo> GetInstalledDrivers()
        {
            return ReadDeployments(PackageCategory.InstrumentDriver).Where(s => s.Status == InstallStatus.Installed)
                .Select(s => new InstrumentDriverInfo
                {
                    DisplayName = s.PackageName,
                    Version = s.PackageVersion,
                    PackageName = s.PackageName,
                    PackageVersion = s.PackageVersion,
                    PackageID = s.PackageId,
                    PackageRootID = s.PackageRootId,
                    DeviceID = s.DeviceId,
                    MsiProductCode = s.MsiProductCode
                }).ToList();
        }

        /// <summary>
        /// Per device, each installed driver for which an available package with the same root id has a
        /// newer version (the newest one is offered).
        /// </summary>
        public List<UpgradeDeviceDrivers> GetDriversToUpgrade()
        {
            var available = GetAvailablePackages(PackageCategory.InstrumentDriver).ToList();
            var result = new List<UpgradeDeviceDrivers>();
            foreach (var driver in GetInstalledDrivers())
            {
                var newer = available.Where(p => p.RootId == driver.PackageRootID && CompareVersions(p.Version, driver.PackageVersion) > 0)
                    .OrderByDescending(p => p.Version, Comparer<string>.Create(CompareVersions)).FirstOrDefault();
                if (newer == null)
                    continue;
                driver.UpgradeToPackage = newer.Id;
                driver.UpgradeToVersion = newer.Version;
                var device = result.FirstOrDefault(d => d.DeviceID == driver.DeviceID);
                if (device == null)
                    result.Add(device = new UpgradeDeviceDrivers { DeviceID = driver.DeviceID });
                device.Drivers.Add(driver);
            }
            return result;
        }

        public UpgradeDeviceDrivers GetDriversToUpgrade(Guid deviceId)
        {
            return GetDriversToUpgrade().FirstOrDefault(d => d.DeviceID == deviceId) ?? new UpgradeDeviceDrivers { DeviceID = deviceId };
        }

        /// <summary>
        /// Records the drivers' versions (the acquisition tables): one row a device and package root,
        /// replacing an earlier one.
        /// </summary>
        public void InsertDriverVersions(List<InstrumentDriverInfo> drivers)
        {
            var table = DeploymentStore.Load("DriverVersions.xml", "driverVersions");
            foreach (var driver in drivers)
            {
                table.Root.Elements("driver").Where(d => (Guid)d.Attribute("deviceId") == driver.DeviceID &&
                                                        (Guid)d.Attribute("packageRootId") == driver.PackageRootID).Remove();
                var def = GetPackageDefinition(driver.PackageID);
                table.Root.Add(new XElement("driver",
                    new XAttribute("deviceId", driver.DeviceID),
                    new XAttribute("packageRootId", driver.PackageRootID),
                    new XAttribute("packageId", driver.PackageID),
                    new XAttribute("name", driver.DisplayName ?? string.Empty),
                    new XAttribute("version", def != null ? def.Version : driver.PackageVersion ?? string.Empty),
                    new XAttribute("modelId", driver.ModelID ?? string.Empty),
                    (driver.FirmwareIDs ?? new List<string>()).Select(f => new XElement("firmware", new XAttribute("id", f)))));
            }
            DeploymentStore.Save(table, "DriverVersions.xml");
        }

        public void UpdateProxyDescriptor(Guid instrumentID, string proxyDescriptor)
        {
            var table = DeploymentStore.Load("ProxyDescriptors.xml", "proxyDescriptors");
            table.Root.Elements("instrument").Where(i => (Guid)i.Attribute("id") == instrumentID).Remove();
            table.Root.Add(new XElement("instrument", new XAttribute("id", instrumentID), proxyDescriptor));
            DeploymentStore.Save(table, "ProxyDescriptors.xml");
        }

        /// <summary>Records a scan of the installed drivers' user-defined fields.</summary>
        public void RunUDFScanner()
        {
            var drivers = GetInstalledDrivers();
            var table = DeploymentStore.Load("Scans.xml", "scans");
            table.Root.Add(new XElement("scan", new XAttribute("name", "UDFScanner"), new XAttribute("time", DateTime.UtcNow.ToString("o")),
                drivers.Select(d => new XElement("driver", new XAttribute("packageId", d.PackageID), new XAttribute("deviceId", d.DeviceID)))));
            DeploymentStore.Save(table, "Scans.xml");
        }

        #endregion

        /// <summary>
        /// Stores an audit notification of the given type; fields come as triples of name, value and a
        /// flag ("false").
        /// </summary>
        public void SaveNotification(string notificationType, string[] fields)
        {
            if (string.IsNullOrEmpty(notificationType))
                throw new ArgumentException("notificationType");
            if (fields == null || fields.Length % 3 != 0)
                throw new ArgumentException("Notification fields come as name, value, flag triples");
            var table = DeploymentStore.Load("Notifications.xml", "notifications");
            var notification = new XElement("notification", new XAttribute("type", notificationType), new XAttribute("time", DateTime.UtcNow.ToString("o")));
            for (int i = 0; i < fields.Length; i += 3)
                notification.Add(new XElement("field", new XAttribute("name", fields[i]), new XAttribute("value", fields[i + 1] ?? string.Empty), new XAttribute("flag", fields[i + 2] ?? string.Empty)));
            table.Root.Add(notification);
            DeploymentStore.Save(table, "Notifications.xml");
        }

        #region Not reached by the jobs

        public int DeployISSDrivers(KeyValuePair<InstallationSummary, PackageDefinition> action)
        {
            throw new NotImplementedException();
        }

        public void RunNotificationScanner()
        {
            throw new NotImplementedException();
        }

        public VFResult RunVerifyFiles(string reason, List<string> manifests)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Store rows

        private static string StreamFile(Guid packageId)
        {
            return DeploymentStore.File(Path.Combine("Streams", packageId.ToString("D") + ".bin"));
        }

        private static XElement FindPackage(XDocument packages, Guid packageId)
        {
            return packages.Root.Elements("package").FirstOrDefault(p => ReadDefinition(p).PackageId == packageId);
        }

        private static PackageDefinition ReadDefinition(XElement package)
        {
            var def = DeploymentStore.FromXml<PackageDefinition>(package.Elements().First());
            def.FoundationVersion = NullIfEmpty((string)package.Attribute("foundationVersion"));
            def.MinimumProductVersion = NullIfEmpty((string)package.Attribute("minProductVersion"));
            return def;
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static List<PackageDefinition> ReadPackages()
        {
            return DeploymentStore.Load(PackagesTable, "packages").Root.Elements("package").Select(ReadDefinition).ToList();
        }

        private static bool InCategory(PackageDefinition def, PackageCategory packageType)
        {
            return packageType == PackageCategory.All || def.PackageType == packageType;
        }

        private static PackageSummary ToSummary(PackageDefinition def)
        {
            return new PackageSummary
            {
                Flags = def.Flags,
                Id = def.PackageId,
                Name = def.DisplayName,
                PackageType = def.PackageType,
                RootId = def.PackageRootId,
                SizeBytes = def.StreamSize,
                Version = def.Version,
                MsiProductCode = def.MsiProductCode,
                FoundationVersion = def.FoundationVersion,
                Build = def.Build,
                Release = def.Release
            };
        }

        private void RemovePackagesWhere(Func<PackageDefinition, bool> match)
        {
            var packages = DeploymentStore.Load(PackagesTable, "packages");
            var removed = packages.Root.Elements("package").Where(p => match(ReadDefinition(p))).ToList();
            var ids = removed.Select(p => ReadDefinition(p).PackageId).ToList();
            removed.ForEach(p => p.Remove());
            DeploymentStore.Save(packages, PackagesTable);
            foreach (var id in ids)
                File.Delete(StreamFile(id));

            var deployments = DeploymentStore.Load(DeploymentsTable, "deployments");
            deployments.Root.Elements("deployment").Where(d => ids.Contains((Guid)d.Attribute("packageId"))).Remove();
            DeploymentStore.Save(deployments, DeploymentsTable);

            var versions = DeploymentStore.Load("DriverVersions.xml", "driverVersions");
            versions.Root.Elements("driver").Where(d => ids.Contains((Guid)d.Attribute("packageId"))).Remove();
            DeploymentStore.Save(versions, "DriverVersions.xml");
        }

        private static XElement FindDeployment(XDocument deployments, Guid deviceId, Guid packageId)
        {
            return deployments.Root.Elements("deployment")
                .FirstOrDefault(d => (Guid)d.Attribute("deviceId") == deviceId && (Guid)d.Attribute("packageId") == packageId);
        }

        /// <summary>Deployments joined with their packages, of the category.</summary>
        private static IEnumerable<InstallationSummary> ReadDeployments(PackageCategory packageType)
        {
            var packages = ReadPackages().ToDictionary(p => p.PackageId);
            foreach (var row in DeploymentStore.Load(DeploymentsTable, "deployments").Root.Elements("deployment"))
            {
                PackageDefinition def;
                if (!packages.TryGetValue((Guid)row.Attribute("packageId"), out def) || !InCategory(def, packageType))
                    continue;
                var productCode = (Guid?)row.Attribute("msiProductCode") ?? Guid.Empty;
                yield return new InstallationSummary
                {
                    DeviceId = (Guid)row.Attribute("deviceId"),
                    InstallationInfo = (string)row.Attribute("installationInfo") ?? string.Empty,
                    MsiProperties = row.Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value")),
                    MsiProductCode = productCode == Guid.Empty ? def.MsiProductCode : productCode,
                    PackageId = def.PackageId,
                    PackageName = NullIfEmpty((string)row.Attribute("packageName")) ?? def.DisplayName,
                    PackageRootId = def.PackageRootId,
                    PackageVersion = def.Version,
                    Status = (InstallStatus)Enum.Parse(typeof(InstallStatus), (string)row.Attribute("status"))
                };
            }
        }

        private static void WriteDeployment(Guid deviceId, Guid packageId, InstallStatus status, Dictionary<string, string> msiProperties,
                                            Guid msiProductCode, string installationInfo, string packageName)
        {
            var deployments = DeploymentStore.Load(DeploymentsTable, "deployments");
            var row = FindDeployment(deployments, deviceId, packageId);
            if (row == null)
                deployments.Root.Add(row = new XElement("deployment", new XAttribute("deviceId", deviceId), new XAttribute("packageId", packageId)));
            row.SetAttributeValue("status", status);
            row.SetAttributeValue("msiProductCode", msiProductCode);
            row.SetAttributeValue("installationInfo", installationInfo ?? string.Empty);
            if (packageName != null)
                row.SetAttributeValue("packageName", packageName);
            row.Elements("property").Remove();
            foreach (var pair in msiProperties ?? new Dictionary<string, string>())
                row.Add(new XElement("property", new XAttribute("name", pair.Key), new XAttribute("value", pair.Value ?? string.Empty)));
            DeploymentStore.Save(deployments, DeploymentsTable);
        }

        /// <summary>Compares dotted versions part by part (numbers numerically).</summary>
        private static int CompareVersions(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
                return va.CompareTo(vb);
            return string.CompareOrdinal(a, b);
        }

        #endregion
    }
}
