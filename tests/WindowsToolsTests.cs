/*
 * Starts the built Talrelor.Deployment.InstallUtil.exe and examples/CustomActionHost under Mono for the jobs
 * that go through the stand-ins of Windows' tools (stubs/installutil, regasm, regsvr32, cscript): Registrar's
 * service, assembly, counter and script-host jobs on the test data assembly tests/ExampleServiceHost (copied
 * into the working folder and named relatively), and the example's instrument-service registration.
 * installutil.exe and regasm.exe are laid into a Windows folder of the test's (WINDIR), cscript.exe is found on
 * PATH (this folder, where the build copies it).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// One working folder with its Windows folder per test; the keys the jobs write are removed before and after.
    /// </summary>
    public class WindowsToolsTests : IDisposable
    {
        /// <summary>
        /// Key that RegisterService writes for the test assembly's service; RemoveKeys clears it
        /// before and after each test.
        /// </summary>
        private const string Service = @"SYSTEM\CurrentControlSet\Services\SelralinServiceHost";
        /// <summary>
        /// Counter Names are read from this Performance subkey; RemoveKeys deletes the path
        /// Path.GetDirectoryName gives for it.
        /// </summary>
        private const string Category = @"SYSTEM\CurrentControlSet\Services\Example Host Counters\Performance";
        /// <summary>
        /// COM class and ProgID keys that RegisterAssembly writes for the class in
        /// ExampleServiceHost.exe.
        /// </summary>
        private const string Clsid = @"SOFTWARE\Classes\CLSID\{5C0F3A52-7D1E-4B8A-9E26-3F4D8B1C2A61}";
        private const string ProgId = @"SOFTWARE\Classes\Example.StatusClient";
        private static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(WindowsToolsTests).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder under the
        /// temp path.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "WindowsToolsTests-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<string, string> _environment;

        /// <summary>
        /// Unlike WindowsInstallerTests, these jobs share this process's registry; the constructor
        /// clears HKLM\SOFTWARE\Talrelor and any keys left by an earlier aborted run, so every
        /// assertion starts from none.
        /// </summary>
        public WindowsToolsTests()
        {
            TestRegistry.Reset();
            RemoveKeys();
            // Both the 32- and 64-bit framework folders get the tools, so a program that builds
            // either path from WINDIR finds a copy.
            foreach (string framework in new[] { "Framework", "Framework64" })
            {
                string net = Directory.CreateDirectory(Path.Combine(_dir, "Windows", "Microsoft.NET", framework, "v4.0.30319")).FullName;
                foreach (string tool in new[] { "installutil.exe", "regasm.exe" })
                    File.Copy(Path.Combine(Bin, tool), Path.Combine(net, tool));
            }
            // Copied into the working folder so that jobs can name it relatively; the tests then
            // check that the registrations hold its absolute path in _dir.
            File.Copy(Path.Combine(Bin, "ExampleServiceHost.exe"), Path.Combine(_dir, "ExampleServiceHost.exe"));
            _environment = new Dictionary<string, string>
            {
                { "WINDIR", Path.Combine(_dir, "Windows") }, { "PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") }
            };
        }

        public void Dispose()
        {
            RemoveKeys();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// DeleteSubKeyTree with false does not throw for an absent key, so the same call serves
        /// the constructor and Dispose.
        /// </summary>
        private static void RemoveKeys()
        {
            // Removes the service key, the service's event log source under Application, the
            // counter key, and both COM keys.
            foreach (string key in new[] { Service, @"SYSTEM\CurrentControlSet\Services\EventLog\Application\SelralinServiceHost", Path.GetDirectoryName(Category), Clsid, ProgId })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        /// <summary>Runs the program in the working folder; it must end with 0 and report no failure.</summary>
        private string Run(params string[] args)
        {
            string output;
            Assert.Equal(0, ProgramRun.Start(Path.Combine(Bin, "Talrelor.Deployment.InstallUtil.exe"), _dir, _environment, out output, args));
            // A job that reports a failure but still exits 0 fails the test here too.
            Assert.DoesNotContain("Failed", output);
            return output;
        }

        /// <summary>
        /// Gives null when the key itself is gone, so Assert.Null holds after a whole key is
        /// deleted as well as after a value is removed.
        /// </summary>
        private static object Value(string key, string name)
        {
            using (RegistryKey opened = Registry.LocalMachine.OpenSubKey(key))
                return opened == null ? null : opened.GetValue(name);
        }

        [Fact]
        public void RegisterService_AppControllerStartsIt_UnregisterServiceRemovesIt()
        {
            Run("Registrar", "RegisterService", "ExampleServiceHost.exe");
            Assert.Equal("Example Service Host", Value(Service, "DisplayName"));
            // 2 is the Windows service start type for automatic start.
            Assert.Equal(2, Value(Service, "Start"));
            Assert.Equal("\"" + Path.Combine(_dir, "ExampleServiceHost.exe") + "\"", Value(Service, "ImagePath"));

            Assert.Contains("Started service: SelralinServiceHost", Run("AppController", "start"));
            // 4 is the value StandInsJobsTests also expects after AppController start.
            Assert.Equal(4, Value(Service, "StandInState"));

            Run("Registrar", "UnregisterService", "ExampleServiceHost.exe");
            Assert.Null(Value(Service, "DisplayName"));
            // Unregistering a service that is already gone must still exit 0 and report no
            // failure.
            Run("Registrar", "UnregisterService", "ExampleServiceHost.exe");
        }

        [Fact]
        public void RegisterAssembly_WritesTheComClass_UnregisterAssemblyRemovesIt()
        {
            Run("Registrar", "RegisterAssembly", "ExampleServiceHost.exe");
            Assert.Equal("mscoree.dll", Value(Clsid + @"\InprocServer32", ""));
            Assert.Equal("ExampleServiceHost.StatusClient", Value(Clsid + @"\InprocServer32", "Class"));
            // CodeBase is the file URI of the copy in the working folder, not of the build
            // folder's original.
            Assert.Equal(new Uri(Path.Combine(_dir, "ExampleServiceHost.exe")).AbsoluteUri, Value(Clsid + @"\InprocServer32", "CodeBase"));
            Assert.Equal("{5C0F3A52-7D1E-4B8A-9E26-3F4D8B1C2A61}", Value(ProgId + @"\CLSID", ""));

            Run("Registrar", "UnregisterAssembly", "ExampleServiceHost.exe");
            // Reading the default value of the deleted keys gives null through Value's missing-key
            // branch.
            Assert.Null(Value(Clsid, ""));
            Assert.Null(Value(ProgId, ""));
        }

        [Fact]
        public void RegisterPerfCounters_CreatesTheExportedCategory_UnregisterPerfCountersDeletesIt()
        {
            // Only the first project carries PerfCounter="true"; Other.dll does not exist in the
            // working folder, and the run must still report no failure.
            File.WriteAllText(Path.Combine(_dir, "exports.xml"), "<ProjectGroups><ProjectGroup><Exports><Project PerfCounter=\"true\">"
                + "<File>ExampleServiceHost.exe</File></Project><Project><File>Other.dll</File></Project></Exports></ProjectGroup></ProjectGroups>");

            Run("Registrar", "RegisterPerfCounters", "exports.xml", ".");
            // The category is created with exactly these two counters, in this order.
            Assert.Equal(new[] { "Requests", "Requests/sec" }, (string[])Value(Category, "Counter Names"));

            Run("Registrar", "UnregisterPerfCounters", "exports.xml", ".");
            Assert.Null(Value(Category, "Counter Names"));
        }

        [Fact]
        public void SetScriptHost_SetsTheDefaultVerbOfScriptFiles_RefusesAnotherHost()
        {
            const string shell = @"SOFTWARE\Classes\VBSFile\Shell";
            // The default value of the Shell key is the default verb: wscript sets Open and
            // cscript sets Open2.
            Run("Registrar", "SetScriptHost", "wscript");
            Assert.Equal("Open", Value(shell, ""));
            Run("Registrar", "SetScriptHost", "cscript");
            Assert.Equal("Open2", Value(shell, ""));

            string output;
            // Started directly rather than through Run, because the refusal prints failure text;
            // its exit code is not checked.
            ProgramRun.Start(Path.Combine(Bin, "Talrelor.Deployment.InstallUtil.exe"), _dir, _environment, out output, "Registrar", "SetScriptHost", "notepad");
            Assert.Contains("Invalid script host", output);
            // The refused host leaves the verb that cscript set.
            Assert.Equal("Open2", Value(shell, ""));
        }

        [Fact]
        public void CustomActionHost_RegistersTheInstrumentServicesThroughRegsvr32_AndUnregistersThem()
        {
            string output;
            // Only a registry under _dir is passed, so the example writes its registrations apart
            // from this process's registry.
            Assert.Equal(0, ProgramRun.StartExample(_dir, new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Path.Combine(_dir, "registry") } }, out output));

            // The expected text is joined with Environment.NewLine to match the example's lines on
            // whatever platform runs the tests.
            string n = Environment.NewLine, install = ProgramRun.Section(output, "##### InstrumentActions: install"), uninstall = ProgramRun.Section(output, "##### InstrumentActions: uninstall");
            // regsvr32 entries come first, then each regasm class with its CLSID, class name and
            // relative path.
            Assert.Contains("--- DLLs registered (regsvr32):" + n + "  Instruments/Bin/Instrument.dll" + n + "  Instruments/Bin/InstrumentManager.ocx" + n
                + "  Instruments/Bin/ScriptHelper.dll" + n + "  Instruments/InstrIDL.dll" + n + "--- COM classes registered (regasm):" + n
                + "  {8A3E5B21-4C6D-4F7A-9B1E-2D3C4B5A6F70} Instrument.Interop.InstrumentControl (Instruments/Bin/Instrument.Interop.dll)" + n
                + "  {8A3E5B21-4C6D-4F7A-9B1E-2D3C4B5A6F71} Talrelor.Acquisition.Lib.RemoteStatusClient (Instruments/Bin/Talrelor.Acquisition.Lib.RemoteStatusClient.dll)", install);
            // Both headings follow each other directly, so after uninstall neither list holds an
            // entry.
            Assert.Contains("--- DLLs registered (regsvr32):" + n + "--- COM classes registered (regasm):", uninstall);
        }
    }
}
