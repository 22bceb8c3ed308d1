/*
 * Starts the built Talrelor.Deployment.InstallUtil.exe (under Mono: mono <exe>, MONO_IOMAP=all)
 * for the jobs that run against the Windows stand-ins under stubs/: AppController start and stop
 * on two made-up services (keys under HKLM\SYSTEM\CurrentControlSet\Services in the emulated
 * registry the program shares with this process), and MSMQ list and deleteAll on made-up queues
 * (folders under a temporary MSMQ_STANDIN_ROOT), and VerifyFiles run on the made-up installation
 * of tests/IQData, whose saved result carries the device information the WMI stand-in gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// One temporary queue root per test; the made-up service keys are removed afterwards.
    /// </summary>
    public class StandInsJobsTests : IDisposable
    {
        private const string Services = @"SYSTEM\CurrentControlSet\Services\";
        private readonly string _dir;
        private readonly string[] _services = { "SelralinServiceHost", "Talrelor Metrics Publisher", "MSMQ" };

        public StandInsJobsTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "StandInsJobsTests-registry"));
            _dir = Path.Combine(Path.GetTempPath(), "StandInsJobsTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_dir, "msmq", "private$"));
            foreach (string name in _services)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Services + name))
                {
                    key.SetValue("StandInName", name);
                    key.SetValue("Start", 3);
                    key.SetValue("StandInState", 1);
                    key.Flush();
                }
            }
        }

        public void Dispose()
        {
            foreach (string name in _services)
                Registry.LocalMachine.DeleteSubKeyTree(Services + name, false);
            Directory.Delete(_dir, true);
        }

        /// <summary>Runs the program in the working folder; gives its console output.</summary>
        private string Run(params string[] args)
        {
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandInsJobsTests).Assembly.CodeBase).LocalPath), "Talrelor.Deployment.InstallUtil.exe");
            string output;
            int exitCode = ProgramRun.Start(exe, _dir, new Dictionary<string, string> { { "MSMQ_STANDIN_ROOT", Path.Combine(_dir, "msmq") } }, out output, args);
            Assert.True(exitCode == 0, output);
            return output;
        }

        /// <summary>The run state the program left in a service's key.</summary>
        private static int State(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name))
            {
                return (int)key.GetValue("StandInState");
            }
        }

        [Fact]
        public void AppController_StartThenStop_StartsAndStopsTheInstalledServices()
        {
            string output = Run("AppController", "start");

            Assert.Contains("Started service: SelralinServiceHost", output);
            Assert.Contains("Started service: Talrelor Metrics Publisher", output);
            Assert.Equal(4, State("SelralinServiceHost"));
            Assert.Equal(4, State("Talrelor Metrics Publisher"));
            Assert.Equal(1, State("MSMQ"));

            Run("AppController", "stop");

            Assert.Equal(1, State("SelralinServiceHost"));
            Assert.Equal(1, State("Talrelor Metrics Publisher"));
        }

        [Fact]
        public void Msmq_ListThenDeleteAll_TouchesOnlyTheApplicationsQueues()
        {
            foreach (string queue in new[] { "talrelor.lib.logger", "eventqueue", "otherqueue" })
                Directory.CreateDirectory(Path.Combine(_dir, "msmq", "private$", queue));
            File.WriteAllText(Path.Combine(_dir, "msmq", "private$", "eventqueue", "00000000000000000001.msg"), "<message />");

            string output = Run("MSMQ", "list");

            Assert.Contains(@".\private$\talrelor.lib.logger", output);
            Assert.Contains(@".\private$\eventqueue", output);
            Assert.DoesNotContain("otherqueue", output);

            output = Run("MSMQ", "deleteAll");

            Assert.Contains("Started service: MSMQ", output);
            Assert.Contains(@"Deleted Queue: .\private$\eventqueue", output);
            Assert.Equal(new[] { "otherqueue" }, Directory.GetDirectories(Path.Combine(_dir, "msmq", "private$")).Select(Path.GetFileName));
            // MSMQ was started for the deletion and stopped again.
            Assert.Equal(1, State("MSMQ"));
        }

        [Fact]
        public void VerifyFiles_Run_SavesTheResultWithThisMachinesDeviceInformation()
        {
            string iq = Path.Combine(_dir, "inst", "IQ");
            Directory.CreateDirectory(Path.Combine(_dir, "inst", "bin"));
            File.WriteAllText(Path.Combine(_dir, "inst", "bin", "a.dll"), "alpha");
            foreach (string name in new[] { "Talrelor.InstallationInfo.xml", "WORKSTATION.VFManifest" })
                File.Copy(DataFile(name), Path.Combine(Directory.CreateDirectory(iq).FullName, name));
            TestRegistry.Reset(Path.Combine(_dir, "inst"));
            Run("VerifyFiles", "run");

            string result = Talrelor.Lib.Crypto.Decrypt(File.ReadAllText(Directory.GetFiles(iq, "*.VFResult").Single()));
            Assert.Contains("Verify files failed: 1 of 3 files passed.", result);
            Assert.Contains("<deviceMetaData name=\"" + Environment.MachineName + "\"", result);
        }

        private static string DataFile(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "IQData", name);
        }
    }
}
