/*
 * Entry point to the registry for SelralinRegistryKey. The hive keys it hands out wrap managed
 * Microsoft.Win32.RegistryKey objects, so every operation on them and on their subkeys goes
 * through the managed registry (Mono emulates it). The error codes, Error and RegOpenKeyEx serve
 * the native advapi32 mode of SelralinRegistryKey.
 */
namespace Talrelor.Lib
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;

    /// <summary>
    /// Opens registry hives as <see cref="SelralinRegistryKey"/> instances.
    /// </summary>
    public static class SelralinRegistry
    {
        /// <summary>Win32 status codes returned by the advapi32 registry functions.</summary>
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_HANDLE = 6;

        /// <summary>
        /// When true, keys are opened in the 32-bit registry view.
        /// </summary>
        public static bool ForceRedirection { get; set; }

        /// <summary>
        /// True when the native registry calls take UTF-16 strings, the form in which the native
        /// mode of SelralinRegistryKey writes string values.
        /// </summary>
        public static bool IsWideCharSet
        {
            get { return Marshal.SystemDefaultCharSize == 2; }
        }

        /// <summary>
        /// The HKEY_LOCAL_MACHINE hive.
        /// </summary>
        public static SelralinRegistryKey LocalMachine
        {
            get { return OpenHive(RegistryHive.LocalMachine); }
        }

        /// <summary>
        /// The HKEY_CURRENT_USER hive.
        /// </summary>
        public static SelralinRegistryKey CurrentUser
        {
            get { return OpenHive(RegistryHive.CurrentUser); }
        }

        /// <summary>
        /// Tells whether the subkey exists in the hive.
        /// </summary>
        public static bool Exists(RegistryHive hive, string subKey)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, View))
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Throws for a failed native registry call, naming the caller and the Win32 error.
        /// </summary>
        public static void Error(string where, int rc)
        {
            throw new Win32Exception(rc, where + ": " + new Win32Exception(rc).Message);
        }

        /// <summary>
        /// Opens a registry key through advapi32 (native mode only).
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

        /// <summary>
        /// The view the hives are opened in: 32-bit when redirection is forced, 64-bit from a
        /// WOW64 process, otherwise the process default (as SelralinRegistryKey's native mode).
        /// </summary>
        private static RegistryView View
        {
            get
            {
                if (ForceRedirection)
                    return RegistryView.Registry32;
                return SelralinEnvironment.IsWowProcess ? RegistryView.Registry64 : RegistryView.Default;
            }
        }

        private static SelralinRegistryKey OpenHive(RegistryHive hive)
        {
            RegistryKey key = RegistryKey.OpenBaseKey(hive, View);
            return new SelralinRegistryKey(new IntPtr(key.GetHashCode()), key, hive, "", "");
        }
    }
}
