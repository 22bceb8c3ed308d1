/*
 * Starts the built Talrelor.Deployment.InstallUtil.exe (under Mono: mono <exe>, MONO_IOMAP=all) for
 * the jobs that reach the local accounts and the licence server: UserAdmin CreateUserAndGroup (run
 * twice) then RemoveAll, on the accounts the System.DirectoryServices stand-in keeps in the emulated
 * registry; Database HasBaseLicense and UserAdmin Validate, which the licence server stand-in
 * (stubs/Talrelor.Security.Server) refuses. Credentials for Validate are encrypted with the
 * project's own Crypto.Encrypt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Talrelor.Lib;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>One temporary installation folder per test; the stand-in's accounts are cleared first.</summary>
    public class UserAdminTests : IDisposable
    {
        private const string Accounts = @"SOFTWARE\DirectoryServicesStandIn";
        private readonly string _bin = Path.GetDirectoryName(new Uri(typeof(UserAdminTests).Assembly.CodeBase).LocalPath);
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "UserAdminTests-" + Guid.NewGuid().ToString("N"));

        public UserAdminTests()
        {
            TestRegistry.Reset(_dir);
            Registry.LocalMachine.DeleteSubKeyTree(Accounts, false);
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>Runs the program in the given folder; gives its exit code and output.</summary>
        private int Run(string workDir, out string output, params string[] args)
        {
            return ProgramRun.Start(Path.Combine(_bin, "Talrelor.Deployment.InstallUtil.exe"), workDir, new Dictionary<string, string>(), out output, args);
        }

        private static object Value(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        [Fact]
        public void CreateUserAndGroup_TwiceThenRemoveAll_AccountsAppearOnceAndGo()
        {
            string output;
            Assert.Equal(0, Run(_dir, out output, "UserAdmin", "CreateUserAndGroup"));
            Assert.Equal(0, Run(_dir, out output, "UserAdmin", "CreateUserAndGroup"));

            Assert.Contains("Local user (UnifiUser) deleted.", output);
            Assert.Contains("already a member of the group", output);
            Assert.Equal(0x10000, Value(Accounts + @"\Users\unifiuser", "UserFlags"));
            Assert.Equal(new[] { "WinNT://NT AUTHORITY/SYSTEM", "WinNT://NT AUTHORITY/SERVICE", "WinNT://NT AUTHORITY/INTERACTIVE", "WinNT://" + Environment.MachineName + "/UnifiUser" },
                (string[])Value(Accounts + @"\Groups\unifioperators", "StandInMembers"));
            Assert.NotEmpty(Crypto.Decrypt((string)Value(@"SOFTWARE\Talrelor\UNIFI\Db", "UUP")));

            Assert.Equal(0, Run(_dir, out output, "UserAdmin", "RemoveAll"));

            Assert.Null(Value(Accounts + @"\Users\unifiuser", "StandInName"));
            Assert.Null(Value(Accounts + @"\Groups\unifioperators", "StandInName"));
        }

        [Fact]
        public void HasBaseLicense_FromTheProgramsFolder_IsRefused()
        {
            string output;
            Assert.Equal(0, Run(_bin, out output, "Database", "HasBaseLicense"));

            Assert.Contains("(BASELICENSE=False)", output);
        }

        [Fact]
        public void Validate_PlainNameOrEncryptedCredentials_IsRefused()
        {
            string bin = Directory.CreateDirectory(Path.Combine(_dir, "server", "bin")).FullName;
            foreach (string name in new[] { "Talrelor.Security.Server.dll", "Talrelor.Models.All.dll" })
                File.Copy(Path.Combine(_bin, name), Path.Combine(bin, name));
            string output;
            Assert.Equal(0, Run(_dir, out output, "Registrar", "SetVersion", "1.8.0.0", "test"));

            Assert.Equal(0, Run(_dir, out output, "UserAdmin", "Validate", "/user=admin", "/pass=" + Crypto.Encrypt("secret")));
            Assert.Contains("Username must be encrypted", output);

            Assert.Equal(-1, Run(_dir, out output, "UserAdmin", "Validate", "/user=" + Crypto.Encrypt("admin"), "/pass=" + Crypto.Encrypt("secret")));
            Assert.Contains("SecLoginLicenseException: Login of 'admin' refused: it needs a login licence", output);
        }
    }
}
