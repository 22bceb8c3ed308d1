/*
 * Drives the three IQ jobs of 006 (verify files, prerequisite checks, manifest hotfix/refresh/catalog)
 * on made-up files: a temporary install folder named by INSTALLDIR in the (Mono-emulated) registry,
 * with the hand-written plain manifest, registration, prerequisite and hotfix files of tests/IQData.
 * Needs MONO_IOMAP=all under Mono, since the manifests name folders with backslashes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ;
using Talrelor.Deployment.IQ.Exceptions;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Models;
using Xunit;
using LogLevel = Talrelor.Deployment.Lib.LogLevel;

namespace Talrelor.Tests
{
    /// <summary>
    /// One temporary installation per test; INSTALLDIR is put back afterwards.
    /// </summary>
    public class IQTests : IDisposable
    {
        private readonly string _root;
        private readonly string _installDir;
        private readonly string _iqPath;

        public IQTests()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test instance gets a
            // folder of its own and parallel or repeated runs never share files.
            _root = Path.Combine(Path.GetTempPath(), "IQTests-" + Guid.NewGuid().ToString("N"));
            _installDir = Path.Combine(_root, "inst");
            // The IQ folder under the install folder holds the installation info, the manifest and
            // the result files that VerifyFiles saves, which the tests look for there.
            _iqPath = Path.Combine(_installDir, "IQ");
            // CreateDirectory also creates _root and _installDir on the way, so only the bin
            // folder needs its own call below.
            Directory.CreateDirectory(_iqPath);
            Directory.CreateDirectory(Path.Combine(_installDir, "bin"));
            // Only a.dll and b.dll are written and c.dll never is; the VerifyFiles test expects
            // this layout to give Pass, Changed and NotFound for these three names.
            File.WriteAllText(Path.Combine(_installDir, "bin", "a.dll"), "alpha");
            File.WriteAllText(Path.Combine(_installDir, "bin", "b.dll"), "beta");
            File.Copy(DataFile("Talrelor.InstallationInfo.xml"), Path.Combine(_iqPath, "Talrelor.InstallationInfo.xml"));
            File.Copy(DataFile("WORKSTATION.VFManifest"), ManifestPath);
            TestRegistry.Reset(_installDir);
        }

        /// <summary>
        /// The recursive delete removes the install folder and also every extra file the tests
        /// write under _root, such as hotfix, catalog and prerequisite files.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Tests rewrite this file before running IQ, so they read it back through this one path.
        /// </summary>
        private string ManifestPath
        {
            get { return Path.Combine(_iqPath, "WORKSTATION.VFManifest"); }
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time with the path of this source file, so data
        /// is read from the IQData folder beside the source and not from the build output.
        /// </summary>
        private static string DataFile(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "IQData", name);
        }

        [Fact]
        public void VerifyFiles_FindsManifestUnderInstallDir_FailsChangedAndMissingFiles_SavesEncryptedResult()
        {
            var iq = new InstallationQualification();

            // No manifest path is passed; the assertions only hold if the manifest is found
            // through INSTALLDIR.
            VFResult result = iq.ExecuteVerifyFilesAnalysis("IQTests", null);

            // The overall status is Error because one file is Changed and one is NotFound, even
            // though a.dll passes.
            Assert.Equal(VFStatus.Error, result.Status);
            // Single() requires exactly one folder result, and ToDictionary throws if a file name
            // appears twice.
            var files = result.Results.Single().Files.ToDictionary(f => f.Name, f => f.Status);
            Assert.Equal(VFFileResult.FileStatus.Pass, files["a.dll"]);
            Assert.Equal(VFFileResult.FileStatus.Changed, files["b.dll"]);
            Assert.Equal(VFFileResult.FileStatus.NotFound, files["c.dll"]);

            // Single() requires that exactly one .VFResult file was written into the IQ folder.
            string saved = Directory.GetFiles(_iqPath, "*.VFResult").Single();
            // The saved text must not contain the result's element name in plain form.
            Assert.DoesNotContain("verifyFilesResult", File.ReadAllText(saved));
            // Reading the saved result back must give the same summary, so the saved form
            // round-trips.
            Assert.Equal(result.Summary, iq.GetVerifyFilesResults().Summary);
        }

        [Fact]
        public void VerifyFiles_DateTest_FailsFileWrittenAfterTheRecordedTime()
        {
            // The recorded time is one hour before now, while a.dll was written in the constructor
            // after that time; the date test therefore sees a newer file and reports Changed.
            string recorded = Talrelor.Lib.SelralinDateTime.FromFileTimeUtc(DateTime.UtcNow.AddHours(-1).ToFileTimeUtc()).ToString();
            // Replace only takes effect if this exact opening tag is in the data file; otherwise
            // the manifest stays unchanged and the assertion fails.
            File.WriteAllText(ManifestPath, File.ReadAllText(ManifestPath).Replace("<fileDef name=\"a.dll\" test=\"3\">",
                "<fileDef name=\"a.dll\" test=\"7\"><modDttm>" + recorded + "</modDttm>"));

            VFResult result = new InstallationQualification().ExecuteVerifyFilesAnalysis("IQTests", null);

            Assert.Equal(VFFileResult.FileStatus.Changed, result.Results.Single().Files.Single(f => f.Name == "a.dll").Status);
        }

        [Fact]
        public void PrereqChecks_RunsEachNamedCheck_FailsMissingKey_WarnSeverityTurnsFailIntoWarn()
        {
            // ToList forces the whole sequence to run, and the order of results follows the checks
            // in Prerequisites.xml.
            var results = PrereqRunner.RunPrereqChecks("IQTests", DataFile("Prerequisites.xml"), LogLevel.Info).ToList();

            Assert.Equal(new[] { PrereqCheckResult.Pass, PrereqCheckResult.Fail, PrereqCheckResult.Warn, PrereqCheckResult.Fail },
                         results.Select(r => r.Result).ToArray());
            // Every result, whether it passes or not, must carry a description.
            Assert.All(results, r => Assert.False(string.IsNullOrEmpty(r.Description)));
        }

        /// <summary>
        /// Merges checks of one name the way manifests are merged, and returns each kept check's attributes.
        /// </summary>
        private static string[] MergeChecks(string name, params string[] attributes)
        {
            // Each check is parsed from a one-element XML string with the given attributes. The
            // Select is lazy, so the checkers are only built when Merge's ToList runs.
            var checks = attributes.Select(a => PrereqRunner.GetPrequisiteChecker(name, System.Xml.Linq.XElement.Parse("<check name='" + name + "' " + a + " />")));
            // Each kept check becomes its attributes other than name, sorted by local name and
            // joined by spaces, for example "minCores=4 minValueMhz=3000 severity=Fail", so the
            // result does not depend on the order ToXml writes them in.
            return PrereqRunner.CreatePrerequisiteCheck(name).Merge(checks.ToList())
                .Select(c => string.Join(" ", c.ToXml().Attributes().Where(x => x.Name != "name").OrderBy(x => x.Name.LocalName).Select(x => x.Name + "=" + x.Value))).ToArray();
        }

        [Fact]
        public void PrereqMerge_KeepsTheStricterRequirement_AndAnErrorThatAWarningDoesNotCover()
        {
            // Both checks are Fail, so they merge into one that takes the stricter value of each
            // field: 4 cores from the second check and 3000 MHz from the first.
            Assert.Equal(new[] { "minCores=4 minValueMhz=3000 severity=Fail" },
                         MergeChecks("CPUSpeed", "minCores='2' minValueMhz='3000' severity='Fail'", "minCores='4' minValueMhz='2000' severity='Fail'"));
            // A Fail check that is at least as strict as the Warn check covers it, so only the
            // Fail check remains.
            Assert.Equal(new[] { "minCores=4 minValueMhz=3000 severity=Fail" },
                         MergeChecks("CPUSpeed", "minCores='4' minValueMhz='3000' severity='Fail'", "minCores='2' minValueMhz='2000' severity='Warn'"));
            // Here the Warn check asks for more than the Fail check, so the warning is not covered
            // and both checks are kept.
            Assert.Equal(2, MergeChecks("CPUSpeed", "minCores='2' minValueMhz='2000' severity='Fail'", "minCores='4' minValueMhz='3000' severity='Warn'").Length);
            Assert.Equal(2, MergeChecks("Memory", "minValue='4294967296' severity='Fail'", "minValue='8589934592' severity='Warn'").Length);
            // The Fail check asks for 8589934592 and covers the lower warning, so it is the only
            // check left.
            Assert.Equal(new[] { "minValue=8589934592 severity=Fail" },
                         MergeChecks("Memory", "minValue='4294967296' severity='Warn'", "minValue='8589934592' severity='Fail'"));
            Assert.Equal(2, MergeChecks("FreeTempSpace", "minValueGB='10' severity='Fail'", "minValueGB='20' severity='Warn'").Length);
            Assert.Equal(2, MergeChecks("FreeDiskSpace", "drive='C' minValueGB='20' severity='Fail'", "drive='C' minValueGB='50' severity='Warn'").Length);
            Assert.Equal(2, MergeChecks("OSVersion", "majorVersion='6' minorVersion='0' severity='Fail'", "majorVersion='6' minorVersion='1' severity='Warn'").Length);
            // The service-pack attributes appear in the output although no input gave them, so
            // ToXml writes them with a value of 0.
            Assert.Equal(new[] { "majorVersion=6 minorVersion=1 severity=Fail spMajorVersion=0 spMinorVersion=0" },
                         MergeChecks("OSVersion", "majorVersion='6' minorVersion='1' severity='Fail'", "majorVersion='6' minorVersion='0' severity='Warn'"));
        }

        [Fact]
        public void PrereqChecks_UnknownCheckName_Throws()
        {
            string file = Path.Combine(_root, "unknown.xml");
            File.WriteAllText(file, "<p xmlns='urn:www.talrelor.com/deployment'><Prerequisites><check name='NoSuchCheck'/></Prerequisites></p>");

            // ToList is inside the lambda so that the lazy run, and the throw, happen within
            // Assert.Throws.
            Assert.Throws<PrerequisiteFailure>(() => PrereqRunner.RunPrereqChecks("IQTests", file, LogLevel.Info).ToList());
        }

        [Fact]
        public void UpdateManifests_AppliesHotfixListToTheNamedManifest()
        {
            string hotfixFile = Path.Combine(_root, "hotfixes.VFHotfix");
            // The hotfix list is stored in the form that Crypto.Encrypt produces from the plain
            // XML.
            File.WriteAllText(hotfixFile, Talrelor.Lib.Crypto.Encrypt(File.ReadAllText(DataFile("Hotfixes.xml"))));

            new InstallationQualification().UpdateManifests("IQTests", hotfixFile, null);

            var files = new VFManifest(ManifestPath, true).Folders.Single().Files.ToDictionary(f => f.Name);
            // d.dll is added, b.dll is updated in place, and a.dll and c.dll are kept.
            Assert.Equal(new[] { "a.dll", "b.dll", "d.dll" }, files.Keys.OrderBy(n => n).ToArray());
            Assert.Equal("987BCAB01B929EB2C07877B224215C92", files["b.dll"].HashValue);
        }

        [Fact]
        public void UpdateManifests_AddsFolderToManifestWithNoFolders()
        {
            string text = File.ReadAllText(ManifestPath);
            // end points just past the closing tag, so the substrings drop the whole Folders
            // element and put an empty one in its place.
            int end = text.IndexOf("</Folders>") + "</Folders>".Length;
            File.WriteAllText(ManifestPath, text.Substring(0, text.IndexOf("<Folders>")) + "<Folders />" + text.Substring(end));
            string hotfixFile = Path.Combine(_root, "hotfixes.VFHotfix");
            File.WriteAllText(hotfixFile, Talrelor.Lib.Crypto.Encrypt(File.ReadAllText(DataFile("Hotfixes.xml"))));

            new InstallationQualification().UpdateManifests("IQTests", hotfixFile, null);

            // With no folders to start with, the hotfix list creates a folder whose only file is
            // d.dll.
            Assert.Equal("d.dll", new VFManifest(ManifestPath, true).Folders.Single().Files.Single().Name);
        }

        [Fact]
        public void ManifestUpdater_RefreshesHashesFromDisk_CountsMissingFile_ConverterMarksExistsOnlyFiles()
        {
            new InstallationQualification();    // registers [INSTALLDIR] for the updater
            var manifest = new VFManifest(ManifestPath, false);

            // The return value counts files that are missing on disk, here only c.dll, which gives
            // 1.
            int missing = new ManifestUpdater().UpdateManifest(manifest);
            // The manifest is saved before the converter runs, because the converter reads it from
            // its path.
            manifest.Save(false);

            Assert.Equal(1, missing);
            var files = manifest.Folders.Single().Files.ToDictionary(f => f.Name);
            Assert.Equal("987BCAB01B929EB2C07877B224215C92", files["b.dll"].HashValue);
            // Refreshing also sets a modification time on files that exist.
            Assert.NotNull(files["a.dll"].ModDttm);

            string catalog = Path.Combine(_root, "catalog.txt");
            ManifestConverter.ConvertManifestToCatalog(ManifestPath, catalog);
            var lines = File.ReadAllLines(catalog);
            // Catalog lines indent file names by four spaces; c.dll carries the trailing asterisk
            // that the test expects for it.
            Assert.Contains("    a.dll", lines);
            Assert.Contains("    c.dll*", lines);
        }

        [Fact]
        public void Crc_Crc32AndCrc16_GiveTheStandardCheckValues()
        {
            string file = Path.Combine(_root, "check.bin");
            // "123456789" is the usual input for CRC check values, so the expected hex strings are
            // the standard results for it.
            File.WriteAllText(file, "123456789");

            Assert.Equal("CBF43926", Crc.Generate(file, Crc.CrcAlgorithm.CRC32).ToString());
            Assert.Equal("BB3D", Crc.Generate(file, Crc.CrcAlgorithm.CRC16).ToString());
        }
    }
}
