/*
 * Jobs that run on the product server's stand-ins loaded by name (stubs/Talrelor.Deployment.Repository,
 * Talrelor.Deployment.PackageController, Talrelor.Lib.Database), through the built InstallUtil under
 * Mono: each test has its own folder with the deployment database (DEPLOYMENT_REPOSITORY_STORE), an
 * emulated registry whose INSTALLDIR is the folder's unifi, and packages made here (.msi files built
 * with wixl from MsiData/Product.wxs, installed by the msiexec stand-in on PATH).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.IQ;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// Runs the InstallUtil executable as a separate process against a folder of the test's own and
    /// checks its exit codes, printed output and the XML files it leaves in the deployment store.
    /// The constructor builds that folder: an emulated-registry tree whose INSTALLDIR points at the
    /// folder's unifi directory, an empty store, an IQ folder and a temp folder, plus the
    /// environment passed to every process. Package writes package files with their definitions,
    /// Deploy appends rows to Deployments.xml, and Installed reads back which products msiexec
    /// registered. Each test sequences Registrar, Package, Upgrade, DisasterRecovery or Database
    /// commands and inspects the files between runs.
    /// </summary>
    public class DeploymentRepositoryTests : IDisposable
    {
        /// <summary>
        /// Device id written into every Deploy row; DisasterRecovery is expected to give it back in
        /// upper case without hyphens.
        /// </summary>
        private const string Device = "dddddddd-0000-0000-0000-000000000001";
        /// <summary>
        /// Passed as the msiProductCode of the firmware deployment in the disaster-recovery test.
        /// </summary>
        private const string Unifi18 = "636b01c4-b4c7-420b-829e-989de47297d0";
        /// <summary>
        /// Every .msi built here shares this one upgrade code; the ISS test relies on v1 and v2
        /// sharing it.
        /// </summary>
        private const string UpgradeCode = "{B1000000-0000-0000-0000-000000000001}";
        /// <summary>
        /// CodeBase gives the folder the test assembly was loaded from, where InstallUtil,
        /// msiexec.exe and the copied DLLs are expected to sit.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(DeploymentRepositoryTests).Assembly.CodeBase).LocalPath);
        private readonly string _dir, _store, _products;
        private readonly Dictionary<string, string> _environment;

        public DeploymentRepositoryTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "DeploymentRepositoryTests-" + Guid.NewGuid().ToString("N"));
            _store = Path.Combine(_dir, "store");
            // Folder where the emulated registry keeps the installed-products key; each subfolder
            // is one product msiexec installed.
            _products = Path.Combine(_dir, "registry", "LocalMachine", "software", "classes", "installer", "products");
            string unifi = Path.Combine(_dir, "registry", "LocalMachine", "software", "talrelor", "unifi");
            Directory.CreateDirectory(unifi);
            Directory.CreateDirectory(_store);
            Directory.CreateDirectory(Path.Combine(_dir, "unifi", "IQ"));
            Directory.CreateDirectory(Path.Combine(_dir, "tmp"));
            // Writes INSTALLDIR in the values.xml layout of Mono's file-based registry, so the
            // child processes find it under software/talrelor/unifi.
            new XElement("values", new XElement("value", new XAttribute("name", "INSTALLDIR"), new XAttribute("type", "string"),
                Path.Combine(_dir, "unifi"))).Save(Path.Combine(unifi, "values.xml"));
            // MONO_REGISTRY_PATH points each child at the folder's registry. TMPDIR keeps temp
            // files inside the folder, so Dispose removes them. The assembly folder comes first on
            // PATH, so the msiexec.exe found there is the one used.
            _environment = new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", Path.Combine(_dir, "registry") },
                { "DEPLOYMENT_REPOSITORY_STORE", _store },
                { "TMPDIR", Path.Combine(_dir, "tmp") },
                { "PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") }
            };
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>Runs InstallUtil in the test's folder; gives its output and asserts its exit code.</summary>
        private string Run(int exitCode, params string[] args)
        {
            string output;
            // Assert.True with the output as its message shows the whole process output whenever
            // the exit code differs.
            Assert.True(exitCode == ProgramRun.Start(Path.Combine(Bin, "Talrelor.Deployment.InstallUtil.exe"), _dir, _environment, out output, args), output);
            return output;
        }

        /// <summary>
        /// Writes a package and its definition (with the file's CRC32) into the folder: an .msi built with
        /// wixl (product code = package id) for a driver, a text file otherwise.
        /// </summary>
        private void Package(string folder, string name, string id, string version, string type = "InstrumentDriver", string extra = "")
        {
            // Drivers get an .msi built by wixl and any other type gets a .bin text file; e.g.
            // Firmware 1.0 gives Firmware.bin holding "Firmware 1.0".
            string dir = Path.Combine(_dir, folder), file = name + (type == "InstrumentDriver" ? ".msi" : ".bin");
            Directory.CreateDirectory(dir);
            if (type == "InstrumentDriver")
                MsiPackage.Build(Path.Combine(dir, file), "{" + id + "}", name, version, UpgradeCode);
            else
                File.WriteAllText(Path.Combine(dir, file), name + " " + version);
            // The CRC32 of the file as written goes Base64-encoded into HashValue. Changing either
            // the file or the hash afterwards gives a mismatch, as BadCrc does.
            string crc = Convert.ToBase64String(Crc.Generate(Path.Combine(dir, file), Crc.CrcAlgorithm.CRC32).Value);
            // RootID ends in the name's length padded to twelve digits, e.g. Driver gives
            // cccccccc-0000-0000-0000-000000000006. The extra text is inserted raw before
            // </Package> for fields such as MinProductVersion.
            File.WriteAllText(Path.Combine(dir, name + ".pkgdef"), string.Format(
                "<Package><DisplayName>{0}</DisplayName><Filename>{1}</Filename><Flags>Enabled</Flags><Info><ModelId>M-{0}</ModelId></Info>" +
                "<ID>{2}</ID><RootID>cccccccc-0000-0000-0000-{3}</RootID><Type>{4}</Type><HashMethod>CRC32</HashMethod><HashValue>{5}</HashValue>" +
                "<Version>{6}</Version>{7}</Package>", name, file, id, name.Length.ToString("D12"), type, crc, version, extra));
        }

        /// <summary>Records a deployment of the package on the device, as the server's database holds it.</summary>
        private void Deploy(string packageId, string status, string msiProductCode = null)
        {
            string file = Path.Combine(_store, "Deployments.xml");
            // Loads the existing table, so repeated Deploy calls append rows rather than replace
            // them.
            var table = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("deployments"));
            // XElement skips null content, so no msiProductCode attribute is written when none is
            // given.
            table.Root.Add(new XElement("deployment", new XAttribute("deviceId", Device), new XAttribute("packageId", packageId),
                new XAttribute("status", status), msiProductCode == null ? null : new XAttribute("msiProductCode", msiProductCode)));
            table.Save(file);
        }

        /// <summary>The packed product codes of the products msiexec has installed.</summary>
        private string[] Installed()
        {
            // Subfolder names are product codes in Windows Installer's packed form; e.g.
            // A1000000-0000-0000-0000-000000000001 gives 0000001a000000000000000000000010. A
            // missing folder means nothing is installed yet.
            return Directory.Exists(_products) ? Directory.GetDirectories(_products).Select(Path.GetFileName).ToArray() : new string[0];
        }

        [Fact]
        public void Registrar_SetDBVersionThenGetDbVersion_AndSaveUpgradeEventStoredAsNotification()
        {
            // Set and read in separate processes, so the DB version has to persist in the store
            // between runs.
            Run(0, "Registrar", "SetDBVersion", "1.8.1.0");
            Assert.Contains("UNIFI database version: 1.8.1.0", Run(0, "Registrar", "GetDbVersion"));

            // Without NewVersion the command exits -1 and prints its usage line.
            Assert.Contains("SaveUpgradeEvent ProductName OldVersion NewVersion", Run(-1, "Registrar", "SaveUpgradeEvent", "UNIFI", "1.8.1.0"));
            Run(0, "Registrar", "SaveUpgradeEvent", "UNIFI", "1.8.0.0", "1.8.1.0");
            // The upgrade event is expected to be stored as a DepUpgradeInstaller notification
            // with fields name, oldVersion and newVersion, in that order.
            var notification = XDocument.Load(Path.Combine(_store, "Notifications.xml")).Root.Element("notification");
            Assert.Equal("DepUpgradeInstaller", (string)notification.Attribute("type"));
            Assert.Equal(new[] { "name=UNIFI", "oldVersion=1.8.0.0", "newVersion=1.8.1.0" },
                notification.Elements("field").Select(f => f.Attribute("name").Value + "=" + f.Attribute("value").Value));
        }

        [Fact]
        public void DisasterRecovery_WritesTheTargetAndTheEncryptedDefaultGetVersionReads_AndRefusesAnUnknownPackage()
        {
            // Registers Device under this machine's name in the folder's Devices.xml for the
            // disaster-recovery command.
            new XElement("devices", new XElement("device", new XAttribute("nodeId", Guid.NewGuid()), new XAttribute("deviceTypeId", "BB388F71D028490E9E97AD23625F99C0"),
                new XAttribute("deviceId", Device), new XAttribute("computerName", Environment.MachineName))).Save(Path.Combine(_dir, "Devices.xml"));
            Package("pkg", "Firmware", "11111111-0000-0000-0000-000000000001", "1.0", "InstrumentFirmware");
            Run(0, "Package", "add", "./pkg");
            Run(0, "Registrar", "SetDBVersion", "1.8.2.5");
            // The first deployment carries a product code. The later Other deployment is made
            // without one, and it is the one the command refuses.
            Deploy("11111111-0000-0000-0000-000000000001", "Installed", Unifi18);

            // With a path, the info is written as readable XML to that file. Without one, the next
            // run writes the install's IQ file, which must not contain "<installData" as text.
            Run(0, "DisasterRecovery", "GenerateInstallationInfo", "./info.xml");
            var info = XDocument.Load(Path.Combine(_dir, "info.xml")).Root;
            Assert.Equal("1.8.2.5", (string)info.Attribute("version"));
            // The first child holds Device in upper case without hyphens.
            Assert.Equal("DDDDDDDD000000000000000000000001", info.Elements().First().Value);
            Run(0, "DisasterRecovery", "GenerateInstallationInfo");
            Assert.DoesNotContain("<installData", File.ReadAllText(Path.Combine(_dir, "unifi", "IQ", "Talrelor.InstallationInfo.xml")));
            Assert.Contains("UNIFI version: 1.8.2.5", Run(0, "Registrar", "GetVersion"));

            Package("pkg2", "Other", "22222222-0000-0000-0000-000000000002", "1.0", "InstrumentFirmware");
            Run(0, "Package", "add", "./pkg2");
            Deploy("22222222-0000-0000-0000-000000000002", "Installed");
            Assert.Contains("Could not find lookup match for Other", Run(-1, "DisasterRecovery", "GenerateInstallationInfo", "./info2.xml"));
            // A failed run must leave no partial output file behind.
            Assert.False(File.Exists(Path.Combine(_dir, "info2.xml")));
        }

        [Fact]
        public void PackageAdd_InsertsMsiAndOtherPackages_RefusingCrcMismatchAndVersionGatesWithoutForce_ThenListAndRemoveAll()
        {
            Run(0, "Registrar", "SetVersion", "1.8.0.0");
            Package("pkg", "Driver", "a1000000-0000-0000-0000-000000000001", "1.0.0", "InstrumentDriver", "<Release>1</Release><Build>1</Build><FoundationVersion>1.0</FoundationVersion><MinProductVersion>1.8.0.0</MinProductVersion>");
            Package("pkg", "Firmware", "11111111-0000-0000-0000-000000000001", "1.0", "InstrumentFirmware");
            Package("pkg", "NewerUnifi", "a3000000-0000-0000-0000-000000000003", "1.0.0", "InstrumentDriver", "<Release>1</Release><Build>1</Build><FoundationVersion>1.0</FoundationVersion><MinProductVersion>1.9.0.0</MinProductVersion>");
            Package("pkg", "NewerFoundation", "a4000000-0000-0000-0000-000000000004", "1.0.0", "InstrumentDriver", "<Release>1</Release><Build>1</Build><FoundationVersion>2.0</FoundationVersion><MinProductVersion>1.8.0.0</MinProductVersion>");
            Package("pkg", "BadCrc", "a5000000-0000-0000-0000-000000000005", "1.0.0");
            string pkgdef = Path.Combine(_dir, "pkg", "BadCrc.pkgdef");
            // Overwrites only the stored hash, so BadCrc's file is unchanged but no longer matches
            // its definition.
            File.WriteAllText(pkgdef, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(pkgdef), "<HashValue>[^<]*", "<HashValue>AAAAAA=="));

            // Skipped packages still leave exit code 0; only the printed messages show the skips.
            string output = Run(0, "Package", "add", "./pkg");
            Assert.Contains("Package 'NewerUnifi' requires UNIFI version 1.9.0.0 but version 1.8.0.0 is installed. Skipping...", output);
            Assert.Contains("Package 'NewerFoundation' requires Instrument Foundation 2.0, which is not supported by this version of UNIFI. Skipping...", output);
            Assert.Contains("CRC Mismatch for package BadCrc....skipping", output);
            output = Run(0, "Package", "list");
            Assert.Contains("Driver 1.0.0 InstrumentDriver Enabled", output);
            Assert.DoesNotContain("NewerUnifi", output);
            Assert.DoesNotContain("BadCrc", output);

            // /force inserts even the package with the mismatched CRC that the first add skipped.
            Assert.Contains("Inserting package 'BadCrc' to database", Run(0, "Package", "add", "./pkg", "/force"));
            Run(0, "Package", "removeAll");
            Assert.Contains("No packages found", Run(0, "Package", "list"));
        }

        [Fact]
        public void PackageListings_DriversToUpgradeAndInstalledDriverLocations()
        {
            // Two versions of one driver in separate folders. Only v1 is deployed and registered,
            // so v2 is listed as its upgrade.
            Package("v1", "Driver", "a1000000-0000-0000-0000-000000000001", "1.0.0");
            Package("v2", "Driver", "a2000000-0000-0000-0000-000000000002", "2.0.0");
            Run(0, "Package", "add", "./v1");
            Run(0, "Package", "add", "./v2");
            Deploy("a1000000-0000-0000-0000-000000000001", "Installed");
            Run(0, "Registrar", "RegisterInstall", "/name=Driver", "/productName=Driver", "/productCode=a1000000-0000-0000-0000-000000000001", "/version=1.0.0", "/type=InstrumentDriver");
            // The relative path is stored and printed as given, as the listing below shows.
            Run(0, "Registrar", "RegisterInstallDir", "/productCode=a1000000-0000-0000-0000-000000000001", "/path=./drivers/driver", "/pathName=Default");

            string output = Run(0, "Package", "listDriversToUpgrade");
            Assert.Contains("Device id " + Device, output);
            Assert.Contains("Driver - v1.0.0 => a2000000-0000-0000-0000-000000000002 - v2.0.0", output);
            output = Run(0, "Package", "listInstalledDriverLocations");
            Assert.Contains("Driver v1.0.0", output);
            Assert.Contains("  Default - ./drivers/driver", output);
        }

        [Fact]
        public void Upgrade_ImportWkgWrkAndUninstallDrivers_ReplaceTheDeployedDriverByTheNewerPackage()
        {
            Package("v1", "Driver", "a1000000-0000-0000-0000-000000000001", "1.0.0");
            Package("v2", "Driver", "a2000000-0000-0000-0000-000000000002", "2.0.0");
            Package("v3", "Driver", "a3000000-0000-0000-0000-000000000003", "3.0.0");
            Run(0, "Package", "add", "./v1");
            // InstallPending is the state that Import is expected to turn into Installed once
            // msiexec has installed v1.
            Deploy("a1000000-0000-0000-0000-000000000001", "InstallPending");
            string deployments = Path.Combine(_store, "Deployments.xml");

            Run(0, "Upgrade", "Import", "./v1");
            Assert.Equal(new[] { "0000001a000000000000000000000010" }, Installed());
            Assert.Contains("packageId=\"a1000000-0000-0000-0000-000000000001\" status=\"Installed\"", File.ReadAllText(deployments));
            Assert.Contains("modelId=\"M-Driver\"", File.ReadAllText(Path.Combine(_store, "DriverVersions.xml")));

            Run(0, "Upgrade", "WKG", "./v2");
            // Each Upgrade step leaves only the newest driver installed: v2's packed code replaces
            // v1's.
            Assert.Equal(new[] { "0000002a000000000000000000000020" }, Installed());
            Assert.Contains("packageId=\"a2000000-0000-0000-0000-000000000002\" status=\"Installed\"", File.ReadAllText(deployments));

            Run(0, "Upgrade", "WRK", "./v3");
            Assert.Equal(new[] { "0000003a000000000000000000000030" }, Installed());
            Assert.Contains("packageId=\"a3000000-0000-0000-0000-000000000003\" status=\"Installed\"", File.ReadAllText(deployments));
            // After WRK the replaced v2 package is expected to be gone from Packages.xml, not only
            // uninstalled.
            Assert.DoesNotContain("a2000000", File.ReadAllText(Path.Combine(_store, "Packages.xml")));

            // UninstallDrivers is expected to remove every installed product and every deployment
            // row.
            Run(0, "Upgrade", "UninstallDrivers");
            Assert.Empty(Installed());
            Assert.Empty(XDocument.Load(deployments).Root.Elements());
        }

        [Fact]
        public void UpgradeIss_ReplacesTheInstalledDriverByTheMsiOfTheSameUpgradeCode_AndSendsTheNotification()
        {
            Package("v1", "Driver", "a1000000-0000-0000-0000-000000000001", "1.0.0");
            Package("v2", "Driver", "a2000000-0000-0000-0000-000000000002", "2.0.0");
            string output;
            // v1 is installed by msiexec directly and registered by hand rather than deployed
            // through the store, so ISS has to find it from the registration alone.
            Assert.Equal(0, ProgramRun.Start(Path.Combine(Bin, "msiexec.exe"), _dir, _environment, out output, "/i", "./v1/Driver.msi", "/qn"));
            Run(0, "Registrar", "RegisterInstall", "/name=Driver", "/productName=Driver", "/productCode={A1000000-0000-0000-0000-000000000001}", "/version=1.0.0", "/type=InstrumentDriver");

            Run(0, "Upgrade", "ISS", "./v2");
            Assert.Equal(new[] { "0000002a000000000000000000000020" }, Installed());
            var notification = XDocument.Load(Path.Combine(_store, "Notifications.xml")).Root.Element("notification");
            Assert.Equal("DepUpgradeDriver", (string)notification.Attribute("type"));
            Assert.Equal(new[] { "Driver", "1.0.0", "2.0.0" }, notification.Elements("field").Select(f => f.Attribute("value").Value));
            // ISS is also expected to record a UDFScanner entry in Scans.xml.
            Assert.Contains("UDFScanner", File.ReadAllText(Path.Combine(_store, "Scans.xml")));
        }

        [Fact]
        public void DatabasePing_OpenOnlyWithTheStore_AndIsAppServerUpgradedComparesTheStoredDbVersion()
        {
            // With the store folder present the ping reports the database open; once the store is
            // deleted at the end, it exits -1.
            Assert.Contains("Oracle - OPEN", Run(0, "Database", "Ping"));
            Run(0, "Registrar", "SetDBVersion", "1.8.0.0");
            string serverBin = Path.Combine(_dir, "unifi", "server", "bin");
            Directory.CreateDirectory(serverBin);
            // Copies the database DLL under the install's server/bin before IsAppServerUpgraded
            // runs.
            File.Copy(Path.Combine(Bin, "Talrelor.Lib.Database.dll"), Path.Combine(serverBin, "Talrelor.Lib.Database.dll"));

            string output = Run(0, "Upgrade", "IsAppServerUpgraded", "1.8.0.0");
            Assert.Contains("App server version is: [1.8.0.0]", output);
            Assert.Contains("UPGRADED=True", output);
            Assert.Contains("UPGRADED=False", Run(0, "Upgrade", "IsAppServerUpgraded", "1.9.0.0"));

            Directory.Delete(_store, true);
            // Once the store folder is gone, Ping exits -1 with this message.
            Assert.Contains("Could not determin if Oracle is open", Run(-1, "Database", "Ping"));
        }
    }
}
