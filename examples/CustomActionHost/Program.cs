/*
 * Example host for the MSI custom actions: InstrumentActions (Talrelor.Deployment.Core) and
 * FoundationInstrumentActions (Talrelor.Deployment.MsiSupport). It plays only the installer's part.
 * It registers sessions in the InstallShield.Interop.Msi stand-in with the properties an instrument
 * driver package gets when InstallUtil installs it (RUN_VIA_INSTALLUTIL=TRUE, INSTALLDIR = a temporary
 * install folder holding the base product: its InstallUtil with the libraries, copied from beside this
 * exe), calls the entry points in the order an install, a
 * rolled-back install and an uninstall sequence call them, and lays down the package's files where
 * InstallFiles would. After each sequence it prints what the actions left: session properties, the
 * property bag, HKLM\SOFTWARE\Talrelor\UNIFI, the installation-info file and the install folder; at
 * the end, the summary log lines of this run. The installer log (messages sent to the handle) is
 * written to Console.Out by the stand-in. Firewall rules go through the netsh.exe stand-in copied
 * beside this exe (stubs/netsh), into the run's folder, and are printed with the rest. At the end of
 * an install the product is registered as the installer registers it: a package built with wixl from
 * DriverPackage.wxs is installed by the msiexec.exe stand-in beside this exe (stubs/msiexec); the
 * product's registration is printed with the rest (through MsiUtil and the msi.dll stand-in).
 * Run under Mono: MONO_IOMAP=all MONO_REGISTRY_PATH=<temp dir> PATH=<this exe's folder>:$PATH mono CustomActionHost.exe
 *
 * The package's COM DLLs go through the regsvr32.exe stand-in beside this exe, its .NET assemblies through
 * the regasm.exe stand-in, laid with installutil.exe into a Windows folder of the run (WINDIR, unless set);
 * what they registered is printed after the registrations and after the unregistration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using InstallShield.Interop;
using Microsoft.Win32;
using Talrelor.Deployment.Core.MsiSupport;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.MsiSupport;
using Talrelor.Lib;

namespace CustomActionHost
{
    public static class Program
    {
        private const string UnifiKey = @"SOFTWARE\Talrelor\UNIFI";

        private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor");

        private static readonly string BagFile = Path.Combine(DataDir, "UNIFI", "TorraRiaPropertyBag.xml");

        /// <summary>Files of the driver package, relative to the install folder (written where InstallFiles would).</summary>
        private static readonly string[] PackageFiles =
        {
            "Instruments/InstrIDL.dll", "Instruments/Bin/bootrom.bin", "Instruments/Bin/ScriptHelper.dll",
            "Instruments/Bin/AcquityConsole.exe", "Instruments/Bin/AcquityServer.exe",
            "Instruments/Bin/Talrelor.Acquisition.Lib.RemoteStatusClient.dll", "Instruments/Bin/InstrumentManager.ocx",
            "Instruments/Bin/Instrument.dll", "Instruments/Bin/Instrument.Interop.dll"
        };

        /// <summary>The package's .NET assemblies, each with one COM class (class name, CLSID) for regasm.</summary>
        private static readonly Dictionary<string, string[]> PackageComAssemblies = new Dictionary<string, string[]>
        {
            { "Instruments/Bin/Instrument.Interop.dll", new[] { "Instrument.Interop.InstrumentControl", "8A3E5B21-4C6D-4F7A-9B1E-2D3C4B5A6F70" } },
            { "Instruments/Bin/Talrelor.Acquisition.Lib.RemoteStatusClient.dll", new[] { "Talrelor.Acquisition.Lib.RemoteStatusClient", "8A3E5B21-4C6D-4F7A-9B1E-2D3C4B5A6F71" } }
        };

        /// <summary>Base product files laid into the install folder; not listed with the files the actions leave.</summary>
        private static readonly HashSet<string> BaseProductFiles = new HashSet<string>();

        public static int Main()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")) && Type.GetType("Mono.Runtime") != null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "CustomActionHost-registry"));

            var root = Path.Combine(Path.GetTempPath(), "CustomActionHost-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var installDir = Path.Combine(root, "Install");
            var supportDir = Path.Combine(root, "SupportDir");
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NETSH_FIREWALL_RULES")))
                Environment.SetEnvironmentVariable("NETSH_FIREWALL_RULES", Path.Combine(root, "FirewallRules.xml"));
            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(supportDir);
            // Windows' .NET folder, where DotNetUtils finds installutil.exe and regasm.exe: the stand-ins from beside this exe.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINDIR")))
            {
                Environment.SetEnvironmentVariable("WINDIR", Path.Combine(root, "Windows"));
                foreach (var framework in new[] { "Framework", "Framework64" })
                {
                    var dir = Directory.CreateDirectory(Path.Combine(root, "Windows", "Microsoft.NET", framework, "v4.0.30319")).FullName;
                    foreach (var tool in new[] { "installutil.exe", "regasm.exe" })
                        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tool), Path.Combine(dir, tool));
                }
            }
            File.WriteAllText(Path.Combine(supportDir, "CleanupPreInstall.xml"), "<cleanup><files><file>Old.Instrument.dll</file></files></cleanup>");
            // The machine holds the base product in the install folder, as every driver install expects.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)
                .Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("Talrelor.Deployment.InstallUtil.exe")))
            {
                File.Copy(file, Path.Combine(installDir, Path.GetFileName(file)));
                BaseProductFiles.Add(Path.GetFileName(file));
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UnifiKey))
                key.SetValue("INSTALLDIR", installDir);

            var summaryLog = Path.Combine(DataDir, "Logs", "Installation", "InstallationSummary.log");
            var summaryStart = File.Exists(summaryLog) ? new FileInfo(summaryLog).Length : 0;

            RunSequences(new InstrumentActions(), installDir, supportDir, "EXAMPLE_PUMP", "{6F1C2D3E-1111-4A5B-9C8D-0123456789AB}");
            RunSequences(new FoundationInstrumentActions(), installDir, supportDir, "EXAMPLE_DETECTOR", "{6F1C2D3E-2222-4A5B-9C8D-0123456789AB}");

            Console.WriteLine("### Summary log lines of this run ({0})", summaryLog);
            if (File.Exists(summaryLog))
                using (var stream = new FileStream(summaryLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(summaryStart, SeekOrigin.Begin);
                    Console.WriteLine(new StreamReader(stream).ReadToEnd());
                }
            Console.WriteLine("Install folder left in {0}", root);
            return 0;
        }

        /// <summary>Install, rolled-back install, then uninstall of one driver package through one action class.</summary>
        private static void RunSequences(InstallShieldCustomActionBase actions, string installDir, string supportDir, string installType, string productCode)
        {
            var name = actions.GetType().Name;
            dynamic helpers = actions;
            var props = new Dictionary<string, string>
            {
                { "INSTALLDIR", installDir },
                { "INSTRUMENTS_DIR", Path.Combine(installDir, "Instruments") },
                { "INSTRUMENTS_BIN_DIR", Path.Combine(installDir, "Instruments", "Bin") },
                { "INSTALL_SUPPORT_DIR", Path.Combine(installDir, "InstallSupport") },
                { "SERVER_ROOT", Path.Combine(installDir, "Server") },
                { "SERVER_BIN_DIR", Path.Combine(installDir, "Server", "Bin") },
                { "HELP_ROOT_DIR", Path.Combine(installDir, "Help") },
                { "SUPPORTDIR", supportDir },
                { "SETUPEXEDIR", supportDir },
                { "INSTALL_TYPE", installType },
                { "INSTRUMENT", "Instruments" },
                { "INSTRUMENT_HOME", installType },
                { "INSTRUMENTDRIVER", "True" },
                { "ProductName", "Example " + installType + " Driver" },
                { "ProductCode", productCode },
                { "ProductVersion", "1.4.0.12" },
                { "BUILD_NUMBER", "1.4.0.12" },
                { "ProductLanguage", "1033" },
                { "UILevel", "2" },
                { "RUN_VIA_INSTALLUTIL", "TRUE" },
                { "PSEUDO_TRANS", "FALSE" }
            };
            var binDir = props["INSTRUMENTS_BIN_DIR"];

            Console.WriteLine("##### {0}: install", name);
            var h = Msi.OpenHandle(props);
            var deferred = Msi.OpenHandle(null, Msi.RunMode.Scheduled);
            Call(name, "DoPrerequisiteCheck", () => actions.DoPrerequisiteCheck(h));
            Call(name, "PrepCustomActions", () => actions.PrepCustomActions(h));
            Call(name, "OnBegin", () => actions.OnBegin(h));
            PrintSession(h, name);
            PrintPropertyBag();
            Call(name, "OnMoving", () => actions.OnMoving(deferred));
            foreach (var file in PackageFiles.Select(f => Path.Combine(installDir, f.Replace('/', Path.DirectorySeparatorChar))))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, installType + " package file");
            }
            foreach (var assembly in PackageComAssemblies)
                WriteComAssembly(Path.Combine(installDir, assembly.Key.Replace('/', Path.DirectorySeparatorChar)), assembly.Value[0], assembly.Value[1]);
            WriteManifest(Path.Combine(installDir, "IQ", installType + ".VFManifest"), installType);
            Call(name, "OnMoved", () => actions.OnMoved(deferred));
            // Entry points taking strings get no handle, so no installer log: their log goes to the console.
            Logger.Initialize(new ConsoleLogger());
            Call(name, "RegisterInstrumentServices", () => helpers.RegisterInstrumentServices("", "InstrumentManager.ocx", "Instrument.dll"));
            Call(name, "RegisterAssembly", () => helpers.RegisterAssembly("Instrument.Interop.dll"));
            Call(name, "RegisterRemoteStatusClient", () => helpers.RegisterRemoteStatusClient());
            PrintRegistrations(installDir);
            Call(name, "RenameBootrombin", () => helpers.RenameBootrombin(binDir));
            Call("installer", "RegisterProduct", () => RegisterProduct(Path.GetDirectoryName(installDir), productCode, props["ProductName"]));
            Call(name, "OnEndSuccess", () => actions.OnEndSuccess(h));
            PrintState(installDir, productCode, true);

            Console.WriteLine("##### {0}: install rolled back", name);
            h = Msi.OpenHandle(props);
            Call(name, "PrepCustomActions", () => actions.PrepCustomActions(h));
            Call(name, "OnBegin", () => actions.OnBegin(h));
            Call(name, "OnMovedRollback", () => actions.OnMovedRollback(Msi.OpenHandle(null, Msi.RunMode.Rollback)));
            Call(name, "OnEndError", () => actions.OnEndError(h));
            PrintState(installDir, productCode);

            Console.WriteLine("##### {0}: uninstall", name);
            props["REMOVE"] = "ALL";
            props["Installed"] = "1";
            h = Msi.OpenHandle(props);
            deferred = Msi.OpenHandle(null, Msi.RunMode.Scheduled);
            Call(name, "PrepCustomActions", () => actions.PrepCustomActions(h));
            Call(name, "OnBegin", () => actions.OnBegin(h));
            Logger.Initialize(new ConsoleLogger());
            Call(name, "UnregisterInstrumentServices", () => helpers.UnregisterInstrumentServices("", "InstrumentManager.ocx", "Instrument.dll"));
            PrintRegistrations(installDir);
            Call(name, "OnMoving", () => actions.OnMoving(deferred));
            Call(name, "OnMoved", () => actions.OnMoved(deferred));
            Logger.Initialize(new ConsoleLogger());
            Call(name, "CleanMSIDB", () => helpers.CleanMSIDB(productCode));
            Call(name, "OnEndSuccess", () => actions.OnEndSuccess(h));
            PrintState(installDir, productCode, true);
        }

        /// <summary>
        /// Registers the product as the installer does at the end of an install: builds its package
        /// with wixl and installs it through the msiexec.exe stand-in (found on PATH).
        /// </summary>
        private static void RegisterProduct(string root, string productCode, string productName)
        {
            var package = Path.Combine(root, productCode + ".msi");
            var wxs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverPackage.wxs");
            var upgradeCode = "{7" + productCode.Substring(2);
            foreach (var command in new[]
            {
                new[] { "wixl", string.Format("-D ProductCode={0} -D \"Name={1}\" -D Version=1.4.0.12 -D UpgradeCode={2} -o \"{3}\" \"{4}\"", productCode, productName, upgradeCode, package, wxs) },
                new[] { "msiexec.exe", "/i \"" + package + "\" /qn" }
            })
            {
                int rc = ProcessUtils.LaunchAppAndWait(command[0], command[1]);
                if (rc != 0)
                    throw new InvalidOperationException(command[0] + " exited with " + rc);
            }
        }

        /// <summary>Calls one entry point; a failure is printed as the installer would log the action failing.</summary>
        private static void Call(string className, string entryPoint, Action action)
        {
            Console.WriteLine("=== {0}.{1}", className, entryPoint);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("=== {0}.{1} FAILED: {2}: {3}", className, entryPoint, ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>A plain verify-files manifest for the package's bin folder, as the package installs it into IQ.</summary>
        private static void WriteManifest(string path, string installType)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XNamespace ns = "urn:www.talrelor.com/deployment";
            var files = new[] { "bootrom.bin", "Talrelor.Acquisition.Lib.RemoteStatusClient.dll", "AcquityServer.exe" }
                .Select(f => new XElement(ns + "fileDef", new XAttribute("name", f), new XAttribute("test", "3"),
                    new XElement(ns + "hash", "00"), new XElement(ns + "sourceDir", @"[INSTALLDIR_X86]\Instruments\Bin")));
            new XDocument(new XElement(ns + "verifyFilesManifest", new XAttribute("xmlver", "1"), new XAttribute("vfGenVersion", "1.0.0.0"), new XAttribute("installName", installType),
                new XAttribute("versionNumber", "1.4"), new XAttribute("installType", "InstrumentDriver"),
                new XElement(ns + "Folders", new XElement(ns + "folder", new XAttribute("name", @"[INSTALLDIR_X86]\Instruments\Bin"),
                    new XElement(ns + "Files", files))))).Save(path);
        }

        /// <summary>Writes a .NET assembly of the package with one public COM class (ComVisible, Guid), as regasm takes it.</summary>
        private static void WriteComAssembly(string path, string className, string clsid)
        {
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(path)) { Version = new Version(1, 4, 0, 12) };
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(path));
            var type = assembly.DefineDynamicModule(name.Name, Path.GetFileName(path)).DefineType(className, TypeAttributes.Public | TypeAttributes.Class);
            type.SetCustomAttribute(new CustomAttributeBuilder(typeof(ComVisibleAttribute).GetConstructor(new[] { typeof(bool) }), new object[] { true }));
            type.SetCustomAttribute(new CustomAttributeBuilder(typeof(GuidAttribute).GetConstructor(new[] { typeof(string) }), new object[] { clsid }));
            type.DefineDefaultConstructor(MethodAttributes.Public);
            type.CreateType();
            assembly.Save(Path.GetFileName(path));
        }

        /// <summary>Prints the DLLs the regsvr32 stand-in holds registered and the COM classes served from the install folder.</summary>
        private static void PrintRegistrations(string installDir)
        {
            Console.WriteLine("--- DLLs registered (regsvr32):");
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StandIns\regsvr32"))
                foreach (var dll in (key == null ? new string[0] : key.GetValueNames()).Where(v => v.StartsWith(installDir)).OrderBy(v => v))
                    Console.WriteLine("  " + dll.Substring(installDir.Length + 1));
            Console.WriteLine("--- COM classes registered (regasm):");
            using (var classes = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\CLSID"))
                foreach (var clsid in (classes == null ? new string[0] : classes.GetSubKeyNames()).OrderBy(c => c))
                    using (var server = classes.OpenSubKey(clsid + @"\InprocServer32"))
                    {
                        var codeBase = server == null ? null : server.GetValue("CodeBase") as string;
                        if (codeBase != null && new Uri(codeBase).LocalPath.StartsWith(installDir))
                            Console.WriteLine("  {0} {1} ({2})", clsid.ToUpperInvariant(), server.GetValue("Class"), new Uri(codeBase).LocalPath.Substring(installDir.Length + 1));
                    }
        }

        private static void PrintSession(int handle, string className)
        {
            var session = Msi.CustomActionHandle(handle);
            Console.WriteLine("--- session properties after PrepCustomActions:");
            foreach (var prop in new[] { "INCLUDE_SERVER_FEATURES", "PSEUDO_TRANS", "INSTRUMENTS_DIR", "INSTRUMENTS_BIN_DIR", "DB_ROOT", className + ".OnMoved" })
                Console.WriteLine("  {0} = {1}", prop, session.GetProperty(prop));
        }

        private static void PrintPropertyBag()
        {
            Console.WriteLine("--- property bag {0}:", BagFile);
            if (File.Exists(BagFile))
                foreach (var pair in XDocument.Load(BagFile).Descendants("KeysAndValues"))
                    Console.WriteLine("  {0} = {1}", (string)pair.Element("Key"), (string)pair.Element("Value"));
        }

        /// <summary>Prints the product's registration, the registry values, the IQ files (installation info, manifests) and the files the actions left.</summary>
        private static void PrintState(string installDir, string productCode, bool showIqFiles = false)
        {
            var code = Guid.Parse(productCode);
            bool uninstallKey;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode))
                uninstallKey = key != null;
            Console.WriteLine("--- product {0}: installed = {1}, version = {2}, upgrade code = {3}, Uninstall key = {4}", productCode,
                MsiUtil.IsProductInstalled(code), MsiUtil.GetProductVersion(code), MsiUtil.GetUpgradeCode(code).ToString("B").ToUpperInvariant(), uninstallKey);
            Console.WriteLine("--- HKLM\\{0}:", UnifiKey);
            using (var key = Registry.LocalMachine.OpenSubKey(UnifiKey))
                foreach (var value in key.GetValueNames())
                {
                    var data = key.GetValue(value);
                    Console.WriteLine("  {0} = {1}", value, data is string[] ? string.Join(", ", (string[])data) : data);
                }
            Console.WriteLine("--- property bag file present: {0}", File.Exists(BagFile));
            var rules = Environment.GetEnvironmentVariable("NETSH_FIREWALL_RULES");
            Console.WriteLine("--- firewall rules ({0}):", rules);
            if (File.Exists(rules))
                foreach (var rule in XDocument.Load(rules).Root.Elements("rule"))
                    Console.WriteLine("  " + string.Join(" ", rule.Attributes().Select(a => a.Name + "=" + a.Value)));
            foreach (var file in Directory.GetFiles(Path.Combine(installDir, "IQ")).Where(f => showIqFiles))
            {
                var text = File.ReadAllText(file);
                Console.WriteLine("--- {0}{1}:", file, text.TrimStart().StartsWith("<") ? "" : " (decrypted)");
                Console.WriteLine(text.TrimStart().StartsWith("<") ? text : Crypto.Decrypt(text));
            }
            Console.WriteLine("--- files in {0}:", installDir);
            foreach (var file in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories).Where(f => !BaseProductFiles.Contains(f.Substring(installDir.Length + 1))))
                Console.WriteLine("  " + file.Substring(installDir.Length + 1));
        }

        /// <summary>Log of the entry points called without a handle: the console, all levels.</summary>
        private class ConsoleLogger : IDeploymentLogger
        {
            public LogLevel Level { get; set; }

            public void Log(LogLevel level, string category, string message)
            {
                Console.WriteLine("LOG {0}: {1}", level, message);
            }

            public void WriteText(string message)
            {
                Console.WriteLine(message);
            }
        }
    }
}
