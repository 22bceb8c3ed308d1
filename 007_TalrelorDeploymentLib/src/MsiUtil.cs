/*
 * Windows Installer helpers: product state, version and upgrade code through msi.dll, properties
 * read from an .msi file's Property table, installs and uninstalls through msiexec.exe, the
 * shared-DLL reference counts installers keep in the registry, and removal of a product's
 * registration from the installer's registry data. msi.dll and msiexec exist only on Windows; under
 * Mono these calls fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Windows Installer (MSI) utilities.
    /// </summary>
    public static class MsiUtil
    {
        private const int INSTALLSTATE_DEFAULT = 5;
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        private const string SharedDllsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs";
        private const string SharedDllsKey32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\SharedDLLs";
        private const string UpgradeCodesKey = @"SOFTWARE\Classes\Installer\UpgradeCodes";

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiQueryProductState(string product);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int len);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr handle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiRecordGetString(IntPtr record, int field, StringBuilder value, ref int len);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiCloseHandle(IntPtr handle);

        /// <summary>
        /// True when the product is installed for this machine or user.
        /// </summary>
        public static bool IsProductInstalled(Guid productCode)
        {
            return MsiQueryProductState(Braced(productCode)) == INSTALLSTATE_DEFAULT;
        }

        /// <summary>
        /// The installed product's version string, or empty when it is not installed.
        /// </summary>
        public static string GetProductVersion(Guid productCode)
        {
            var buf = new StringBuilder(64);
            int len = buf.Capacity;
            int rc = MsiGetProductInfo(Braced(productCode), "VersionString", buf, ref len);
            if (rc == ERROR_MORE_DATA)
            {
                buf = new StringBuilder(++len);
                rc = MsiGetProductInfo(Braced(productCode), "VersionString", buf, ref len);
            }
            return rc == ERROR_SUCCESS ? buf.ToString() : string.Empty;
        }

        /// <summary>
        /// The upgrade code the installer registered for an installed product; Guid.Empty when none.
        /// </summary>
        public static Guid GetUpgradeCode(Guid productCode)
        {
            string packedProduct = Pack(productCode);
            using (var codes = DepRegistry.Open(RegistryHive.LocalMachine, UpgradeCodesKey, true))
            {
                if (codes == null)
                    return Guid.Empty;
                foreach (var packedUpgrade in codes.GetSubKeyNames())
                {
                    using (var key = codes.OpenSubKey(packedUpgrade))
                    {
                        if (key != null && key.GetValueNames().Contains(packedProduct, StringComparer.OrdinalIgnoreCase))
                            return Unpack(packedUpgrade);
                    }
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// The UpgradeCode property of an .msi file.
        /// </summary>
        public static Guid GetUpgradeCode(string msiFile)
        {
            return Guid.Parse(GetMsiProperties(msiFile, new List<string> { "UpgradeCode" })["UpgradeCode"]);
        }

        /// <summary>
        /// The ProductCode property of an .msi file.
        /// </summary>
        public static string GetProductCode(string msiFile)
        {
            return GetMsiProperties(msiFile, new List<string> { "ProductCode" })["ProductCode"];
        }

        /// <summary>
        /// Reads the named properties from the .msi file's Property table; a property the file
        /// lacks maps to an empty string.
        /// </summary>
        public static IDictionary<string, string> GetMsiProperties(string msiFile, List<string> names)
        {
            var result = new Dictionary<string, string>();
            IntPtr db;
            int rc = MsiOpenDatabase(msiFile, IntPtr.Zero, out db);
            if (rc != ERROR_SUCCESS)
                throw new IOException(string.Format("Cannot open MSI database {0} (error {1})", msiFile, rc));
            try
            {
                foreach (var name in names)
                    result[name] = ReadProperty(db, name);
            }
            finally
            {
                MsiCloseHandle(db);
            }
            return result;
        }

        /// <summary>
        /// Builds msiexec arguments that install the package with the given properties (each value
        /// quoted unless it already is), quietly
        /// when <paramref name="quiet"/> is true, with a verbose log to <paramref name="logFile"/>.
        /// </summary>
        public static string FormatMsiArgString(string msiPath, Dictionary<string, string> properties, bool quiet, string logFile)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("/i \"{0}\"", msiPath);
            if (properties != null)
            {
                foreach (var pair in properties)
                {
                    string value = pair.Value ?? string.Empty;
                    bool quoted = value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"");
                    sb.AppendFormat(quoted ? " {0}={1}" : " {0}=\"{1}\"", pair.Key, quoted ? value : value.Replace("\"", "\"\""));
                }
            }
            if (quiet)
                sb.Append(" /qn");
            if (!string.IsNullOrEmpty(logFile))
                sb.AppendFormat(" /l*v \"{0}\"", logFile);
            return sb.ToString();
        }

        /// <summary>
        /// Runs msiexec.exe with the arguments; failure (other than "reboot required") throws.
        /// </summary>
        public static void RunMsiExec(string cmdLine)
        {
            string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            int rc = ProcessUtils.LaunchAppAndWait(msiexec, cmdLine);
            if (rc != ERROR_SUCCESS && rc != ERROR_SUCCESS_REBOOT_REQUIRED && rc != ERROR_SUCCESS_REBOOT_INITIATED)
                throw new Exception(string.Format("msiexec {0} failed with exit code {1}", cmdLine, rc));
        }

        /// <summary>
        /// Uninstalls the product quietly through msiexec.
        /// </summary>
        public static void UninstallProduct(Guid productCode)
        {
            RunMsiExec(string.Format("/x {0} /qn", Braced(productCode)));
        }

        /// <summary>
        /// Removes what the installer registered for the product (product, features, per-machine
        /// user data, upgrade-code link and the Add/Remove Programs entry), so that a product whose
        /// uninstall cannot run is no longer seen as installed.
        /// </summary>
        public static void DeleteMsiDatabaseEntry(Guid productCode)
        {
            string packed = Pack(productCode);
            Guid upgradeCode = GetUpgradeCode(productCode);
            if (upgradeCode != Guid.Empty)
                RegistryUtil.DeleteValue(RegistryHive.LocalMachine, UpgradeCodesKey + "\\" + Pack(upgradeCode), packed);

            RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Classes\Installer\Products\" + packed);
            RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Classes\Installer\Features\" + packed);
            RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + packed);
            RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Braced(productCode));
        }

        /// <summary>
        /// The shared-DLL reference count installers keep for the file (the higher of the 64-bit
        /// and 32-bit registry entries); 0 when the file is not counted.
        /// </summary>
        public static int GetSharedDllCount(string path)
        {
            int count = ReadCount(SharedDllsKey, path);
            if (DepEnvironment.Is64BitMachine)
                count = Math.Max(count, ReadCount(SharedDllsKey32, path));
            return count;
        }

        private static int ReadCount(string key, string valueName)
        {
            using (var regKey = DepRegistry.Open(RegistryHive.LocalMachine, key, true))
            {
                object value = regKey == null ? null : regKey.GetValue(valueName);
                return value is int ? (int)value : 0;
            }
        }

        private static string ReadProperty(IntPtr db, string name)
        {
            IntPtr view, record;
            string query = "SELECT `Value` FROM `Property` WHERE `Property`='" + name.Replace("'", "") + "'";
            if (MsiDatabaseOpenView(db, query, out view) != ERROR_SUCCESS)
                return string.Empty;
            try
            {
                if (MsiViewExecute(view, IntPtr.Zero) != ERROR_SUCCESS || MsiViewFetch(view, out record) != ERROR_SUCCESS)
                    return string.Empty;
                try
                {
                    var buf = new StringBuilder(256);
                    int len = buf.Capacity;
                    int rc = MsiRecordGetString(record, 1, buf, ref len);
                    if (rc == ERROR_MORE_DATA)
                    {
                        buf = new StringBuilder(++len);
                        rc = MsiRecordGetString(record, 1, buf, ref len);
                    }
                    return rc == ERROR_SUCCESS ? buf.ToString() : string.Empty;
                }
                finally
                {
                    MsiCloseHandle(record);
                }
            }
            finally
            {
                MsiCloseHandle(view);
            }
        }

        private static string Braced(Guid code)
        {
            return code.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// The installer's packed GUID form: the first three groups reversed as a whole, the last
        /// two reversed pairwise, e.g. {12345678-9ABC-DEF0-1234-56789ABCDEF0} gives
        /// 87654321CBA90FED21436587A9CBED0F.
        /// </summary>
        private static string Pack(Guid code)
        {
            return Swap(code.ToString("N").ToUpperInvariant());
        }

        /// <summary>
        /// Packing is its own inverse, so the same swap turns a packed GUID back into the plain form.
        /// </summary>
        private static Guid Unpack(string packed)
        {
            return Guid.ParseExact(Swap(packed), "N");
        }

        private static string Swap(string n)
        {
            var sb = new StringBuilder(32);
            sb.Append(Reverse(n.Substring(0, 8))).Append(Reverse(n.Substring(8, 4))).Append(Reverse(n.Substring(12, 4)));
            for (int i = 16; i < 32; i += 2)
                sb.Append(n[i + 1]).Append(n[i]);
            return sb.ToString();
        }

        private static string Reverse(string s)
        {
            return new string(s.Reverse().ToArray());
        }
    }
}
