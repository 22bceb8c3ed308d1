/*
 * Stand-in for Windows' msiexec.exe, only the calls 007 MsiUtil makes:
 *   msiexec /i <package.msi> [NAME=value ...] [/qn] [/l*v <log>]
 *   msiexec /x <{ProductCode}> [/qn] [/l*v <log>]
 * An install reads the package's Property table with msitools (msiinfo export <package> Property),
 * lets the command line's NAME=value override it, and registers the product for the machine where
 * Windows Installer keeps it and where the project's code and the msi.dll stand-in (stubs/msi) read
 * it: HKLM\SOFTWARE\Classes\Installer\Products\<packed code>, ...\Installer\UpgradeCodes\<packed
 * upgrade code> (a value named by the packed product code), ...\CurrentVersion\Installer\UserData\
 * S-1-5-18\Products\<packed>\InstallProperties and ...\CurrentVersion\Uninstall\{ProductCode}. It
 * copies no files. A package whose InstallExecuteSequence has RemoveExistingProducts first removes
 * the installed products its Upgrade table names for removal (a major upgrade). An uninstall removes
 * the registration. Exit codes are msiexec's: 0 success, 1605 unknown product, 1619 package not
 * opened, 1622 log not opened, 1638 another version of the product installed, 1639 bad command line
 * (on Linux a parent sees an exit code's low 8 bits only, e.g. 69 for 1605).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MsiExec
{
    /// <summary>
    /// msiexec's /i and /x over the package (read through msitools) and the registry.
    /// </summary>
    public static class Program
    {
        private const string ProductsKey = @"SOFTWARE\Classes\Installer\Products\";
        private const string UpgradeCodesKey = @"SOFTWARE\Classes\Installer\UpgradeCodes\";
        private const string UserDataKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private static StreamWriter log;

        public static int Main(string[] args)
        {
            string install = null, uninstall = null, logFile = null;
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i], option = arg.StartsWith("/") || arg.StartsWith("-") ? arg.Substring(1).ToLowerInvariant() : null;
                if ((option == "i" || option == "x") && i + 1 < args.Length)
                {
                    if (option == "i") install = args[++i]; else uninstall = args[++i];
                }
                else if (option != null && option.StartsWith("x") && option.Length > 1)
                    uninstall = arg.Substring(2);
                else if (option != null && option.StartsWith("l") && i + 1 < args.Length)
                    logFile = args[++i];
                else if (option != null && (option.StartsWith("q") || option == "passive" || option == "norestart"))
                    continue;
                else if (option == null && arg.Contains("="))
                    properties[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
                else
                {
                    install = uninstall = null;
                    break;
                }
            }
            if ((install == null) == (uninstall == null))
            {
                Console.Error.WriteLine("msiexec: usage: /i <package.msi> [NAME=value ...] [/qn] [/l*v <log>] | /x <{ProductCode}> [/qn] [/l*v <log>]");
                return 1639;
            }
            try
            {
                if (logFile != null)
                    log = new StreamWriter(logFile) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("msiexec: cannot open the log {0}: {1}", logFile, ex.Message);
                return 1622;
            }
            using (log)
            {
                Log("=== Verbose logging started: {0}  Calling process: msiexec.exe ===", DateTime.Now);
                int rc = install != null ? Install(install, properties) : Uninstall(uninstall);
                Log("MainEngineThread is returning {0}", rc);
                Log("=== Verbose logging stopped: {0} ===", DateTime.Now);
                return rc;
            }
        }

        /// <summary>
        /// Registers the package's product; the package's own properties are overridden by the
        /// command line's.
        /// </summary>
        private static int Install(string package, Dictionary<string, string> commandLine)
        {
            var properties = ReadProperties(package);
            if (properties == null || !properties.ContainsKey("ProductCode"))
            {
                Log("Product: {0} -- Error 1619. This installation package could not be opened.", package);
                return 1619;
            }
            foreach (var pair in commandLine)
            {
                Log("Property(C): {0} = {1}", pair.Key, pair.Value);
                properties[pair.Key] = pair.Value;
            }
            Guid productCode = Guid.Parse(properties["ProductCode"]);
            string packed = Pack(productCode), name = Get(properties, "ProductName"), version = Get(properties, "ProductVersion");
            int language, versionNumber = VersionNumber(version);
            int.TryParse(Get(properties, "ProductLanguage"), NumberStyles.Integer, CultureInfo.InvariantCulture, out language);
            string location = Get(properties, "ARPINSTALLLOCATION");
            if (location.Length == 0)
                location = Get(properties, "INSTALLDIR");
            string fullPackage = Path.GetFullPath(package);
            using (var key = Registry.LocalMachine.OpenSubKey(ProductsKey + packed))
            {
                if (key != null && (int)key.GetValue("Version", 0) != versionNumber)
                {
                    Log("Product: {0} -- Error 1638. Another version of this product is already installed.", name);
                    return 1638;
                }
            }
            foreach (var related in ProductsToRemove(package, productCode))
                Uninstall(Braced(related));

            Write(ProductsKey + packed, new Dictionary<string, object>
            {
                { "ProductName", name }, { "PackageName", Path.GetFileName(package) }, { "Language", language },
                { "Version", versionNumber }, { "AdvertiseFlags", 388 }, { "Assignment", 1 }
            });
            if (properties.ContainsKey("UpgradeCode"))
                Write(UpgradeCodesKey + Pack(Guid.Parse(properties["UpgradeCode"])), new Dictionary<string, object> { { packed, "" } });
            var installed = new Dictionary<string, object>
            {
                { "DisplayName", name }, { "DisplayVersion", version }, { "Publisher", Get(properties, "Manufacturer") },
                { "InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) },
                { "InstallLocation", location }, { "InstallSource", Path.GetDirectoryName(fullPackage) + Path.DirectorySeparatorChar },
                { "LocalPackage", fullPackage }, { "Language", language }, { "Version", versionNumber },
                { "VersionMajor", (versionNumber >> 24) & 0xFF }, { "VersionMinor", (versionNumber >> 16) & 0xFF },
                { "HelpLink", Get(properties, "ARPHELPLINK") }, { "HelpTelephone", Get(properties, "ARPHELPTELEPHONE") },
                { "URLInfoAbout", Get(properties, "ARPURLINFOABOUT") }, { "URLUpdateInfo", Get(properties, "ARPURLUPDATEINFO") },
                { "UninstallString", "MsiExec.exe /X" + Braced(productCode) }, { "WindowsInstaller", 1 },
                { "SystemComponent", Get(properties, "ARPSYSTEMCOMPONENT") == "1" ? 1 : 0 }
            };
            Write(UserDataKey + packed + @"\InstallProperties", installed);
            Write(UninstallKey + Braced(productCode), installed);
            Log("Product: {0} -- Installation completed successfully.", name);
            Log("Windows Installer installed the product. Product Name: {0}. Product Version: {1}. Product Language: {2}. Manufacturer: {3}. Installation success or error status: 0.",
                name, version, language, Get(properties, "Manufacturer"));
            return 0;
        }

        /// <summary>
        /// Removes the product's registration; 1605 when the product is not registered.
        /// </summary>
        private static int Uninstall(string product)
        {
            Guid productCode;
            if (!Guid.TryParse(product, out productCode))
                return 1639;
            string packed = Pack(productCode);
            string name;
            using (var key = Registry.LocalMachine.OpenSubKey(ProductsKey + packed))
            {
                if (key == null)
                {
                    Log("Product: {0} -- Error 1605. This action is only valid for products that are currently installed.", Braced(productCode));
                    return 1605;
                }
                name = key.GetValue("ProductName") as string;
            }
            using (var codes = Registry.LocalMachine.OpenSubKey(UpgradeCodesKey, true))
            {
                foreach (var upgrade in codes == null ? new string[0] : codes.GetSubKeyNames())
                {
                    using (var key = codes.OpenSubKey(upgrade, true))
                    {
                        if (key.GetValueNames().Contains(packed, StringComparer.OrdinalIgnoreCase))
                            key.DeleteValue(packed);
                        bool empty = key.ValueCount == 0;
                        key.Flush();
                        key.Close();
                        if (empty)
                            codes.DeleteSubKeyTree(upgrade);
                    }
                }
            }
            foreach (var key in new[] { ProductsKey + packed, @"SOFTWARE\Classes\Installer\Features\" + packed, UserDataKey + packed, UninstallKey + Braced(productCode) })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Log("Product: {0} -- Removal completed successfully.", name);
            return 0;
        }

        /// <summary>
        /// The installed products that the package's Upgrade rows (other than detect-only ones)
        /// match by upgrade code and version range, when its InstallExecuteSequence removes them.
        /// </summary>
        private static List<Guid> ProductsToRemove(string package, Guid productCode)
        {
            var related = new List<Guid>();
            var sequence = ReadTable(package, "InstallExecuteSequence");
            if (sequence == null || !sequence.Any(row => row[0] == "RemoveExistingProducts"))
                return related;
            foreach (var row in (ReadTable(package, "Upgrade") ?? new List<string[]>()).Where(r => r.Length >= 5))
            {
                int attributes;
                int.TryParse(row[4], out attributes);
                if ((attributes & 2) != 0)
                    continue;
                using (var codes = Registry.LocalMachine.OpenSubKey(UpgradeCodesKey + Pack(Guid.Parse(row[0]))))
                {
                    foreach (var packed in codes == null ? new string[0] : codes.GetValueNames())
                    {
                        Guid product = Unpack(packed);
                        int version;
                        using (var key = Registry.LocalMachine.OpenSubKey(ProductsKey + packed))
                            version = key == null ? -1 : (int)key.GetValue("Version", 0);
                        // Attributes 256 and 512 make VersionMin and VersionMax inclusive.
                        bool aboveMin = row[1].Length == 0 || version > VersionNumber(row[1]) || ((attributes & 256) != 0 && version == VersionNumber(row[1]));
                        bool belowMax = row[2].Length == 0 || version < VersionNumber(row[2]) || ((attributes & 512) != 0 && version == VersionNumber(row[2]));
                        if (product != productCode && version >= 0 && aboveMin && belowMax && !related.Contains(product))
                            related.Add(product);
                    }
                }
            }
            return related;
        }

        /// <summary>
        /// The package's Property table (see ReadTable) by name; null when the package cannot be read.
        /// </summary>
        private static Dictionary<string, string> ReadProperties(string package)
        {
            var rows = ReadTable(package, "Property");
            return rows == null ? null : rows.Where(r => r.Length >= 2).ToDictionary(r => r[0], r => string.Join("\t", r.Skip(1)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A table of the package as msitools' msiinfo exports it (a header of three lines, then
        /// one row a line, its fields separated by tabs); null when the package cannot be read.
        /// </summary>
        private static List<string[]> ReadTable(string package, string table)
        {
            var start = new ProcessStartInfo("msiinfo", "export \"" + package + "\" " + table)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (var process = Process.Start(start))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        Log("msiinfo: {0}", error.Result.Trim());
                        return null;
                    }
                    return output.Split('\n').Skip(3).Where(l => l.Length > 0).Select(l => l.TrimEnd('\r').Split('\t')).ToList();
                }
            }
            catch (Exception ex)
            {
                Log("msiinfo: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates the HKLM key, sets the values, and writes the key to disk before closing it.
        /// </summary>
        private static void Write(string keyName, Dictionary<string, object> values)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                foreach (var pair in values)
                    key.SetValue(pair.Key, pair.Value);
                key.Flush();
            }
        }

        /// <summary>
        /// The installer's packed version: major in the top byte, minor in the next, build below.
        /// </summary>
        private static int VersionNumber(string version)
        {
            var parts = version.Split('.').Select(p => { int n; int.TryParse(p, out n); return n; }).Concat(new[] { 0, 0, 0 }).ToArray();
            return (parts[0] << 24) | ((parts[1] & 0xFF) << 16) | (parts[2] & 0xFFFF);
        }

        private static string Get(Dictionary<string, string> properties, string name)
        {
            string value;
            return properties.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static string Braced(Guid code)
        {
            return code.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// The installer's packed GUID: the first three groups reversed, the last two reversed pairwise.
        /// </summary>
        private static string Pack(Guid code)
        {
            return Swap(code.ToString("N").ToUpperInvariant());
        }

        /// <summary>
        /// Packing is its own inverse: the same swap gives the plain code back.
        /// </summary>
        private static Guid Unpack(string packed)
        {
            return Guid.ParseExact(Swap(packed.ToUpperInvariant()), "N");
        }

        private static string Swap(string n)
        {
            var packed = new string(n.Substring(0, 8).Reverse().ToArray()) + new string(n.Substring(8, 4).Reverse().ToArray())
                + new string(n.Substring(12, 4).Reverse().ToArray());
            for (int i = 16; i < 32; i += 2)
                packed += n.Substring(i + 1, 1) + n.Substring(i, 1);
            return packed;
        }

        private static void Log(string format, params object[] args)
        {
            if (log != null)
                log.WriteLine("MSI (s) [{0:HH:mm:ss:fff}]: {1}", DateTime.Now, string.Format(format, args));
        }
    }
}
