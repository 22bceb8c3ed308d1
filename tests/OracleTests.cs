/*
 * The Database jobs that ask SQL*Plus (Version, DisplayDiskUsage) and CollectServiceInfo's database
 * reports, each through the built program under Mono, against an Oracle home made by OracleHome: the
 * sqlplus stand-in (stubs/oracle) answers from the home's database description and data files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Talrelor.Deployment.InstallUtil;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// Tests in the Registry collection run one at a time, since each rewrites the same HKLM keys
    /// that lead the program to an Oracle home.
    /// </summary>
    [Collection("Registry")]
    public class OracleTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes again.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "OracleTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>A workstation database: WATDATA on two drives, streams shared by 1 and 3 rows.</summary>
        static readonly string[] Workstation =
        {
            "version 19.3.0.0.0", "sid UNIFI", "status OPEN", "drive C: oradata/C", "drive D: oradata/D",
            @"datafile WATDATA C:\ORADATA\UNIFI\WATDATA01.DBF 34359721984 52428800",
            @"datafile WATDATA D:\ORADATA\UNIFI\WATDATA02.DBF 34359721984 0",
            @"datafile WATBLOB C:\ORADATA\UNIFI\WATBLOB01.DBF 34359721984 1048576",
            @"tempfile TEMP C:\ORADATA\UNIFI\TEMP01.DBF 34359721984",
            "segment EVEREST CON_ITEM_2_T2 TABLE - P1 WATDATA 4194304 1048576",
            "stream S1 1048576 2 1", "stream S2 2048 1 0", "stream S3 4096 3 0"
        };

        /// <summary>
        /// Each key must start with a drive named in the description ("C:" or "D:"), because
        /// OracleHome.Create places the file under that drive's folder in the home. 200L &lt;&lt;
        /// 20 is 200MB; the sizes are the allocated bytes the reports sum.
        /// </summary>
        static readonly Dictionary<string, long> WorkstationFiles = new Dictionary<string, long>
        {
            { @"C:\ORADATA\UNIFI\WATDATA01.DBF", 200L << 20 }, { @"D:\ORADATA\UNIFI\WATDATA02.DBF", 100L << 20 },
            { @"C:\ORADATA\UNIFI\WATBLOB01.DBF", 10L << 20 }, { @"C:\ORADATA\UNIFI\TEMP01.DBF", 20L << 20 }
        };

        public OracleTests()
        {
            Directory.CreateDirectory(temp);
            TestRegistry.Reset(Path.Combine(temp, "UNIFI"));
        }

        public void Dispose()
        {
            // OracleHome.Create wrote the home's key here; removing it keeps the next test in the
            // collection from finding this home.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ORACLE", false);
            Directory.Delete(temp, true);
        }

        /// <summary>Runs Talrelor.Deployment.InstallUtil.exe in the test's folder; gives its exit code and output.</summary>
        int InstallUtil(out string output, params string[] args)
        {
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(OracleTests).Assembly.CodeBase).LocalPath), "Talrelor.Deployment.InstallUtil.exe");
            // The test's folder is the working folder, and no extra environment or input is given.
            return ProgramRun.Start(exe, temp, null, out output, args);
        }

        [Fact]
        public void Version_PrintsTheHomesSqlPlusRelease()
        {
            OracleHome.Create(temp, WorkstationFiles, "KEY_UNIFI12C", Workstation);
            string output;
            Assert.Equal(0, InstallUtil(out output, "Database", "Version"));
            Assert.Contains("Oracle Media/Version: 19.3.0.0", output);
        }

        [Fact]
        public void DisplayDiskUsage_ReportsTablespacesFromTheDataFiles_OnAWorkstationAndOnAsm()
        {
            OracleHome.Create(temp, WorkstationFiles, "KEY_UNIFI12C", Workstation);
            string output;
            Assert.Equal(0, InstallUtil(out output, "Database", "DisplayDiskUsage"));
            Assert.Contains("UNIFI Workstation Drive Space Analysis Report", output);
            // WATDATA: 200MB + 100MB allocated, 50MB free in the first file
            Assert.Matches(@"WATDATA +2 +300MB +250MB +50MB", output);
            // WATBLOB: one 10MB file with 1MB (1048576 bytes) free, so 9MB is used.
            Assert.Matches(@"WATBLOB +1 +10MB +9MB +1MB", output);
            // the segment block's DBMS_OUTPUT lines: a 4MB segment, 1MB of it used
            Assert.Contains("Space used in Instance Data (Table space: WATDATA): 1MB; Free Space: 3MB", output);

            // A second home under temp/asm: Create removes SOFTWARE\ORACLE and rewrites HomePath,
            // so the next run reads this ASM home, not the workstation one. Its file names start
            // with "+DATA", the drive line that maps them to asm/DATA.
            OracleHome.Create(Path.Combine(temp, "asm"), new Dictionary<string, long>
                {
                    { "+DATA/UNIFI/DATAFILE/WATDATA.257.1", 200L << 20 }, { "+DATA/UNIFI/DATAFILE/WATSTREAMBLOB.258.1", 1L << 30 },
                    { "+DATA/UNIFI/TEMPFILE/TEMP.259.1", 20L << 20 }
                }, "KEY_UNIFI12C", "version 19.3.0.0.0", "status OPEN", "drive +DATA asm/DATA", "asm DATA 409600 NORMAL",
                "datafile WATDATA +DATA/UNIFI/DATAFILE/WATDATA.257.1 107374182400 52428800",
                "datafile WATSTREAMBLOB +DATA/UNIFI/DATAFILE/WATSTREAMBLOB.258.1 214748364800 0",
                "tempfile TEMP +DATA/UNIFI/TEMPFILE/TEMP.259.1 34359721984");
            // These two arguments are the database login the job uses.
            Assert.Equal(0, InstallUtil(out output, "Database", "DisplayDiskUsage", "sys", "any"));
            Assert.Contains("UNIFI Application Server Drive Space Analysis Report", output);
            // 400GB raw; the files take (200MB + 1GB + 20MB) twice (NORMAL redundancy)
            Assert.Matches(@"Raw ASM Total Size +: 400GB", output);
            // 409600MB minus 2 × (200 + 1024 + 20)MB = 407112MB, about 397.6GB, which the report
            // gives as 398GB.
            Assert.Matches(@"Raw ASM Space Available +: 398GB", output);
            Assert.Matches(@"ASM Redundancy Type +: NORMAL", output);
            // 200MB allocated with 50MB free leaves 150MB used.
            Assert.Matches(@"WATDATA +200MB +150MB +50MB +200GB", output);
        }

        [Fact]
        public void StreamRefReport_ReadsEveryPage_OfALongHistogram()
        {
            // refcounts 1 to 12: SQL*Plus repeats the heading after 11 rows
            var streams = Enumerable.Range(1, 12).Select(n => "stream S" + n + " 1024 " + n + " 0");
            // The three stream lines are swapped for twelve; stream Sn is 1024 bytes with n online
            // rows and none offline, so its reference count is n.
            OracleHome.Create(temp, WorkstationFiles, "KEY_UNIFI12C", Workstation.Where(l => !l.StartsWith("stream ")).Concat(streams).ToArray());

            // Runs the analysis in this process; it finds the home through the registry keys
            // Create wrote and writes its reports into the test's folder.
            OSMUtils.DoAnalysis("sys", "any", temp);

            // Columns: reference count, streams, online rows, offline rows. S12 is the only stream
            // with 12 references, so this row appears only if the page after the repeated heading
            // was read too.
            Assert.Matches(@"\n +12 +1 +12 +0 ", File.ReadAllText(Path.Combine(temp, "StreamRefReport.txt")));
        }

        [Fact]
        public void CollectServiceInfo_WritesDiskUsageAndStreamReports_WithAndWithoutOracleUser()
        {
            OracleHome.Create(temp, WorkstationFiles, "KEY_UNIFI12C", Workstation);
            // CollectServiceInfo runs from its own folder, with only LndDiagnostic.dll copied
            // beside it.
            string bin = Path.GetDirectoryName(new Uri(typeof(OracleTests).Assembly.CodeBase).LocalPath), app = Path.Combine(temp, "app");
            Directory.CreateDirectory(app);
            foreach (var file in new[] { "CollectServiceInfo.exe", "LndDiagnostic.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(app, file), true);
            // The zips land in this shared machine-wide folder, so each run's zip is found as the
            // one not there before it.
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind", "Logs");
            Directory.CreateDirectory(logs);

            // First run without a login, then with sys/any; both must give the same reports.
            foreach (var login in new[] { new string[0], new[] { "sys", "any" } })
            {
                var before = Directory.GetFiles(logs, "*.zip");
                string output;
                ProgramRun.Start(Path.Combine(app, "CollectServiceInfo.exe"), app, null, out output, login);
                // Exactly one new zip per run; each run unpacks to its own folder (zip0, zip1).
                string zip = Assert.Single(Directory.GetFiles(logs, "*.zip").Except(before)), unpacked = Path.Combine(temp, "zip" + login.Length);
                new CompressionAdmin().Unpack("test", zip, unpacked);
                File.Delete(zip);
                Func<string, string> read = name => File.ReadAllText(Assert.Single(Directory.GetFiles(unpacked, name, SearchOption.AllDirectories)));

                Assert.Contains("Machine Name: " + Environment.MachineName, read("MachineInfo.txt"));
                Assert.Matches(@"WATDATA +2 +300MB +250MB +50MB", read("DiskUsageReport.txt"));
                // The CSV has a header row and one value row; pairing them by position gives
                // column name to value.
                var csv = read("DiskUsage_" + Environment.MachineName + ".csv").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(',')).ToList();
                var values = csv[0].Zip(csv[1], (k, v) => new { k, v }).ToDictionary(p => p.k, p => p.v);
                Assert.Equal("Workstation", values["Type"]);
                Assert.Equal("2", values["WATDATA_FileCount"]);
                // 200MB on C: plus 100MB on D:.
                Assert.Equal((300L << 20).ToString(), values["WATDATA_AllocatedBytes"]);
                Assert.Equal((250L << 20).ToString(), values["WATDATA_UsedBytes"]);
                // used: WATDATA 250MB, WATBLOB 9MB, TEMP 20MB (temp files have no free space)
                Assert.Equal((279L << 20).ToString(), values["TotalUsedBytes"]);
                // storage S2 referred to once, S1 and S3 three times (5 online, 1 offline rows)
                string streams = read("StreamRefReport.txt");
                // S2: one online row, so one reference, one stream, 2048 bytes shown as 2kB.
                Assert.Matches(@"\n +1 +1 +1 +0 +2kB", streams);
                // S1 (2 online, 1 offline) and S3 (3 online) both have three references: 5 online,
                // 1 offline, about 1MB together.
                Assert.Matches(@"\n +3 +2 +5 +1 +1MB", streams);
            }
        }
    }
}
