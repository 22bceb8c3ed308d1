/*
 * Test helper: an Oracle home made for a run, with the stand-in programs of stubs/oracle under the
 * names the code starts (bin/sqlplus.exe), the database description they read
 * (database/standin.txt, format at the top of stubs/oracle/sqlplus/Program.cs), the data files it
 * names (sparse files of the given sizes) and the registry keys that lead the code to the home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Talrelor.Tests
{
    /// <summary>
    /// Builds an Oracle home under a test's folder.
    /// </summary>
    internal static class OracleHome
    {
        /// <summary>
        /// Makes &lt;root&gt;/ORACLE/PRODUCT/12.2.0/DBHOME_1 (upper case below root, as the code that
        /// upper-cases the home expects) holding bin/sqlplus.exe and database/standin.txt with the
        /// given description lines; creates each data file of <paramref name="files"/> (database path,
        /// size) where the description's drive lines put it; writes HKLM\SOFTWARE\ORACLE\&lt;oracleKey&gt;
        /// ORACLE_HOME and HKLM\SOFTWARE\Talrelor\UNIFI\Db HomePath (after removing SOFTWARE\ORACLE).
        /// Returns the home's path.
        /// </summary>
        public static string Create(string root, IDictionary<string, long> files, string oracleKey, params string[] description)
        {
            string home = Path.Combine(root, "ORACLE", "PRODUCT", "12.2.0", "DBHOME_1");
            Directory.CreateDirectory(Path.Combine(home, "bin"));
            Directory.CreateDirectory(Path.Combine(home, "database"));
            // CodeBase: the test runner may run a shadow copy of this assembly, without the stand-ins beside it.
            string built = Path.GetDirectoryName(new Uri(typeof(OracleHome).Assembly.CodeBase).LocalPath);
            foreach (var program in new[] { "sqlplus.exe" })
            {
                string target = Path.Combine(home, "bin", program);
                File.Copy(Path.Combine(built, program), target, true);
                if (Path.DirectorySeparatorChar == '/')
                    Process.Start("chmod", "+x \"" + target + "\"").WaitForExit();
            }
            File.WriteAllLines(Path.Combine(home, "database", "standin.txt"), description);

            // drive lines: "drive <drive or +GROUP> <folder, relative to the home>"
            var drives = description.Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(w => w.Length == 3 && w[0] == "drive").ToDictionary(w => w[1], w => Path.Combine(home, w[2]));
            foreach (var file in files)
            {
                var drive = drives.Keys.First(d => file.Key.StartsWith(d, StringComparison.OrdinalIgnoreCase));
                string path = drives[drive] + file.Key.Substring(drive.Length).Replace('\\', '/');
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = File.Create(path))
                    stream.SetLength(file.Value);
            }

            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ORACLE", false);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ORACLE\" + oracleKey))
            {
                key.SetValue("ORACLE_HOME", home);
                key.Flush();
            }
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talrelor\UNIFI\Db"))
            {
                key.SetValue("HomePath", home);
                key.Flush();
            }
            return home;
        }
    }
}
