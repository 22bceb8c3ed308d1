/*
 * Reads, writes and deletes registry keys and values under a chosen hive, using the managed
 * DepRegistry and Registry calls alongside direct advapi32 calls. The native calls are used where
 * a particular registry view is needed. On 64-bit machines deletes and writes go to the 64-bit
 * view through the native calls; elsewhere they use the managed registry. Reads that find nothing
 * through DepRegistry are retried in the 32-bit view. GetHivePointer turns a RegistryHive into
 * the predefined handle the native functions accept, and GetHiveName gives the full hive name
 * used in managed paths and log text.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace Talrelor.Deployment.Lib
{
    public class RegistryUtil
    {
        /// <summary>
        /// Access-mask bits passed as the samDesired argument; KEY_WOW64_64KEY and KEY_WOW64_32KEY
        /// grant no right but choose which registry view a call sees on a 64-bit machine.
        /// </summary>
        private const int DELETE = 0x00010000;
        private const int KEY_ENUMERATE_SUB_KEYS = 8;
        private const int KEY_QUERY_VALUE = 1;
        private const int KEY_SET_VALUE = 2;
        private const int KEY_WOW64_32KEY = 512;
        private const int KEY_WOW64_64KEY = 256;

        /// <summary>
        /// Native registry entry points; each returns 0 on success and a Win32 error code
        /// otherwise, which is why callers compare results with 0.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegCloseKey(IntPtr hKey);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegCreateKeyEx(uint hKey, string lpSubKey, int Reserved, string lpClass, int dwOptions, int samDesired, int lpSecurityAttributes, out IntPtr hkResult, out int lpdwDisposition);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegDeleteKeyEx(uint hKey, string lpSubKey, int samDesired, int Reserved);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegDeleteTree(IntPtr hKey, string lpValueName);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegOpenKeyEx(uint hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, byte[] lpData, ref int cbData);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegSetValueEx(IntPtr hKey, string lpValueName, int Reserved, RegistryValueKind dwType, byte[] lpData, int cbData);


        /// <summary>
        /// Deletes a key AND all its subkeys.
        /// </summary>
        /// <param name="hive">Registry hive</param>
        /// <param name="subKey">Path to key</param>
        public static void DeleteKey(RegistryHive hive, string subKey)
        {
            // Returns quietly when the key is absent, so the empty-subkey check below only applies
            // to a key that exists; RegCreateKeyEx then opens that existing key.
            if (!KeyExists(hive, subKey))
                return;

            if (String.IsNullOrEmpty(subKey))
                throw new ArgumentException("No subkey argument specified.");

            IntPtr hKey;
            int lpdwDisposition;

            uint hHive = GetHivePointer(hive);
            // DELETE is needed by RegDeleteKeyEx, and the enumerate and query rights let
            // RegDeleteTree walk the subkeys; on a 64-bit machine the 64-bit view is added so the
            // same key is reached whatever the bitness of this process.
            int samDesired = DELETE | KEY_ENUMERATE_SUB_KEYS | KEY_QUERY_VALUE | KEY_SET_VALUE;
            if (DepEnvironment.Is64BitMachine)
                samDesired |= KEY_WOW64_64KEY;
            int result = 0;
            // Where WriteValue uses the managed registry (not a 64-bit machine), so does the delete.
            if (!DepEnvironment.Is64BitMachine)
            {
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    root.DeleteSubKeyTree(subKey, false);
            }
            else if ((result = RegCreateKeyEx(hHive, subKey, 0, null, 0, samDesired, 0, out hKey, out lpdwDisposition)) == 0)
            {
                // RegDeleteTree with a null name first empties the opened key of all its subkeys
                // and values, because RegDeleteKeyEx cannot remove a key that still has subkeys;
                // the key itself is then deleted by path from the hive with the same view flags.
                result = RegDeleteTree(hKey, null);
                RegCloseKey(hKey);
                if (result == 0)
                    result = RegDeleteKeyEx(hHive, subKey, samDesired, 0);
            }
            if (result != 0)
                throw new Win32Exception(result);

            // The key is logged with its full hive name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\X.
            string logText = string.Format("Deleted registry key: {0}\\{1}", GetHiveName(hive), subKey);
            Logger.Write(LogLevel.Debug, Constants.LogArea, logText);
        }


        /// <summary>
        /// Deletes a specific value.
        /// </summary>
        /// <param name="hive">Registry hive</param>
        /// <param name="subKey">Path to key</param>
        /// <param name="valueName">Name of value</param>
        public static void DeleteValue(RegistryHive hive, string subKey, string valueName)
        {
            // A missing key returns without error; otherwise empty key or value names are
            // rejected, and the log line is written only when DepRegistry reports that a value was
            // actually removed.
            if (!RegistryUtil.KeyExists(hive, subKey))
                return;

            if (string.IsNullOrEmpty(subKey) || string.IsNullOrEmpty(valueName))
                throw new ArgumentException("Invalid argument specified to DeleteValue()");

            using (var key = DepRegistry.Open(hive, subKey, false))
            {
                if (key.DeleteValue(valueName))
                    Logger.Write(LogLevel.Debug, Constants.LogArea, string.Format("Deleted registry value.  Key: {0}ValueName: {1}", subKey, valueName));
            }
        }

        public static bool KeyExists(RegistryHive hive, string key)
        {
            // A key counts as present when DepRegistry.Open returns a non-null key; that key is
            // closed at once, and a miss is logged at debug level with the key path.
            var regKey = DepRegistry.Open(hive, key, true);
            if (regKey != null)
            {
                regKey.Close();
                return true;
            }
            else
            {
                Logger.Write(LogLevel.Debug, "KeyExists=FALSE - " + key);
                return false;
            }
        }

        public static RegistryHive ParseRegistryHive(string hiveName)
        {
            // Only the short abbreviations are accepted, in any letter case, e.g. "HKLM" gives
            // LocalMachine; full names such as HKEY_LOCAL_MACHINE and any other text throw
            // ArgumentException, and a null name throws on ToLower.
            switch (hiveName.ToLower())
            {
                case "hklm":
                    return RegistryHive.LocalMachine;

                case "hkcu":
                    return RegistryHive.CurrentUser;

                case "hkcr":
                    return RegistryHive.ClassesRoot;

                case "hkcc":
                    return RegistryHive.CurrentConfig;

                case "hku":
                    return RegistryHive.Users;

                default:
                    throw new ArgumentException("Invalid registry hive name");
            }
        }


        public static object ReadValue(RegistryHive hive, string subKey, string valueName, object defaultValue = null)
        {
            // The first read goes through DepRegistry; a missing key leaves valueData null, which
            // falls through to the native retry.
            object valueData = null;
            using (var key = DepRegistry.Open(hive, subKey, true))
            {
                if (key != null)
                    valueData = key.GetValue(valueName);
            }

            // Attempt 32-bit registry on 64-bit machine.
            if (valueData == null)
            {
                // Only on a 64-bit machine is the value looked up again, in the 32-bit view via
                // KEY_WOW64_32KEY; the data is read as bytes and turned into the type that is
                // stored, as the managed read returns it.
                bool isWow64 = DepEnvironment.Is64BitMachine;
                if (isWow64)
                {
                    IntPtr hKey;
                    uint hHive = GetHivePointer(hive);
                    // The buffer of 1000 bytes is passed as the cbData size; on success the
                    // decoded data becomes the result, and on any native failure valueData stays
                    // null.
                    var buf = new byte[1000];
                    int bufSize = buf.Length;
                    int result = RegOpenKeyEx(hHive, subKey, 0, KEY_QUERY_VALUE | KEY_WOW64_32KEY, out hKey);
                    if (result == 0)
                    {
                        uint valueType;
                        result = RegQueryValueEx(hKey, valueName, 0, out valueType, buf, ref bufSize);
                        if (result == 0)
                        {
                            // DWORD and QWORD give int and long, binary data a byte array, a
                            // multi-string a string array, and any other type its UTF-16 text.
                            switch ((RegistryValueKind)valueType)
                            {
                                case RegistryValueKind.DWord:
                                    valueData = BitConverter.ToInt32(buf, 0);
                                    break;
                                case RegistryValueKind.QWord:
                                    valueData = BitConverter.ToInt64(buf, 0);
                                    break;
                                case RegistryValueKind.Binary:
                                    valueData = buf.Take(bufSize).ToArray();
                                    break;
                                case RegistryValueKind.MultiString:
                                    valueData = Encoding.Unicode.GetString(buf, 0, bufSize).TrimEnd('\0').Split('\0');
                                    break;
                                default:
                                    valueData = Encoding.Unicode.GetString(buf, 0, bufSize).TrimEnd('\0');
                                    break;
                            }
                        }
                        RegCloseKey(hKey);
                    }
                }
            }

            // defaultValue is returned only when both lookups produced nothing.
            return valueData ?? defaultValue;
        }


        /// <summary>
        /// Writes the specified value to the registry key.
        /// </summary>
        /// 
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        public static void WriteValue(RegistryHive hive, string keyName, string valueName, object value)
        {
            // c# 4 Registry.SetValue does not support the MultiString type.  Workaround
            // inspired by: http://social.msdn.microsoft.com/Forums/en-US/csharpgeneral/thread/621e2151-950f-4071-afc6-cdadb17c4240

            bool useOldWrite = DepEnvironment.Is64BitMachine;
            // On 64-bit machines the value is encoded by hand and written with native calls into
            // the 64-bit view, so the registry type, MultiString included, is set explicitly.
            if (useOldWrite)
            {
                byte[] data;
                RegistryValueKind kind;

                // Types are tested exactly; a string becomes String data in UTF-16 with no
                // terminator appended. Any other type, such as long, throws
                // NotImplementedException, and a null value throws on GetType.
                if (value.GetType() == typeof(string))
                {
                    kind = RegistryValueKind.String;
                    data = Encoding.Unicode.GetBytes((string)value);
                }
                else if (value.GetType() == typeof(string[]))
                {
                    // MultiString layout is each string in UTF-16 followed by two zero bytes, then
                    // two more zero bytes that close the list; e.g. {"a","b"} gives 61 00 00 00 62
                    // 00 00 00 00 00, ten bytes, and an empty array gives four zero bytes.
                    kind = RegistryValueKind.MultiString;
                    var bytes = new List<byte>();
                    if (((string[])value).Length == 0)
                    {
                        bytes.Add(0);
                        bytes.Add(0);
                    }
                    else
                    {
                        foreach (string val in ((string[])value))
                        {
                            bytes.AddRange(Encoding.Unicode.GetBytes(val));
                            bytes.Add(0);
                            bytes.Add(0);
                        }
                    }
                    bytes.Add(0);
                    bytes.Add(0);
                    data = bytes.ToArray();
                }
                else if (value is Int32)
                {
                    // Int32 and UInt32 both become four-byte DWord data in machine byte order.
                    kind = RegistryValueKind.DWord;
                    data = BitConverter.GetBytes((Int32)value);
                }
                else if (value is UInt32)
                {
                    kind = RegistryValueKind.DWord;
                    data = BitConverter.GetBytes((UInt32)value);
                }
                else
                    throw new NotImplementedException("Specified type is not a valid registry type: " + value.GetType());


                uint hHive = GetHivePointer(hive);
                IntPtr hKey;
                int disposition;
                // The key is created if missing and opened for setting values in the 64-bit view;
                // the value is written using the full length of data, and then the handle is
                // closed.
                int result = RegCreateKeyEx(hHive, keyName, 0, null, 0, KEY_SET_VALUE | KEY_WOW64_64KEY, 0, out hKey, out disposition);
                if (result != 0)
                    throw new Win32Exception(result);
                result = RegSetValueEx(hKey, valueName, 0, kind, data, data.Length);
                RegCloseKey(hKey);
                if (result != 0)
                    throw new Win32Exception(result);
            }
            else
            {
                // On 32-bit machines the managed Registry.SetValue is used: string[] maps to
                // MultiString, int and UInt32 map to DWord, and anything else is written as
                // String.
                RegistryValueKind kind = RegistryValueKind.String;
                var valueType = value.GetType();
                if (valueType == typeof(string[]))
                    kind = RegistryValueKind.MultiString;
                else if (valueType == typeof(int) || valueType == typeof(UInt32))
                    kind = RegistryValueKind.DWord;

                // The key is created when absent, written and closed, so that no handle stays
                // open on it (Mono's emulated registry keeps an open key's own copy of its values).
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var key = root.CreateSubKey(keyName))
                    key.SetValue(valueName, value, kind);
            }
        }


        /// <summary>
        /// Full hive names used in managed paths and log text; PerformanceData and DynData are not
        /// mapped and throw.
        /// </summary>
        private static string GetHiveName(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    return "HKEY_CLASSES_ROOT";
                case RegistryHive.CurrentUser:
                    return "HKEY_CURRENT_USER";
                case RegistryHive.Users:
                    return "HKEY_USERS";
                case RegistryHive.CurrentConfig:
                    return "HKEY_CURRENT_CONFIG";
                case RegistryHive.LocalMachine:
                    return "HKEY_LOCAL_MACHINE";
                default:
                    throw new NotImplementedException("Specified registry hive is not supported.");
            }
        }

        /// <summary>
        /// Predefined hive handle values that the native functions accept in place of an opened
        /// key; the set of hives matches GetHiveName.
        /// </summary>
        private static uint GetHivePointer(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    return 0x80000000;
                case RegistryHive.CurrentUser:
                    return 0x80000001;
                case RegistryHive.Users:
                    return 0x80000003;
                case RegistryHive.CurrentConfig:
                    return 0x80000005;
                case RegistryHive.LocalMachine:
                    return 0x80000002;
                default:
                    throw new NotImplementedException("Specified registry hive is not supported.");
            }
        }

        //ReSharper disable once UnusedMember.Local
        private static DepRegistryKey GetRegRoot(RegistryHive hive)
        {
            // Maps every RegistryHive member to the matching DepRegistry root key; an undefined
            // enum value throws ArgumentOutOfRangeException.
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    return DepRegistry.ClassesRoot;
                case RegistryHive.CurrentUser:
                    return DepRegistry.CurrentUser;
                case RegistryHive.LocalMachine:
                    return DepRegistry.LocalMachine;
                case RegistryHive.Users:
                    return DepRegistry.Users;
                case RegistryHive.PerformanceData:
                    return DepRegistry.PerformanceData;
                case RegistryHive.CurrentConfig:
                    return DepRegistry.CurrentConfig;
                case RegistryHive.DynData:
                    return DepRegistry.DynData;
                default:
                    throw new ArgumentOutOfRangeException("hive");
            }
        }
    }
}
