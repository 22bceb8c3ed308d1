/*
 * Tests of the MSI custom actions (003 InstrumentActions on 008's InstallShieldCustomActionBase) driven
 * through the InstallShield.Interop.Msi stand-in handle, as the installer calls them: an instrument
 * driver install and an uninstall from PrepCustomActions to OnEndSuccess. The registry is Mono's
 * emulated one, kept in a temp folder through MONO_REGISTRY_PATH; the firewall rules go through the
 * netsh.exe stand-in (stubs/netsh, copied beside the tests and put on PATH) into the test's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using InstallShield.Interop;
using Microsoft.Win32;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Core.MsiSupport;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.MsiSupport;
using Talrelor.Lib;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// Drives InstrumentActions through the calls an installer makes for an instrument-driver
    /// install and for an uninstall. It then checks what is left in the registry, the encrypted
    /// installation-info file, the property bag, the firewall-rules file and the installation
    /// summary log. Each test seeds the registry and an Msi handle of property values and redirects
    /// console output while the actions run, restoring it in finally. The constructor empties the
    /// property bag and resets the registry. Dispose clears the static logger and feedback target,
    /// so state set by one test's actions does not reach the next.
    /// </summary>
    public class CustomActionTests : IDisposable
    {
        /// <summary>
        /// Key used both to seed INSTALLDIR and counter and to check INSTALLTYPE and counter
        /// afterwards.
        /// </summary>
        private const string UnifiKey = @"SOFTWARE\Talrelor\UNIFI";
        private readonly string _dir;

        public CustomActionTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "customactiontests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // The bag is static and kept in a file, so it is emptied first; both tests later
            // expect INSTALLDIR to read back empty after OnEndSuccess.
            PropertyBag.PurgeProperties();
            TestRegistry.Reset();
        }

        public void Dispose()
        {
            // The installer runs each action in a process of its own; here the last (disposed)
            // wrapper would stay the global logger and InsulatedAction's feedback target.
            Logger.Initialize(null);
            InsulatedAction.InstallationFeedback = null;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void InstallFromPrepCustomActionsToOnEndSuccess_AddsFirewallRulesRegistersDriverAndRaisesCounter()
        {
            const string productCode = "{5B1D4C3A-2E6F-4A7B-8C9D-0E1F2A3B4C5D}";
            // The counter starts at 0 here and must be 1 after the install; the uninstall test
            // starts it at 1 and expects 0.
            using (var key = Registry.LocalMachine.CreateSubKey(UnifiKey))
            {
                key.SetValue("INSTALLDIR", _dir);
                key.SetValue("counter", 0);
            }
            var properties = new Dictionary<string, string>
            {
                { "INSTALLDIR", _dir }, { "INSTRUMENTS_BIN_DIR", Path.Combine(_dir, "Instruments", "Bin") }, { "SUPPORTDIR", _dir },
                { "INSTALL_TYPE", "NEW_PUMP" }, { "INSTRUMENT", "Instruments" }, { "INSTRUMENT_HOME", "NEW_PUMP" },
                { "ProductName", "New Pump Driver" }, { "ProductCode", productCode }, { "ProductVersion", "3.0.1.7" },
                { "ProductLanguage", "1033" }, { "INSTRUMENTDRIVER", "True" }, { "RUN_VIA_INSTALLUTIL", "TRUE" }
            };
            var rules = Path.Combine(_dir, "FirewallRules.xml");
            var path = Environment.GetEnvironmentVariable("PATH");
            // Puts the test assembly's folder first on PATH so the netsh.exe found is the one
            // beside the tests, and NETSH_FIREWALL_RULES names the file it writes rules into. Both
            // are restored in finally.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(GetType().Assembly.Location) + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("NETSH_FIREWALL_RULES", rules);
            var actions = new InstrumentActions();
            // Only this handle carries properties. OnMoving and OnMoved get empty Scheduled-mode
            // handles, so anything they need must come from state set by the earlier calls.
            var handle = Msi.OpenHandle(properties);
            var console = Console.Out;
            // Swallows the actions' console output so it does not mix into the test output.
            Console.SetOut(new StringWriter());
            try
            {
                // PrepCustomActions runs first with the full property set and OnEndSuccess runs
                // last, after which the bag is expected to be purged.
                actions.PrepCustomActions(handle);
                actions.OnBegin(handle);
                actions.OnMoving(Msi.OpenHandle(null, Msi.RunMode.Scheduled));
                actions.OnMoved(Msi.OpenHandle(null, Msi.RunMode.Scheduled));
                actions.OnEndSuccess(handle);
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("NETSH_FIREWALL_RULES", null);
            }

            var programs = XDocument.Load(rules).Root.Elements("rule").Select(r => (string)r.Attribute("program"));
            // One rule per executable under INSTRUMENTS_BIN_DIR is expected, in this order, e.g.
            // <dir>/Instruments/Bin/AcquityConsole.exe first.
            Assert.Equal(new[] { "AcquityConsole.exe", "AcquityServer.exe" }.Select(f => Path.Combine(_dir, "Instruments", "Bin", f)), programs);
            using (var key = Registry.LocalMachine.OpenSubKey(UnifiKey))
            {
                Assert.Equal(1, key.GetValue("counter"));
                // The only install type registered is the INSTALL_TYPE property, NEW_PUMP.
                Assert.Equal(new[] { "NEW_PUMP" }, (string[])key.GetValue("INSTALLTYPE"));
            }
            var info = Crypto.Decrypt(File.ReadAllText(Path.Combine(_dir, "IQ", "Talrelor.InstallationInfo.xml")));
            Assert.Contains("<InstallName>NEW_PUMP</InstallName>", info);
            // The expected Default path, <dir>/Instruments/NEW_PUMP, is given whole by no single
            // property, so the actions have to compose it.
            Assert.Contains("<Default>" + Path.Combine(_dir, "Instruments", "NEW_PUMP") + "</Default>", info);
            // An empty string rather than the seeded directory shows the bag was purged by the end
            // of the sequence.
            Assert.Equal(string.Empty, PropertyBag.GetProperty("INSTALLDIR"));
            var summaryLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Talrelor", "Logs", "Installation", "InstallationSummary.log");
            // Reverse().Skip(1).First() takes the second-to-last line of the summary log, so the
            // completion entry is expected to have one more line after it.
            Assert.Contains("Completed install - Success", File.ReadLines(summaryLog).Reverse().Skip(1).First());
        }

        [Fact]
        public void LanguageNameOfADisposedWrapperComesFromThePropertyBag()
        {
            // The handle has no properties at all, so after Dispose the wrapper can only take the
            // language from the bag; 2052 is expected to map to zh-Hans.
            PropertyBag.SetProperty("ProductLanguage", "2052");
            var msi = MsiWrapper.GenerateMsiWrapper(Msi.OpenHandle(new Dictionary<string, string>()));
            msi.Dispose();

            Assert.Equal("zh-Hans", msi.GetLanguageName());
        }

        [Fact]
        public void UninstallFromPrepCustomActionsToOnEndSuccess_UnregistersDriverLowersCounterAndPurgesBag()
        {
            const string productCode = "{0C2E5B7A-3D41-4F6E-9A8B-7C6D5E4F3A21}";
            var registrar = new InstallationRegistrar { InstallDir = _dir };
            // WORKSTATION must survive the uninstall, while TEST_PUMP, whose product code matches
            // the handle's ProductCode, must be removed.
            registrar.RegisterInstall("WORKSTATION", "Base", "UNIFI Workstation", Guid.NewGuid().ToString("B"), "1.9.0.0",
                new Dictionary<string, string>());
            registrar.RegisterInstall("TEST_PUMP", "InstrumentDriver", "Test Pump Driver",
                productCode, "2.1.0.3", new Dictionary<string, string>());
            using (var key = Registry.LocalMachine.CreateSubKey(UnifiKey))
                key.SetValue("counter", 1);
            // REMOVE=ALL together with Installed marks the session as an uninstall of an installed
            // product, as Windows Installer defines these properties.
            var properties = new Dictionary<string, string>
            {
                { "INSTALLDIR", _dir }, { "INSTRUMENTS_DIR", Path.Combine(_dir, "Instruments") },
                { "INSTRUMENTS_BIN_DIR", Path.Combine(_dir, "Instruments", "Bin") }, { "SUPPORTDIR", _dir },
                { "INSTALL_TYPE", "TEST_PUMP" }, { "ProductName", "Test Pump Driver" }, { "ProductCode", productCode },
                { "ProductVersion", "2.1.0.3" }, { "ProductLanguage", "1033" }, { "INSTRUMENTDRIVER", "True" },
                { "REMOVE", "ALL" }, { "Installed", "1" }, { "RUN_VIA_INSTALLUTIL", "TRUE" }
            };
            var actions = new InstrumentActions();
            var handle = Msi.OpenHandle(properties);
            // Keeps the console text so the installer-log line "Info: IUTL: Installation
            // unregistered" can be checked after the calls.
            var installerLog = new StringWriter();
            var console = Console.Out;
            Console.SetOut(installerLog);
            try
            {
                actions.PrepCustomActions(handle);
                // Checked between calls: PrepCustomActions must already have copied
                // INSTRUMENTS_DIR into the bag, which OnEndSuccess later purges.
                Assert.Equal(Path.Combine(_dir, "Instruments"), PropertyBag.GetProperty("INSTRUMENTS_DIR"));
                actions.OnBegin(handle);
                actions.OnMoving(Msi.OpenHandle(null, Msi.RunMode.Scheduled));
                // CleanMSIDB takes the product code directly rather than a handle.
                actions.CleanMSIDB(productCode);
                actions.OnEndSuccess(handle);
            }
            finally
            {
                Console.SetOut(console);
            }

            using (var key = Registry.LocalMachine.OpenSubKey(UnifiKey))
            {
                Assert.Equal(0, key.GetValue("counter"));
                // Only WORKSTATION is left of the two install types registered above.
                Assert.Equal(new[] { "WORKSTATION" }, (string[])key.GetValue("INSTALLTYPE"));
            }
            var info = Crypto.Decrypt(File.ReadAllText(Path.Combine(_dir, "IQ", "Talrelor.InstallationInfo.xml")));
            Assert.Contains("WORKSTATION", info);
            Assert.DoesNotContain("TEST_PUMP", info);
            Assert.Equal(string.Empty, PropertyBag.GetProperty("INSTALLDIR"));
            Assert.Contains("Info: IUTL: Installation unregistered", installerLog.ToString());
            var summaryLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Talrelor", "Logs", "Installation", "InstallationSummary.log");
            Assert.Contains("Completed uninstall - Success", File.ReadLines(summaryLog).Reverse().Skip(1).First());
        }
    }
}
