/*
 * Wraps one Windows registry key in one of two modes, fixed when the wrapper is built. If regKey
 * is set, each operation is handed to a managed RegistryKey. If regKey is null, the same
 * operations go through advapi32 P/Invoke calls on a raw handle, and access flags choose the
 * 32-bit or 64-bit registry view. Child keys opened or created from a wrapper keep its mode and
 * hive. Subkey and value counts are read lazily once and then cached. Native errors other than
 * not-found are passed to DepRegistry.Error. Keys are released through Close or Dispose.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Represents a key level within the Windows Registry. This class is a managed wrapper around the <see cref="Microsoft.Win32.RegistryKey"/>
    /// class that fixes a number of bugs and adds additional functionality.
    /// </summary>
    public class DepRegistryKey : IDisposable
    {
        /// <summary>
        /// Win32 registry data type codes, as returned in the type output of RegQueryValueEx;
        /// GetValueInternal switches on them to choose how to read the stored data.
        /// </summary>
        private const int REG_BINARY = 3;
        private const int REG_DWORD = 4;
        private const int REG_DWORD_BIG_ENDIAN = 5;
        /// <summary>
        /// The little-endian names share the codes of REG_DWORD and REG_QWORD, so they need no
        /// separate cases.
        /// </summary>
        private const int REG_DWORD_LITTLE_ENDIAN = 4;
        private const int REG_EXPAND_SZ = 2;
        private const int REG_LINK = 6;
        private const int REG_MULTI_SZ = 7;
        private const int REG_NONE = 0;
        private const int REG_QWORD = 11;
        private const int REG_QWORD_LITTLE_ENDIAN = 11;
        private const int REG_SZ = 1;
        /// <summary>
        /// Native key handle used by every P/Invoke call when regKey is null; Dispose closes it
        /// with RegCloseKey.
        /// </summary>
        private readonly IntPtr handle;
        /// <summary>
        /// Used only to build the root name in Path, and passed unchanged to every child key.
        /// </summary>
        private readonly RegistryHive hive;
        /// <summary>
        /// name is the value AppendPath extends when a child is opened or created, while path is
        /// what Path appends after the hive's root name.
        /// </summary>
        private readonly string name;
        private readonly string path;
        /// <summary>
        /// True only on a 64-bit machine when the key name contains Wow6432Node; CreateSubKey reads
        /// it to pick the registry view for a newly created key.
        /// </summary>
        private readonly bool redirected;
        /// <summary>
        /// When non-null, every operation goes to this managed key; when null, the wrapper works
        /// through the native handle instead.
        /// </summary>
        private readonly RegistryKey regKey;
        /// <summary>
        /// Both counts start at -1, meaning not yet read. GetCounts fills them on first use and
        /// they are then kept, so keys or values added later do not change them.
        /// </summary>
        private int subkeyCount;
        private int valueCount;

#region Platform Invokes

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegCreateKeyEx(IntPtr hKey,
                    String lpSubKey,
                    int Reserved,
                    String lpClass,
                    int dwOptions,
                    int samDesired,
                    SecurityAttributes lpSecurityAttributes,
                    out IntPtr hkResult,
                    out int lpdwDisposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegDeleteKey(IntPtr hKey, string lpSubKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegDeleteValue(IntPtr hKey, string lpValueName);

        /// <summary>
        /// Called by GetSubKeyNames with only the name buffer; the class and last-write-time
        /// outputs are passed as null.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegEnumKeyEx(IntPtr hKey, int dwIndex,
            StringBuilder lpName, out int lpcbName, int[] lpReserved,
            StringBuilder lpClass, int[] lpcbClass, long[] lpftLastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegEnumValue(IntPtr hKey, int dwIndex,
            StringBuilder lpValueName, ref int lpcbValueName, IntPtr lpReserved_MustBeZero,
            int[] lpType, byte[] lpData, int[] lpcbData);

        [DllImport("advapi32.dll")]
        private static extern int RegFlushKey(IntPtr hKey);

        /// <summary>
        /// Used only by GetCounts, which reads the subkey and value counts straight into the two
        /// cached fields.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryInfoKey(IntPtr hKey, StringBuilder lpClass, int[] lpcbClass,
            IntPtr lpReserved_MustBeZero, ref int lpcSubKeys, int[] lpcbMaxSubKeyLen, int[] lpcbMaxClassLen,
            ref int lpcValues, int[] lpcbMaxValueNameLen, int[] lpcbMaxValueLen, int[] lpcbSecurityDescriptor,
            int[] lpftLastWriteTime);

#pragma warning disable 0658

        /// <summary>
        /// These overloads differ only in the type of the data buffer, so GetValueInternal can read
        /// DWORD, QWORD, binary and string data directly into a matching variable.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hKey,
            string lpValueName, int[] lpReserved, ref int lpType,
            ref int lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hKey,
            string lpValueName, int[] lpReserved, ref int lpType,
            ref long lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hKey,
            string lpValueName, int[] lpReserved, ref int lpType,
            [Out] byte[] lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hKey,
            string lpValueName, int[] lpReserved, ref int lpType,
            [Out] char[] lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(IntPtr hKey,
            string lpValueName, int[] lpReserved, ref int lpType,
            StringBuilder lpData, ref int lpcbData);

        /// <summary>
        /// The RegSetValueEx overloads likewise take a byte array, an int or a long; the native
        /// SetValue branch passes the byte count itself, 4 for an int and 8 for a long.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegSetValueEx(IntPtr hKey,
            string lpValueName, int Reserved, RegistryValueKind dwType,
            byte[] lpData, int cbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegSetValueEx(IntPtr hKey,
            string lpValueName, int Reserved, RegistryValueKind dwType,
            ref int lpData, int cbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegSetValueEx(IntPtr hKey,
            string lpValueName, int Reserved, RegistryValueKind dwType,
            ref long lpData, int cbData);

#pragma warning restore 0658
#endregion
        /// <summary>
        /// Only code in the assembly builds instances. It passes either a native handle with a null
        /// regKey or a managed key, and that choice fixes how every method of the wrapper behaves.
        /// </summary>
        internal DepRegistryKey(IntPtr handle, RegistryKey regKey, RegistryHive hive, string name, string path)
        {
            this.handle = handle;
            this.regKey = regKey;
            this.hive = hive;
            this.name = name;
            this.path = path;
            this.redirected = DepEnvironment.Is64BitMachine && name.Contains("Wow6432Node");
            this.subkeyCount = -1;
            this.valueCount = -1;
        }

#region Properties
        /// <summary>
        /// Gets the name of the key.
        /// </summary>
        /// <value>The name of the key.</value>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets the path to the key.
        /// </summary>
        /// <value>The path of the key.</value>
        public string Path
        {
            get
            {
                // rootName stays null for a hive the switch does not list. Path is then null when
                // path is empty, and otherwise starts with the backslash.
                string rootName = null;

                // Determine root key
                switch (this.hive)
                {
                    case RegistryHive.ClassesRoot:
                        rootName = "HKEY_CLASSES_ROOT";
                        break;
                    case RegistryHive.CurrentConfig:
                        rootName = "HKEY_CURRENT_CONFIG";
                        break;
                    case RegistryHive.CurrentUser:
                        rootName = "HKEY_CURRENT_USER";
                        break;
                    case RegistryHive.DynData:
                        rootName = "HKEY_DYN_DATA";
                        break;
                    case RegistryHive.LocalMachine:
                        rootName = "HKEY_LOCAL_MACHINE";
                        break;
                    case RegistryHive.PerformanceData:
                        rootName = "HKEY_PERFORMANCE_DATA";
                        break;
                    case RegistryHive.Users:
                        rootName = "HKEY_USERS";
                        break;
                    default:
                        break;
                }

                // For example, hive LocalMachine with path Software\Vendor yields
                // HKEY_LOCAL_MACHINE\Software\Vendor, and an empty path yields just
                // HKEY_LOCAL_MACHINE.
                if (this.path.Length == 0)
                {
                    return rootName;
                }
                else
                {
                    return rootName + "\\" + this.path;
                }
            }
        }

        /// <summary>
        /// Gets the number of sub-keys within the key.
        /// </summary>
        /// <value>The sub-key count.</value>
        public int SubKeyCount
        {
            get
            {
                // A negative count means nothing is cached yet. GetCounts fills both counts at
                // once, so a later read of ValueCount needs no further query.
                if (this.subkeyCount < 0)
                {
                    this.GetCounts();
                }
                return this.subkeyCount;
            }
        }

        /// <summary>
        /// Gets the number of values within the key.
        /// </summary>
        /// <value>The value conut.</value>
        public int ValueCount
        {
            get
            {
                if ( this.valueCount < 0)
                {
                    this.GetCounts();
                }
                return this.valueCount;
            }
        }

        /// <summary>
        /// Exposes the native handle to other code in the assembly; on a managed wrapper it holds
        /// whatever value the creating method stored.
        /// </summary>
        internal IntPtr Handle
        {
            get
            {
                return this.handle;
            }
        }
#endregion Properties
#region RegistryKey class wrappers
        /// <summary>
        /// Calls close on the registry key.
        /// </summary>
        public void Close()
        {
            // Close simply runs Dispose, so either call releases the handle or the managed key.
            this.Dispose();
        }

        /// <summary>
        /// Creates a new subkey within the current key with the specified name. If the subkey
        /// already exists it is opened for writing.
        /// </summary>
        /// <param name="name">Subkey name.</param>
        /// <returns>A valid subkey or null if error.</returns>
        public DepRegistryKey CreateSubKey(string name)
        {
            DepRegistryKey newSubKey = null;

            // In native mode the subkey is first opened for writing so that an existing key is
            // reused; RegCreateKeyEx runs only when OpenSubKey returns null for a missing key.
            if (this.regKey == null)
            {
                newSubKey = OpenSubKey(name, true);
                if (newSubKey == null)
                {
                    int access = (int)Access.Read | (int)Access.Write;

                    // A key under Wow6432Node is addressed through the 64-bit view, any other key through the 32-bit view.
                    if (this.redirected)
                        access |= (int)Access.Key64Key;
                    else
                        access |= (int)Access.Key32Key;

                    IntPtr handle;
                    int disposition;

                    // The new handle comes back through the out parameter; a non-zero result is
                    // passed to DepRegistry.Error before the wrapper is built around the handle.
                    int res = RegCreateKeyEx(this.handle, name, 0, null, 0, access, null, out handle, out disposition);
                    if (res != 0)
                    {
                        DepRegistry.Error("DepRegistryKey.CreateSubKey", res);
                    }

                    // The child's path joins this key's name with the subkey name, and the
                    // child's own name is set to that joined path as well. For example, a key named
                    // Software creating Vendor gets name and path Software\Vendor.
                    string subKeyPath = AppendPath(this.name, name);
                    newSubKey = new DepRegistryKey(handle, null, this.hive, subKeyPath, subKeyPath);
                }
            }
            else
            {
                // RegistryKey.CreateSubKey also opens the key when it already exists, matching
                // what the native branch does.
                RegistryKey newKey = this.regKey.CreateSubKey(name);
                // The new wrapper keeps newKey, so its methods take the managed branch and do not
                // pass this IntPtr to advapi32.
                IntPtr handle = new IntPtr(newKey.GetHashCode());

                string subKeyPath = AppendPath(this.name, name);
                newSubKey = new DepRegistryKey(handle, newKey, this.hive, subKeyPath, subKeyPath);
            }

            return newSubKey;
        }

        /// <summary>
        /// Deletes the specified subkey within the key.
        /// </summary>
        /// <param name="keyName">The name of the subkey to be deleted.</param>
        /// <returns>True on sucess, false on failure.</returns>
        public bool DeleteSubKey(string keyName)
        {
            // Native mode deletes the tree depth first, because RegDeleteKey removes only a key
            // that has no subkeys of its own.
            if (this.regKey == null)
            {
                DepRegistryKey subKey = OpenSubKey(keyName);
                if (subKey == null)
                {
                    // deletion failed as no key with the given name
                    return false;
                }

                // Each child is removed by calling DeleteSubKey on the opened subkey. That call
                // recurses the same way through deeper levels, so the child is empty before this
                // key deletes it.
                if (subKey.SubKeyCount > 0)
                {
                    // need to loop like this since delete sub key requires a full path name
                    string[] names = subKey.GetSubKeyNames();
                    foreach (string name in names)
                    {
                        subKey.DeleteSubKey(name);
                    }
                }

                // The subkey's handle is closed before the delete call, so no handle opened here
                // stays on the key being removed.
                subKey.Close();

                try
                {
                    int res = RegDeleteKey(this.handle, keyName);
                    if (res != 0)
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine("DepRegistryKey.DeleteSubKey() -> " + e.Message);
                    return false;
                }
            }
            else
            {
                // Managed mode removes the subkey and all of its descendants in a single
                // RegistryKey call.
                this.regKey.DeleteSubKeyTree(keyName);
            }

            return true;
        }

        /// <summary>
        /// Deletes a value within the key.
        /// </summary>
        /// <param name="name">Value name.</param>
        /// <returns>True on sucess, false on failure.</returns>
        public bool DeleteValue(string name)
        {
            if (this.regKey == null)
            {
                int resp = RegDeleteValue(this.handle, name);

                // The key specified could not be found. Exception not thrown because this is
                // the behaviour of the .NET frameworm.
                if (resp == DepRegistry.ERROR_FILE_NOT_FOUND)
                {
                    return false;
                }

                // If not notFound then any other error require an exception.
                if (resp != 0)
                {
                    DepRegistry.Error("DepRegistryKey.DeleteValue", resp);
                }
            }
            else
            {
                try
                {
                    // Passing true makes RegistryKey throw ArgumentException for a missing value.
                    // That exception becomes false, so both modes report a missing value the same
                    // way.
                    this.regKey.DeleteValue(name, true);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Flushes the key to disk.
        /// </summary>
        public void Flush()
        {
            if (this.regKey == null)
            {
                RegFlushKey(this.handle);
            }
            else
            {
                this.regKey.Flush();
            }
        }

        /// <summary>
        /// Retrieves an array of strings containing all sub-key names within the current key.
        /// </summary>
        /// <returns>An array of strings containing the names of all the subkeys.</returns>
        public string[] GetSubKeyNames()
        {
            string[] names = null;

            if (this.regKey == null)
            {
                // The size comes from the cached SubKeyCount, so the array reflects the key as it
                // stood when the counts were first read. Indexes 0 to count-1 are then enumerated
                // in order.
                var subkeyCount = this.SubKeyCount;

                names = new string[subkeyCount];

                if (subkeyCount > 0)
                {
                    // One 256-character buffer is reused for every name. Registry key names are
                    // limited to 255 characters, so a name fits together with its terminator.
                    StringBuilder nameBuffer = new StringBuilder(256);

                    for (int i = 0; i < subkeyCount; i++)
                    {
                        int nameLength = nameBuffer.Capacity;

                        int res = RegEnumKeyEx(this.handle, i, nameBuffer, out nameLength, null, null, null, null);
                        if (res != 0)
                        {
                            DepRegistry.Error("DepRegistryKey.GetSubKeyNames", res);
                        }
                        // ToString copies the current name out before the next iteration
                        // overwrites the buffer.
                        names[i] = nameBuffer.ToString();
                    }
                }
            }
            else
            {
                names = this.regKey.GetSubKeyNames();
            }

            return names;
        }

        /// <summary>
        /// Gets the data associated with the specified value. Environment variables
        /// are expanded in underlying (string) data. If the name is not found the value
        /// null is returned.
        /// </summary>
        /// <param name="name">The name of the value to retrieve.</param>
        /// <returns>Returns the data associated with value, expanding environment
        /// variables in the underlying data.  If the value specified does not exist,
        /// the value null is returned.</returns>
        public object GetValue(string name)
        {
            return GetValueInternal(name, null, true);
        }

        /// <summary>
        /// Gets the data associated with the specified value. Environment variables
        /// are expanded in underlying (string) data. If the name is not found return the
        /// default value that was supplied.
        /// </summary>
        /// <param name="name">The name of the value to retrieve.</param>
        /// <param name="defaultVal">The default value.</param>
        /// <returns>Returns the data associated with value, expanding environment
        /// variables in the underlying data.  If the value specified does not exist,
        /// the default value is returned.</returns>
        public object GetValue(string name, object defaultVal)
        {
            return GetValueInternal(name, defaultVal, true);
        }

        /// <summary>
        /// Gets the data associated with the specified value. If the name is not
        /// found return the default value that was supplied. If expandVars is true
        /// environment variables are expanded in underlying (string) data.
        /// </summary>
        /// <param name="name">The name of the value to retrieve.</param>
        /// <param name="defaultVal">The default value.</param>
        /// <param name="expandVars">Specifying true will expand environment
        /// variables in the underlying type if the type is of type string.</param>
        /// <returns>Returns the data associated with value, optionally expanding environment
        /// variables in the underlying data.  If the value specified does not exist,
        /// the default value is returned.</returns>
        public object GetValue(string name, object defaultVal, bool expandVars)
        {
            return GetValueInternal(name, defaultVal, expandVars);
        }

        /// <summary>
        /// Retrieves an array of strings containing all value names associated
        /// with this key.
        /// </summary>
        /// <returns>The names of all values of the key.</returns>
        public string[] GetValueNames()
        {
            // The value count also comes from the lazy cache; with zero values an empty array is
            // returned without any enumeration.
            int count = this.ValueCount;
            string[] valueNames;

            if (count > 0)
            {
                int resp = 0;

                if (this.regKey == null)
                {
                    // Names are read by index; enumeration stops at the first failing RegEnumValue
                    // call, whose code is passed to DepRegistry.Error below.
                    valueNames = new string[count];

                    int nameSize;
                    StringBuilder nameBuffer = new StringBuilder(256);
                    for (int currentName = 0; currentName < count; currentName++)
                    {
                        nameSize = nameBuffer.Capacity;
                        resp = RegEnumValue(this.handle, currentName, nameBuffer, ref nameSize, IntPtr.Zero, null, null, null);

                        if (resp == 0)
                        {
                            valueNames[currentName] = nameBuffer.ToString();
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else
                {
                    valueNames = this.regKey.GetValueNames();
                }

                if (resp != 0)
                {
                    DepRegistry.Error("GetValueNames", resp);
                }
            }
            else
            {
                valueNames = new string[0];
            }

            return valueNames;
        }

        /// <summary>
        /// Opens a new SubKey with read access only.
        /// </summary>
        /// <param name="name">Name or path of the SubKey to open as readonly.</param>
        /// <returns>The SubKey requested, or null if the operation failed.</returns>
        public DepRegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        /// <summary>
        /// Opens a subkey.
        /// </summary>
        /// <param name="name">Name or path of the SubKey to open.</param>
        /// <param name="writable">Set to  true if you need write access to the key.</param>
        /// <returns>The SubKey requested, or null if the operation failed.</returns>
        public DepRegistryKey OpenSubKey(string name, bool writable)
        {
            DepRegistryKey newSubKey = null;
            if (this.regKey == null)
            {
                // Read access is always requested; the view flag and write access are added on top
                // of it.
                int access = (int)Access.Read;

                // Forced redirection uses the 32-bit view; otherwise a WOW64 process uses the 64-bit view.
              if (DepRegistry.ForceRedirection)
                {
                    access |= (int) Access.Key32Key;
                }
                else if (DepEnvironment.IsWowProcess)
                {
                    access |= (int) Access.Key64Key;
                }

                if (writable)
                {
                    access |= (int)Access.Write;
                }

                IntPtr handle;
                // Any non-zero code other than 2 is passed to DepRegistry.Error before the wrapper
                // is built around the returned handle.
                int res = DepRegistry.RegOpenKeyEx(this.handle, name, 0, access, out handle);
                if (res == DepRegistry.ERROR_FILE_NOT_FOUND)
                {
                    // key could not be found...
                    return null;
                }

                if (res != 0)
                {
                    DepRegistry.Error("DepRegistryKey.OpenSubKey", res);
                }

                // The native child's name is the joined path, so its own children extend the
                // full path.
                string subKeyPath = AppendPath(this.name, name);
                newSubKey = new DepRegistryKey(handle, null, this.hive, subKeyPath, subKeyPath);
            }
            else
            {
                // RegistryKey.OpenSubKey returns null for a missing key, which leaves newSubKey
                // null, as in the native branch.
                RegistryKey newKey = this.regKey.OpenSubKey(name, writable);
                if (newKey != null)
                {
                    string subKeyPath = AppendPath(this.name, name);
                    IntPtr handle = new IntPtr(newKey.GetHashCode());
                    // As in the native branch, the managed child's name is also set to the joined
                    // path, so its own children extend the full path.
                    newSubKey = new DepRegistryKey(handle, newKey, this.hive, subKeyPath, subKeyPath);
                }
            }

            return newSubKey;
        }

        /// <summary>
        /// Sets a value for this key. The type is inferred. This can be a slow operation as it
        /// needs to query the underlying data.
        /// </summary>
        /// <param name="name">Name of the value to store.</param>
        /// <param name="value">Data to store.</param>
        public void SetValue(string name, object value)
        {
            SetValue(name, value, RegistryValueKind.Unknown);
        }

        /// <summary>
        /// Sets a value for this key.
        /// </summary>
        /// <param name="name">The name of the value to store.</param>
        /// <param name="value">The data to store.</param>
        /// <param name="valueKind">The registry data type to use when storing the data.</param>
        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            // An empty name is rejected as well as null, so the key's unnamed default value cannot
            // be written through this method.
            if (name == null || name.Length == 0)
            {
                throw new ArgumentNullException("name", "name is required");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Inference goes by runtime type only. For example, an int becomes DWord, while a long
            // or a double is stored as String.
            if (valueKind == RegistryValueKind.Unknown)
            {
                valueKind = this.InferValueKind(value);
            }

            // Managed mode hands the value and kind to RegistryKey.SetValue, which does its own
            // conversion and raises its own exceptions.
            if (this.regKey != null)
            {
                this.regKey.SetValue(name, value, valueKind);
            }
            else
            {
                // Trusting it will work, here we go.
                int retCode = 0;

                try
                {
                    switch (valueKind)
                    {
                        case RegistryValueKind.String:
                        case RegistryValueKind.ExpandString:
                            if (!DepRegistry.IsWideCharSet)
                            {
                                break;
                            }

                            // The string is stored as UTF-16 followed by two zero bytes as a
                            // terminator. For example, "ab" becomes 4 data bytes plus 2, and 6 is
                            // passed as the size.
                            string val = value.ToString();

                            byte[] valInBytes = Encoding.Unicode.GetBytes(val);
                            byte[] data2Save = new byte[valInBytes.Length + 2];

                            Array.Copy(valInBytes, 0, data2Save, 0, valInBytes.Length);

                            retCode = RegSetValueEx(this.handle, name, 0, valueKind, data2Save, data2Save.Length);
                            break;

                        case RegistryValueKind.Binary:
                            // The cast requires a byte array; any other type raises
                            // InvalidCastException, which the catch below turns into
                            // ArgumentException.
                            byte[] valArray = (byte[])value;
                            retCode = RegSetValueEx(this.handle, name, 0, RegistryValueKind.Binary, valArray, valArray.Length);
                            break;

                        case RegistryValueKind.DWord:
                            // Conversion uses the invariant culture, so the string "12" becomes 12
                            // whatever the locale. A value outside the Int32 range, such as
                            // 3000000000L, raises OverflowException.
                            int intVal = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                            retCode = RegSetValueEx(this.handle, name, 0, RegistryValueKind.DWord, ref intVal, 4);
                            break;

                        case RegistryValueKind.QWord:
                            // QWord values are converted the same way and written as 8 bytes.
                            long longVal = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                            retCode = RegSetValueEx(this.handle, name, 0, RegistryValueKind.QWord, ref longVal, 8);
                            break;

                        case RegistryValueKind.MultiString:
                            SetMultiStringValue(name, value);
                            break;
                        default:
                            break;
                    }
                }
                catch (OverflowException)
                {
                    // Every conversion or cast failure from the switch becomes an
                    // ArgumentException with the same message, so callers see one exception type
                    // for a value that does not fit its kind.
                    throw new ArgumentException("Mismatched data type");
                }
                catch (InvalidOperationException)
                {
                    throw new ArgumentException("Mismatched data type");
                }
                catch (FormatException)
                {
                    throw new ArgumentException("Mismatched data type");
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException("Mismatched data type");
                }

                // Any other exception will be automatically be thrown...

                switch (retCode)
                {
                    // The RegSetValueEx result is turned into an exception: not found becomes
                    // ArgumentException, access denied becomes UnauthorizedAccessException, and an
                    // invalid handle or any other non-zero code becomes Exception.
                    case DepRegistry.ERROR_FILE_NOT_FOUND:
                        throw new ArgumentException("Key not found", "name");
                    case DepRegistry.ERROR_ACCESS_DENIED:
                        throw new UnauthorizedAccessException("Key inaccessible");
                    case DepRegistry.ERROR_INVALID_HANDLE:
                        throw new Exception("Invalid registry handle");
                    case DepRegistry.ERROR_SUCCESS:
                        break;
                    default:
                        throw new Exception("Unknown exception");
                }
            }
        }
#endregion

        /// <summary>
        /// Joins with a single backslash. With name Vendor, base "" gives Vendor, base "Software\"
        /// gives Software\Vendor with no doubled separator, and base "Software" also gives
        /// Software\Vendor.
        /// </summary>
        private string AppendPath(string basePath, string name)
        {
            string keyPath;
            if (basePath.Length == 0)
            {
                keyPath = name;
            }
            else
            {
                if (basePath.EndsWith("\\"))
                {
                    keyPath = string.Format("{0}{1}", basePath, name);
                }
                else
                {
                    keyPath = string.Format("{0}\\{1}", basePath, name);
                }
            }
            return keyPath;
        }

        private void GetCounts()
        {
            // Both counts are zeroed before the query, which clears the -1 marker, so the
            // properties do not query again even after a failed query.
            this.subkeyCount = 0;
            this.valueCount = 0;
            if (this.regKey == null)
            {
                // RegQueryInfoKey writes the counts straight into the two fields through its ref
                // parameters; every other output is skipped by passing null.
                int errNo = RegQueryInfoKey(this.handle, null, null, IntPtr.Zero, ref this.subkeyCount,
                                    null, null, ref this.valueCount, null, null, null, null);
                if (errNo != 0)
                {
                    DepRegistry.Error("DepRegistryKey.GetSubKeyCount", errNo);
                }
            }
            else
            {
                this.subkeyCount = this.regKey.SubKeyCount;
                this.valueCount = this.regKey.ValueCount;
            }
        }

        /// <summary>
        /// Reads the data of a value, returning the default value if it does not exist.
        /// </summary>
        private object GetValueInternal(string name, object defaultValue, bool expandVars)
        {
            // The caller's default is returned unchanged when the value does not exist, or when
            // its type has no case that sets returnValue.
            object returnValue = defaultValue;

            if (this.regKey == null)
            {
                int type = 0;
                // datasize starts at 0 and the first query passes a null buffer, so
                // RegQueryValueEx reports only the stored type and byte size. The second query in
                // the switch then reads the data into a buffer sized from that result.
                int datasize = 0;

                // Query the key first to get the expected size and the type.
                int resp = RegQueryValueEx(this.handle, name, null, ref type, (byte[])null, ref datasize);
                // A missing value returns the default before any second query is made.
                if (resp == DepRegistry.ERROR_FILE_NOT_FOUND)
                {
                    /* ERROR_FILE_NOT_FOUND */
                    return returnValue;
                }

                if (resp != 0)
                {
                    DepRegistry.Error("DepRegistryKey.GetValue", resp);
                }

                switch (type)
                {
                    case REG_SZ:
                        // datasize is in bytes and UTF-16 uses two per character. For example,
                        // "abc" with its terminator is 8 bytes, giving a capacity of 4 characters.
                        StringBuilder stringValue = new StringBuilder(datasize / 2);
                        resp = RegQueryValueEx(this.handle, name, null, ref type, stringValue, ref datasize);
                        returnValue = stringValue.ToString();
                        break;
                    case REG_EXPAND_SZ:
                        stringValue = new StringBuilder(datasize / 2);
                        resp = RegQueryValueEx(this.handle, name, null, ref type, stringValue, ref datasize);

                        if (expandVars)
                        {
                            // Only REG_EXPAND_SZ data is expanded: %WINDIR% inside the string is
                            // replaced by the variable's current value when expandVars is true.
                            returnValue = Environment.ExpandEnvironmentVariables(stringValue.ToString());
                        }
                        else
                        {
                            returnValue = stringValue.ToString();
                        }
                        break;

                    // Binary and big-endian DWORD data are both returned as a raw byte array of
                    // the stored size.
                    case REG_BINARY:
                    case REG_DWORD_BIG_ENDIAN:
                        byte[] data = new byte[datasize];
                        resp = RegQueryValueEx(this.handle, name, null, ref type, data, ref datasize);
                        returnValue = data;
                        break;

                    // DWORD and QWORD data are read straight into an int or a long and returned
                    // boxed as that type.
                    case REG_DWORD:
                        int val32 = 0;
                        resp = RegQueryValueEx(this.handle, name, null, ref type, ref val32, ref datasize);
                        returnValue = val32;
                        break;

                    case REG_QWORD:
                        long val64 = 0;
                        resp = RegQueryValueEx(this.handle, name, null, ref type, ref val64, ref datasize);
                        returnValue = val64;
                        break;

                    case REG_MULTI_SZ:
                        // Not supported at the moment.
                        break;

                    default:
                        break;
                }
            }
            else
            {
                returnValue = this.regKey.GetValue(name, defaultValue, expandVars ? RegistryValueOptions.None : RegistryValueOptions.DoNotExpandEnvironmentNames);
            }

            return returnValue;
        }

        /// <summary>
        /// Maps int to DWord, byte[] to Binary and string[] to MultiString. Any other array throws
        /// ArgumentOutOfRangeException, and every other type, including long and bool, maps to
        /// String.
        /// </summary>
        private RegistryValueKind InferValueKind(object value)
        {
            if (value is int)
            {
                return RegistryValueKind.DWord;
            }
            else if (value is Array)
            {
                if (value is byte[])
                {
                    return RegistryValueKind.Binary;
                }
                if (value is string[])
                {
                    return RegistryValueKind.MultiString;
                }

                throw new ArgumentOutOfRangeException("value", "Supported value data types include Binary, DWord, MultiString and String");
            }
            else
            {
                return RegistryValueKind.String;
            }
        }


        private void SetMultiStringValue(string name, object value)
        {
            // Currently Unsupported!
        }


#region IDispose
        /// <summary>
        /// Disposes of the key object calling close.
        /// </summary>
        public void Dispose()
        {
            // Native mode releases the handle with RegCloseKey and passes any failure to
            // DepRegistry.Error; managed mode closes the wrapped RegistryKey.
            if (this.regKey == null)
            {
                int res = RegCloseKey(this.handle);
                if (res != 0)
                {
                    DepRegistry.Error("DepRegistryKey.Dispose", res);
                }
            }
            else
            {
                this.regKey.Close();
            }
        }
#endregion

        /// <summary>
        /// Laid out sequentially so it can be marshalled as the lpSecurityAttributes argument of
        /// RegCreateKeyEx; the only value this class passes for it is null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class SecurityAttributes
        {
            internal int bInheritHandle;
            internal int nLength;
            internal byte[] pSecurityDescriptor;

            public SecurityAttributes()
            {
                this.pSecurityDescriptor = null;
            }
        }
    }
}
