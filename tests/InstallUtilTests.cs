/*
 * Starts the built Talrelor.Deployment.InstallUtil.exe as the README does (under Mono: mono <exe>,
 * MONO_IOMAP=all) in a temporary working folder, with relative paths because the program's Args
 * takes any token starting with / as a switch. Covers the usage listing, a wrong argument count,
 * and one job each of Compression, VerifyFiles and VerifyKitTools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// One temporary working folder (with its own emulated registry) per test.
    /// </summary>
    public class InstallUtilTests : IDisposable
    {
        private readonly string _dir;

        public InstallUtilTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "InstallUtilTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>Runs the program in the working folder; gives its exit code (as a signed byte, so -1 on Linux and Windows alike) and its console output.</summary>
        private int Run(out string output, params string[] args)
        {
            // CodeBase: the test runner may run a shadow copy of this assembly, without the program beside it.
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(InstallUtilTests).Assembly.CodeBase).LocalPath), "Talrelor.Deployment.InstallUtil.exe");
            return ProgramRun.Start(exe, _dir, new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Path.Combine(_dir, "registry") } }, out output, args);
        }

        private string WriteFile(string relativePath, string text)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static string DataFile(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "InstallUtilData", name);
        }

        [Fact]
        public void NoArguments_PrintsBannerAndEveryCommand_ExitsMinusOne()
        {
            string output;
            Assert.Equal(-1, Run(out output));

            Assert.Contains("Talrelor UNIFI Installation Utility", output);
            foreach (var name in new[] { "AppController", "Compression", "Database", "DisasterRecovery", "Upgrade", "Registrar", "MSMQ",
                                         "Package", "Prereqs", "ConfigEditor", "UserAdmin", "Validation", "VerifyFiles", "VerifyKitTools" })
                Assert.Contains(" " + name + " ", output);
        }

        [Fact]
        public void WrongArgumentCount_PrintsThatCommandsUsage_ExitsMinusOne()
        {
            string output;
            Assert.Equal(-1, Run(out output, "Compression", "Pack", "a.zip"));

            Assert.Contains("Compression Pack <archiveFile> <folder>", output);
        }

        [Fact]
        public void Compression_PackThenUnpack_GivesBackTheFolder()
        {
            WriteFile("data/a.txt", "alpha");
            WriteFile("data/b.txt", "beta");
            WriteFile("data/sub/c.txt", "gamma");
            string output;

            Assert.Equal(0, Run(out output, "Compression", "Pack", "data.zip", "data"));
            Assert.Equal(0, Run(out output, "Compression", "Unpack", "data.zip", "out"));

            foreach (var file in new[] { "a.txt", "b.txt", Path.Combine("sub", "c.txt") })
                Assert.Equal(File.ReadAllText(Path.Combine(_dir, "data", file)), File.ReadAllText(Path.Combine(_dir, "out", "data", file)));
        }

        [Fact]
        public void Compression_Unpack_RefusesEntryOutsideTargetFolder()
        {
            // outside.zip holds one entry, ../evil.txt.
            File.Copy(DataFile("outside.zip"), Path.Combine(_dir, "outside.zip"));
            string output;

            Assert.Equal(-1, Run(out output, "Compression", "Unpack", "outside.zip", "out"));

            Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
        }

        [Fact]
        public void Compression_Unpack_CreatesSubfoldersThatHaveNoEntryOfTheirOwn()
        {
            // nodirs.zip holds a.txt and sub/c.txt only, with no entry for sub/.
            File.Copy(DataFile("nodirs.zip"), Path.Combine(_dir, "nodirs.zip"));
            string output;

            Assert.Equal(0, Run(out output, "Compression", "Unpack", "nodirs.zip", "out"));

            Assert.Equal("gamma", File.ReadAllText(Path.Combine(_dir, "out", "sub", "c.txt")));
        }

        [Fact]
        public void VerifyFiles_CheckSum_PrintsTheFilesMd5()
        {
            WriteFile("a.dll", "alpha");
            string md5;
            using (var hash = MD5.Create())
                md5 = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(Path.Combine(_dir, "a.dll")))).Replace("-", "");
            string output;

            Assert.Equal(0, Run(out output, "VerifyFiles", "CheckSum", "a.dll"));

            Assert.Contains("CheckSum='" + md5 + "'", output, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void VerifyKitTools_ListsChangedFileInOutputFile_ExitsMinusOne()
        {
            WriteFile("current/a.exe", "same");
            WriteFile("current/b.exe", "new");
            WriteFile("saved/a.exe", "same");
            WriteFile("saved/b.exe", "old");
            string output;

            Assert.Equal(-1, Run(out output, "VerifyKitTools", "current", "saved", "changed.txt"));

            Assert.Equal("b.exe; ", File.ReadAllText(Path.Combine(_dir, "changed.txt")).Trim('\r', '\n'));
        }
    }
}
