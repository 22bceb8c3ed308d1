/*
 * Jobs that query, install or remove Windows Installer products, run through the built programs
 * under the stand-ins (stubs/msiexec on PATH, stubs/msi's msi.dll beside the programs): packages are
 * real .msi files built with wixl from MsiData/Product.wxs and installed by the msiexec stand-in.
 * Each test has its own folder and emulated registry (MONO_REGISTRY_PATH).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Talrelor.Deployment.Lib;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// Each test gets its own folder, and its own emulated registry inside it that is given only to
    /// the programs it starts. This process's registry is never written, so Dispose needs nothing
    /// but the folder deletion.
    /// </summary>
    public class WindowsInstallerTests : IDisposable
    {
        /// <summary>
        /// Fixed product codes, because the assertions look for them in the programs' output.
        /// </summary>
        private const string Unifi18 = "{636B01C4-B4C7-420B-829E-989DE47297D0}";
        private const string Alliance = "{2F5B49B5-0AF4-4BA7-9851-14D1ADC093EB}";
        /// <summary>
        /// Programs are started from the test build's folder, and the same folder goes first on
        /// PATH so that msiexec.exe resolves there for the programs too.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(WindowsInstallerTests).Assembly.CodeBase).LocalPath);
        private readonly string _dir;
        private readonly Dictionary<string, string> _environment;

        public WindowsInstallerTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "WindowsInstallerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // The registry path lies under _dir, so it starts empty for each test and goes with
            // the folder; a test that checks it reads the files directly.
            _environment = new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", Path.Combine(_dir, "registry") },
                { "PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") }
            };
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Every program runs with _dir as its working folder, so relative names such as
        /// install.log land there.
        /// </summary>
        private int Run(string exe, out string output, params string[] args)
        {
            return ProgramRun.Start(Path.Combine(Bin, exe), _dir, _environment, out output, args);
        }

        /// <summary>Builds a package of the product with wixl and installs it through the msiexec stand-in.</summary>
        private void Install(string productCode, string name, string version)
        {
            string package = Path.Combine(_dir, name + ".msi"), output;
            MsiPackage.Build(package, productCode, name, version, Guid.NewGuid().ToString("B"));
            // /i installs quietly (/qn) with a verbose log; asserting 0 here stops the test before
            // the job under test if the install itself failed.
            Assert.Equal(0, Run("msiexec.exe", out output, "/i", package, "/qn", "/l*v", "install.log"));
        }

        [Fact]
        public void AppControllerUninstall_RemovesTheInstalledProductThroughMsiexec_AndExitsZeroWithNoneInstalled()
        {
            string output;
            Install(Unifi18, "UNIFI", "1.8.0.0");

            // /v makes the job print the msiexec command line, which shows the product was removed
            // through msiexec with its product code.
            Assert.Equal(0, Run("Talrelor.Deployment.InstallUtil.exe", out output, "AppController", "uninstall", "/v"));
            Assert.Contains("/x " + Unifi18 + " /qn", output);
            // 1605, unknown product (a Linux exit code keeps its low 8 bits).
            Assert.Equal(1605 & 0xFF, Run("msiexec.exe", out output, "/x", Unifi18, "/qn"));
            // With nothing left installed, the uninstall job must still exit 0.
            Assert.Equal(0, Run("Talrelor.Deployment.InstallUtil.exe", out output, "AppController", "uninstall"));
        }

        [Fact]
        public void DatabaseHasInstruments_FalseWithoutAndTrueWithAnInstrumentDriverInstalled()
        {
            string output;
            // The registry is still empty here, so no driver can be found.
            Assert.Equal(0, Run("Talrelor.Deployment.InstallUtil.exe", out output, "Database", "HasInstruments"));
            Assert.Contains("(INSTRUMENTS=False)", output);

            Install(Alliance, "Alliance Driver", "1.2.3");
            // An unrelated product with a fresh code must not be listed: the listing is numbered
            // from 1, and "2 ProductName" would mean a second match.
            Install(Guid.NewGuid().ToString("B"), "Other Product", "2.0");
            Assert.Equal(0, Run("Talrelor.Deployment.InstallUtil.exe", out output, "Database", "HasInstruments"));
            Assert.Contains("1 ProductName=[Alliance Driver], Version=[1.2.3]", output);
            Assert.DoesNotContain("2 ProductName", output);
            Assert.Contains("(INSTRUMENTS=True)", output);
        }

        [Fact]
        public void RegistrarUnregisterMimeTypes_RemovesWhatRegisterMimeTypesWrote()
        {
            // Mono keeps HKLM\SOFTWARE\Classes\<key> as the folder LocalMachine/software/classes/<key, lower-cased>.
            string classes = Path.Combine(_dir, "registry", "LocalMachine", "software", "classes"), output;
            // The registration is checked through Mono's file layout, since the child wrote to the
            // per-test registry, not to this process's.
            Assert.Equal(0, Run("Talrelor.Deployment.InstallUtil.exe", out output, "Registrar", "RegisterMimeTypes"));
            Assert.Contains(">Talrelor.Client.1<", File.ReadAllText(Path.Combine(classes, ".epl", "values.xml")));
            Assert.True(Directory.Exists(Path.Combine(classes, "talrelor.client.1", "shell", "open", "command")));

            Assert.Equal(0, Run("Talrelor.Deployment.InstallUtil.exe", out output, "Registrar", "UnregisterMimeTypes"));
            // Unregistering deletes both keys whole, so their folders disappear rather than just
            // their values.
            Assert.False(Directory.Exists(Path.Combine(classes, ".epl")));
            Assert.False(Directory.Exists(Path.Combine(classes, "talrelor.client.1")));
        }

        [Fact]
        public void CustomActionHost_CleanMsiDbRemovesTheProductsRegistration_AndInstallTypeHoldsTheRegisteredDriver()
        {
            string output;
            // The example gets this test's registry and PATH, and StartExample puts the example's
            // own folder ahead of them.
            Assert.Equal(0, ProgramRun.StartExample(_dir, _environment, out output));

            // Section cuts from each heading to the next "#####", so the install and uninstall
            // assertions cannot match each other's lines.
            string install = ProgramRun.Section(output, "##### FoundationInstrumentActions: install"), uninstall = ProgramRun.Section(output, "##### FoundationInstrumentActions: uninstall");
            Assert.Contains("--- product {6F1C2D3E-2222-4A5B-9C8D-0123456789AB}: installed = True, version = 1.4.0.12, upgrade code = {7F1C2D3E-2222-4A5B-9C8D-0123456789AB}, Uninstall key = True", install);
            Assert.Contains("  INSTALLTYPE = EXAMPLE_DETECTOR", install);
            Assert.Contains("=== FoundationInstrumentActions.CleanMSIDB", uninstall);
            Assert.DoesNotContain("CleanMSIDB FAILED", uninstall);
            // After uninstall the same product must read as not installed and without an Uninstall
            // key, which shows CleanMSIDB removed its registration.
            Assert.Contains("--- product {6F1C2D3E-2222-4A5B-9C8D-0123456789AB}: installed = False, version = , upgrade code = {00000000-0000-0000-0000-000000000000}, Uninstall key = False", uninstall);
        }

        [Fact]
        public void FormatMsiArgString_QuotesEachValueOnce()
        {
            var properties = new Dictionary<string, string> { { "INSTALLDIR", "\"C:\\Program Files\\X\"" }, { "NAME", "a \"b\"" } };
            // INSTALLDIR arrives already quoted and is kept as is, while NAME = a "b" has its
            // quotes doubled and is wrapped once: "a ""b""".
            Assert.Equal("/i \"p.msi\" INSTALLDIR=\"C:\\Program Files\\X\" NAME=\"a \"\"b\"\"\" /qn", MsiUtil.FormatMsiArgString("p.msi", properties, true, null));
        }
    }
}
