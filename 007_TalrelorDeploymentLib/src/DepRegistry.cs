/*
 * Entry point to the registry for DepRegistryKey. It hands out keys in managed mode (wrapping
 * Microsoft.Win32.RegistryKey), which work on Windows and on Mono's emulated registry alike; on a
 * 64-bit Windows the 64-bit view is opened unless ForceRedirection asks for the 32-bit one. It
 * also holds the native RegOpenKeyEx and the error mapping that DepRegistryKey's native mode uses.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Opens registry keys as <see cref="DepRegistryKey"/> objects.
    /// </summary>
    public static class DepRegistry
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_HANDLE = 6;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, EntryPoint = "RegOpenKeyEx")]
        private static extern int RegOpenKeyExNative(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

        /// <summary>
        /// When true, keys are opened in the 32-bit registry view.
        /// </summary>
        public static bool ForceRedirection { get; set; }

        /// <summary>
        /// True when the native registry calls take UTF-16 strings.
        /// </summary>
        public static bool IsWideCharSet
        {
            get { return Marshal.SystemDefaultCharSize == 2; }
        }

        public static DepRegistryKey ClassesRoot { get { return Root(RegistryHive.ClassesRoot); } }
        public static DepRegistryKey CurrentUser { get { return Root(RegistryHive.CurrentUser); } }
        public static DepRegistryKey LocalMachine { get { return Root(RegistryHive.LocalMachine); } }
        public static DepRegistryKey Users { get { return Root(RegistryHive.Users); } }
        public static DepRegistryKey PerformanceData { get { return Root(RegistryHive.PerformanceData); } }
        public static DepRegistryKey CurrentConfig { get { return Root(RegistryHive.CurrentConfig); } }
        public static DepRegistryKey DynData { get { return Root(RegistryHive.DynData); } }

        /// <summary>
        /// Opens <paramref name="subKey"/> under the hive, read-only or writable; null when the key
        /// does not exist.
        /// </summary>
        public static DepRegistryKey Open(RegistryHive hive, string subKey, bool readOnly)
        {
            using (var root = BaseKey(hive))
            {
                RegistryKey key = root.OpenSubKey(subKey, !readOnly);
                if (key == null)
                    return null;
                return new DepRegistryKey(new IntPtr(key.GetHashCode()), key, hive, subKey, subKey);
            }
        }

        /// <summary>
        /// True when <paramref name="subKey"/> exists under the hive.
        /// </summary>
        public static bool Exists(RegistryHive hive, string subKey)
        {
            using (var key = Open(hive, subKey, true))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Native RegOpenKeyEx, used by DepRegistryKey keys that hold a native handle.
        /// </summary>
        public static int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result)
        {
            return RegOpenKeyExNative(hKey, subKey, options, samDesired, out result);
        }

        /// <summary>
        /// Throws for a failed native registry call: access denied as UnauthorizedAccessException,
        /// anything else as Win32Exception, naming the calling operation.
        /// </summary>
        public static void Error(string where, int rc)
        {
            var win32 = new Win32Exception(rc);
            if (rc == ERROR_ACCESS_DENIED)
                throw new UnauthorizedAccessException(where + ": " + win32.Message, win32);
            throw new Win32Exception(rc, where + ": " + win32.Message);
        }

        private static DepRegistryKey Root(RegistryHive hive)
        {
            RegistryKey key = BaseKey(hive);
            return new DepRegistryKey(new IntPtr(key.GetHashCode()), key, hive, string.Empty, string.Empty);
        }

        private static RegistryKey BaseKey(RegistryHive hive)
        {
            RegistryView view = RegistryView.Default;
            if (DepEnvironment.Is64BitMachine)
                view = ForceRedirection ? RegistryView.Registry32 : RegistryView.Registry64;
            return RegistryKey.OpenBaseKey(hive, view);
        }
    }
}
