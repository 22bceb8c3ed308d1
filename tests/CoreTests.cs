/*
 * Tests of 003 Talrelor.Deployment.Core and the 008 custom-action property bag: InstallationRegistrar
 * registers an installation in the registry and in its encrypted InstallationInfo.xml and reads it
 * back, ConfigEditor rewrites a .config setting, and PropertyBag keeps a property across a reload
 * of its file. The registry is Mono's emulated one, kept in a temp folder through MONO_REGISTRY_PATH (TestRegistry).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.MsiSupport;
using Talrelor.Lib;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// Exercises the installation registrar, the config editor and the property bag against a temp
    /// folder and a freshly reset registry. Each test writes its input files, calls one API, then
    /// reads the results back from the registry, the decrypted installation-info file or the
    /// rewritten config text. The constructor makes the folder and resets the registry before every
    /// test, and Dispose deletes the folder, so no test sees another's files.
    /// </summary>
    public class CoreTests : IDisposable
    {
        private readonly string _dir;

        public CoreTests()
        {
            // A new GUID for each instance keeps the folders apart. xUnit builds one instance per
            // test, so every test starts with an empty folder of its own.
            _dir = Path.Combine(Path.GetTempPath(), "coretests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // Clears registry values left by earlier tests, so the single-item and version
            // assertions below see only what this test registered.
            TestRegistry.Reset();
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void RegistrarRegistersInstallationAndReadsItBack()
        {
            var registrar = new InstallationRegistrar { InstallDir = _dir };
            var productCode = Guid.NewGuid();
            // The product code is passed in braced "B" form but compared back as a Guid, so the
            // check holds whatever case or braces the registrar stores.
            registrar.RegisterInstall("WORKSTATION", "Base", "UNIFI Workstation", productCode.ToString("B"), "1.2.3.4",
                new Dictionary<string, string> { { "Default", _dir } });

            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Talrelor\UNIFI"))
            {
                Assert.Equal(_dir, key.GetValue("INSTALLDIR"));
                Assert.Contains("WORKSTATION", (string[])key.GetValue("INSTALLTYPE"));
            }

            var fileText = File.ReadAllText(Path.Combine(_dir, "IQ", "Talrelor.InstallationInfo.xml"));
            // The raw file must not show the install name while its decrypted text must, which
            // proves the file is stored encrypted rather than as plain XML.
            Assert.DoesNotContain("WORKSTATION", fileText);
            Assert.Contains("WORKSTATION", XDocument.Parse(Crypto.Decrypt(fileText)).ToString());

            // This fresh registrar has no InstallDir set, so it has to find the directory through
            // the stored INSTALLDIR value. The data must therefore round-trip through storage, not
            // through the first object.
            IInstallDataReader reader = new InstallationRegistrar();
            Assert.Equal(_dir, reader.InstallDir);
            var item = Assert.Single(reader.InstalledItems);
            Assert.Equal("WORKSTATION", item.InstallName);
            Assert.Equal(InstallType.Base, item.InstallType);
            Assert.Equal(productCode, new Guid(item.MsiId));
            Assert.Equal(_dir, item.InstallPaths["Default"]);
            Assert.Equal("1.2.3.4", reader.Version);
            Assert.Equal(new Guid("BB388F71D028490E9E97AD23625F99C0"), reader.DeviceTypeId);
        }

        [Fact]
        public void RegistrarReadsDbTypeWhereItWritesIt()
        {
            // Written through one instance and read through another, so the value has to persist
            // in storage rather than in a field.
            new InstallationRegistrar().DbType = "WKG";

            Assert.Equal("WKG", new InstallationRegistrar().DbType);
        }

        [Fact]
        public void ConfigEditorRewritesSettingAndPortPlaceholders()
        {
            var config = Path.Combine(_dir, "App.exe.config");
            File.WriteAllText(config,
                "<configuration><appSettings>" +
                "<add key=\"serverName\" value=\"old\" />" +
                "<add key=\"configUri\" value=\"net.tcp://old:APPSERVER_PORT/Config\" />" +
                "</appSettings></configuration>");

            // Only serverName is set, yet the assertion below also expects the APPSERVER_PORT
            // placeholder in configUri to become 58070.
            ConfigEditor.SetAppSettingValue(config, "serverName", "lab01");

            var settings = XDocument.Load(config).Root.Element("appSettings").Elements("add")
                .ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
            Assert.Equal("lab01", settings["serverName"]);
            Assert.Equal("net.tcp://old:58070/Config", settings["configUri"]);
        }

        [Fact]
        public void LndHostUpdateRewritesOnlyTheUnifiTnsEntry()
        {
            // Registering an LND install with INSTALLDIR at the temp folder is what lets
            // UpdateLndConfigs find the service-host config and OracleClient/tnsnames.ora under
            // it.
            new InstallationRegistrar { InstallDir = _dir }.RegisterInstall("LND", "Base", "UNIFI LND", Guid.NewGuid().ToString("B"), "1.2.3.4",
                new Dictionary<string, string> { { "Default", _dir } });
            Directory.CreateDirectory(Path.Combine(_dir, "server", "bin"));
            File.WriteAllText(Path.Combine(_dir, "server", "bin", "Talrelor.ServiceHost.exe.config"),
                "<configuration><appSettings><add key=\"configUri\" value=\"net.tcp://old:58070/Config\" /></appSettings></configuration>");
            Directory.CreateDirectory(Path.Combine(_dir, "OracleClient"));
            var tnsNames = Path.Combine(_dir, "OracleClient", "tnsnames.ora");
            // LISTENER_UNIFI and OTHERDB must stay as they are. The lower-case unifi entry has two
            // ADDRESS lines, so the test checks that every address in that entry is rewritten, not
            // only the first.
            File.WriteAllText(tnsNames,
                "LISTENER_UNIFI =\r\n  (ADDRESS = (PROTOCOL = TCP)(HOST = lnd01)(PORT = 1521))\r\n\r\n" +
                "unifi =\r\n  (DESCRIPTION =\r\n    (ADDRESS = (PROTOCOL = TCP)(HOST = old)(PORT = 1522))\r\n" +
                "    (ADDRESS = (PROTOCOL = TCP)(HOST = old2)(PORT = 1522))\r\n    (CONNECT_DATA = (SERVICE_NAME = UNIFI))\r\n  )\r\n\r\n" +
                "OTHERDB =\r\n  (DESCRIPTION =\r\n    (ADDRESS = (PROTOCOL = TCP)(HOST = other)(PORT = 1523))\r\n  )\r\n");

            // Both unifi addresses are expected to become host app01 on port 1521, even though
            // 58070 is what is passed here.
            new ConfigEditor().UpdateLndConfigs("app01", 58070, 58070);

            var text = File.ReadAllText(tnsNames);
            Assert.Contains("unifi =\r\n  (DESCRIPTION =\r\n    (ADDRESS = (PROTOCOL = TCP)(HOST = app01)(PORT = 1521))\r\n" +
                "    (ADDRESS = (PROTOCOL = TCP)(HOST = app01)(PORT = 1521))", text);
            Assert.Contains("(HOST = lnd01)(PORT = 1521)", text);
            Assert.Contains("(HOST = other)(PORT = 1523)", text);
        }

        [Fact]
        public void PropertyBagKeepsPropertyAcrossReload()
        {
            try
            {
                // SetProperty writes INSTALL_TYPE to the bag's file. RecordProperties reloads that
                // file before merging, so the value survives only if the first write reached disk.
                PropertyBag.SetProperty("INSTALL_TYPE", "Driver1");
                // RecordProperties reloads the file before it merges.
                PropertyBag.RecordProperties(new Dictionary<string, string> { { "INSTRUMENT", "Acquity" } });

                Assert.Equal("Driver1", PropertyBag.GetProperty("INSTALL_TYPE"));
                Assert.Equal("Acquity", PropertyBag.GetProperty("INSTRUMENT"));
            }
            finally
            {
                // The bag is static and file-backed, so purging it in finally keeps later tests
                // from reading these properties even when an assertion fails.
                PropertyBag.PurgeProperties();
            }
        }
    }
}
