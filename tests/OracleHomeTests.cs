/*
 * The Database jobs on the Oracle home itself (ListHomes, MaintainListenerLogs, Uninstall, Cleanup),
 * each through the built program under Mono, against an Oracle home made by OracleHome with the
 * lsnrctl, oradim and deinstall stand-ins of stubs/oracle in it. The home's path is upper case
 * from the file system's root (Uninstall upper-cases it), and the runs set the Windows variables
 * the code reads (Path, ALLUSERSPROFILE) and put the taskkill stand-in on PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Talrelor.Tests
{
    [Collection("Registry")]
    public class OracleHomeTests : IDisposable
    {
        const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\OracleServiceUNIFI";
        const string RebootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";

        readonly string root = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "ORACLEHOMETESTS-" + Guid.NewGuid().ToString("N").ToUpperInvariant());
        readonly string home;

        public OracleHomeTests()
        {
            Directory.CreateDirectory(root);
            TestRegistry.Reset(Path.Combine(root, "UNIFI"));
            home = OracleHome.Create(root, new Dictionary<string, long>(), "KEY_UNIFI12C", "version 12.2.0.1.0", "sid UNIFI", "status OPEN");
            // the home's name, which deinstall's response file is named after; the instance's service
            SetValue(@"SOFTWARE\ORACLE\KEY_UNIFI12C", "ORACLE_HOME_NAME", "UNIFI12c");
            SetValue(ServiceKey, "StandInName", "OracleServiceUNIFI");
            // Message Queuing, whose queues Cleanup deletes
            SetValue(@"SYSTEM\CurrentControlSet\Services\MSMQ", "StandInName", "MSMQ");
            Directory.CreateDirectory(Path.Combine(root, "msmq"));
        }

        public void Dispose()
        {
            foreach (var key in new[] { @"SOFTWARE\ORACLE", @"SOFTWARE\Wow6432Node\ORACLE", ServiceKey, @"SYSTEM\CurrentControlSet\Services\MSMQ", RebootKey })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Directory.Delete(root, true);
        }

        static void SetValue(string keyName, string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(name, value);
                key.Flush();
            }
        }

        static bool KeyExists(string keyName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyName))
                return key != null;
        }

        /// <summary>Runs Talrelor.Deployment.InstallUtil.exe in the test's folder with the Windows variables set; gives its exit code and output.</summary>
        int InstallUtil(string input, out string output, params string[] args)
        {
            string built = Path.GetDirectoryName(new Uri(typeof(OracleHomeTests).Assembly.CodeBase).LocalPath);
            var environment = new Dictionary<string, string>
            {
                { "Path", "/usr/bin:/bin" }, { "ALLUSERSPROFILE", Path.Combine(root, "ProgramData") },
                { "MSMQ_STANDIN_ROOT", Path.Combine(root, "msmq") }, { "TMPDIR", root },
                { "PATH", Path.Combine(built, "..", "..", "..", "..", "stubs", "taskkill") + ":" + Environment.GetEnvironmentVariable("PATH") }
            };
            return ProgramRun.Start(Path.Combine(built, "Talrelor.Deployment.InstallUtil.exe"), root, environment, input, out output, args);
        }

        [Fact]
        public void ListHomes_PrintsEachHomeOnceWithoutTraces()
        {
            // the same home under a second key, and a 32-bit client home
            SetValue(@"SOFTWARE\ORACLE\KEY_UNIFI", "ORACLE_HOME", home);
            string client = Path.Combine(root, "CLIENT");
            SetValue(@"SOFTWARE\Wow6432Node\ORACLE\KEY_OraClient12Home1", "ORACLE_HOME", client);
            string output;
            Assert.Equal(0, InstallUtil(null, out output, "Database", "ListHomes"));
            var lines = output.Split('\n').Select(l => l.Trim()).ToList();
            Assert.Equal(1, lines.Count(l => l == home));
            Assert.Equal(1, lines.Count(l => l == client));
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void MaintainListenerLogs_ZipsTheTraceLogDeletesOldZipsAndTurnsLoggingBackOn_RefusesADayCountThatIsNoNumber()
        {
            string trace = Path.Combine(home, "diag", "tnslsnr", Environment.MachineName.ToLowerInvariant(), "listener", "trace");
            Directory.CreateDirectory(trace);
            File.WriteAllText(Path.Combine(trace, "listener.log"), "18-DEC-2026 10:00:00 * service_update * UNIFI * 0\n");
            string old = Path.Combine(trace, "listener-2026-10-01_000000Z.zip"), recent = Path.Combine(trace, "listener-2026-12-10_000000Z.zip");
            File.WriteAllText(old, string.Empty);
            File.WriteAllText(recent, string.Empty);
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-8));

            string output;
            Assert.Equal(-1, InstallUtil(null, out output, "Database", "MaintainListenerLogs", "abc"));
            Assert.True(File.Exists(Path.Combine(trace, "listener.log")));

            Assert.Equal(0, InstallUtil(null, out output, "Database", "MaintainListenerLogs", "30"));
            Assert.Contains("Listener trace log renamed and zipped to: listener-", output);
            Assert.False(File.Exists(Path.Combine(trace, "listener.log")));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            var zip = Directory.GetFiles(trace, "listener-*.zip").Single(f => f != recent);
            // the renamed log is the archive's entry
            Assert.Contains(Path.GetFileNameWithoutExtension(zip) + ".log", Encoding.ASCII.GetString(File.ReadAllBytes(zip)));
            Assert.Equal("ON", File.ReadAllText(Path.Combine(home, "network", "admin", "lsnrctl.status")));
        }

        [Fact]
        public void Uninstall_No_KeepsOracle_Yes_RemovesTheHomeItsKeysAndTheInstanceService()
        {
            string output;
            Assert.Equal(0, InstallUtil(null, out output, "Registrar", "RegisterInstall", "WORKSTATION"));

            Assert.Equal(0, InstallUtil("no\n", out output, "Database", "Uninstall"));
            Assert.Contains("Remove aborted.  Oracle will not be removed.", output);
            Assert.True(Directory.Exists(home));

            Assert.Equal(0, InstallUtil("yes\n", out output, "Database", "Uninstall"));
            Assert.Contains("---- Delete Oracle successful", output);
            Assert.False(Directory.Exists(home));
            Assert.False(KeyExists(@"SOFTWARE\ORACLE\KEY_UNIFI12C"));
            Assert.False(KeyExists(@"SOFTWARE\Talrelor\UNIFI\Db"));
            Assert.False(KeyExists(ServiceKey));
        }

        [Fact]
        public void Cleanup_RefusedWhileARebootIsPending_ElseRemovesTheOracleHomeAndTheProduct()
        {
            SetValue(RebootKey, "Pending", "1");
            string output;
            InstallUtil(null, out output, "Database", "Cleanup");
            Assert.Contains("A pending reboot has been detected.", output);
            Assert.True(Directory.Exists(home));

            Registry.LocalMachine.DeleteSubKeyTree(RebootKey);
            Directory.CreateDirectory(Path.Combine(root, "UNIFI"));
            // With no installation registered the home is not deinstalled: oradim deletes the
            // instance, and the home's folder is deleted after it.
            Assert.Equal(0, InstallUtil(null, out output, "Database", "Cleanup"));
            Assert.False(Directory.Exists(home));
            Assert.False(Directory.Exists(Path.Combine(root, "UNIFI")));
            Assert.False(KeyExists(ServiceKey));
            Assert.False(KeyExists(@"SOFTWARE\ORACLE\KEY_UNIFI12C"));
        }
    }
}
