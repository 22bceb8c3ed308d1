/*
 * Wraps one open Windows registry key in one of two modes. When a managed RegistryKey is held,
 * every operation delegates to it. When that field is null, the class calls advapi32 functions
 * directly on a raw handle. Subkeys opened or created from a key inherit its mode and hive, and
 * their path is built by appending the subkey name to this key's name. Subkey and value counts are
 * queried once and cached, and the native enumeration methods size their arrays from those cached
 * counts. Callers must call Close or Dispose to release the native handle or the managed key, and
 * native failures are passed to SelralinRegistry.Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Permissions;

using Microsoft.Win32;

namespace Talrelor.Lib
{
    /// <summary>
    /// Represents a key-level node in the Windows registry.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A <see cref="SelralinRegistryKey"/> instance can be obtained by calling the
    /// <see cref="Open"/> or <see cref="Create"/> methods of the <see cref="SelralinRegistry"/>
    /// class, or by calling the <see cref="SelralinRegistryHives"/> properties.
    /// </para>
    /// <para>
    /// In most cases, it is preferable to obtain a registry key instance by calling one
    /// of these methods rather than by using its constructors, and to ensure that the
    /// <see cref="Close"/> method is called once the key instance is no longer required.
    /// </para>
    /// </remarks>
    /// <example>
    /// Create or open a registry key and display the names of its subkeys.
    /// <code>
    /// // Create/open a subkey (\Software\Talrelor\Test) of the HKEY_CURRENT_USER hive 
    /// // of the registry using an explicit: syntax
    /// SelralinRegistryKey key = SelralinRegistry.CurrentUser.Open(@"Software\Talrelor\Test");
    /// 
    /// // Display the names of all of the keys subkeys
    /// foreach (string name in key.GetSubKeyNames())
    /// {
    ///     // Display name
    ///     Console.WriteLine(name);
    /// }
    /// 
    /// // Close the registry key (releases handle)
    /// key.Close();
    /// </code>
    /// </example>
    public class SelralinRegistryKey 
        : IDisposable
    {
        #region Registry value type constants

        /// <summary>
        /// These are the Windows value type codes that RegQueryValueEx reports through its type
        /// argument, and GetValueInternal switches on them. DWORD and DWORD_LITTLE_ENDIAN share the
        /// code 4, and QWORD and QWORD_LITTLE_ENDIAN share 11, so only one name from each pair can
        /// be used as a case label.
        /// </summary>
        private const Int32 REG_BINARY                  = 3;
        private const Int32 REG_DWORD                   = 4;
        private const Int32 REG_DWORD_BIG_ENDIAN        = 5;
        private const Int32 REG_DWORD_LITTLE_ENDIAN     = 4;
        private const Int32 REG_EXPAND_SZ               = 2;
        private const Int32 REG_LINK                    = 6;
        private const Int32 REG_MULTI_SZ                = 7;
        private const Int32 REG_NONE                    = 0;
        private const Int32 REG_QWORD                   = 11;
        private const Int32 REG_QWORD_LITTLE_ENDIAN     = 11;
        private const Int32 REG_SZ                      = 1;

        #endregion

        #region Registry access right constants

        /// <summary>
        /// Access-right bits OR-ed into the access mask passed to RegOpenKeyEx and RegCreateKeyEx.
        /// Reading needs query and enumerate rights, and writing adds KEY_SET_VALUE.
        /// </summary>
        private const Int32 KEY_QUERY_VALUE             = 0x0001;
        private const Int32 KEY_SET_VALUE               = 0x0002;
        private const Int32 KEY_ENUMERATE_SUB_KEYS      = 0x0008;

        #endregion

        #region External functions declarations

        /// <summary>
        /// Releases a native handle. Dispose calls it only in native mode.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Creates the subkey or opens it if it already exists. The disposition output reports
        /// which of the two happened, and CreateSubKey does not read it.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegCreateKeyEx(
            IntPtr hKey,
            String lpSubKey,
            Int32 Reserved,
            String lpClass,
            Int32 dwOptions,
            Int32 samDesired,
            SecurityAttributes lpSecurityAttributes,
            out IntPtr hkResult,
            out Int32 lpdwDisposition);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegDeleteKey(
            IntPtr hKey,
            String lpSubKey);


        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegDeleteValue(
            IntPtr hKey,
            String lpValueName);

        /// <summary>
        /// GetSubKeyNames passes null for the class, reserved and timestamp outputs, so only the
        /// subkey name comes back.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegEnumKeyEx(
            IntPtr hKey,
            Int32 dwIndex,
            StringBuilder lpName,
            out Int32 lpcbName,
            Int32[] lpReserved,
            StringBuilder lpClass,
            Int32[] lpcbClass,
            Int64[] lpftLastWriteTime);

        /// <summary>
        /// The name length is passed by reference: it holds the buffer capacity in characters on
        /// entry and the name length on return. The type and data outputs are null, so only names
        /// are fetched.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegEnumValue(
            IntPtr hKey,
            Int32 dwIndex,
            StringBuilder lpValueName,
            ref Int32 lpcbValueName,
            IntPtr lpReserved_MustBeZero,
            Int32[] lpType,
            Byte[] lpData, 
            Int32[] lpcbData);

        [DllImport("advapi32.dll")]
        private static extern int RegFlushKey(IntPtr hKey);

        /// <summary>
        /// Only the subkey count and value count are passed by reference. GetCounts passes null for
        /// every other output, so no other key information is fetched.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RegQueryInfoKey(
            IntPtr hKey,
            StringBuilder lpClass,
            Int32[] lpcbClass,
            IntPtr lpReserved_MustBeZero,
            ref Int32 lpcSubKeys,
            Int32[] lpcbMaxSubKeyLen,
            Int32[] lpcbMaxClassLen,
            ref Int32 lpcValues,
            Int32[] lpcbMaxValueNameLen,
            Int32[] lpcbMaxValueLen,
            Int32[] lpcbSecurityDescriptor,
            Int32[] lpftLastWriteTime);

        /// <summary>
        /// These RegQueryValueEx overloads call the same native function and differ only in the
        /// type of the data buffer. This lets GetValueInternal read a DWORD straight into an Int32,
        /// a QWORD into an Int64, binary data into a byte array, and strings into a StringBuilder.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32[] lpReserved,
            ref Int32 lpType,
            ref Int32 lpData,
            ref Int32 lpcbData);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32[] lpReserved,
            ref Int32 lpType,
            ref Int64 lpData,
            ref Int32 lpcbData);

        /// <summary>
        /// Byte-array overload. GetValueInternal also calls it with a null buffer and a size of 0
        /// to learn only the type and byte size of a value.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32[] lpReserved,
            ref Int32 lpType,
            [Out] Byte[] lpData,
            ref Int32 lpcbData);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32[] lpReserved,
            ref Int32 lpType,
            [Out] Char[] lpData,
            ref Int32 lpcbData);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegQueryValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32[] lpReserved,
            ref Int32 lpType,
            StringBuilder lpData,
            ref Int32 lpcbData);

        /// <summary>
        /// These RegSetValueEx overloads write strings and binary data from a byte array, a DWORD
        /// from a ref Int32 and a QWORD from a ref Int64. In every case cbData is the data size in
        /// bytes.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegSetValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32 Reserved,
            RegistryValueKind dwType,
            Byte[] lpData, 
            Int32 cbData);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegSetValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32 Reserved,
            RegistryValueKind dwType,
            ref Int32 lpData, 
            Int32 cbData);

        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        private static extern int RegSetValueEx(
            IntPtr hKey,
            String lpValueName,
            Int32 Reserved,
            RegistryValueKind dwType,
            ref Int64 lpData, 
            Int32 cbData);

        /// <summary>
        /// Managed mirror of the native SECURITY_ATTRIBUTES structure. CreateSubKey passes null, so
        /// the new key gets default security and its handle is not inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class SecurityAttributes
        {
            // DO NOT REORDER/CHANGE without viewing corresponding native struct declaration: it IS order dependent !!
            internal int nLength; 
            internal byte[] pSecurityDescriptor;
            internal int bInheritHandle;

            public SecurityAttributes()
            {
                pSecurityDescriptor = null;
            }
        }
        #endregion

        // Instance members
        // ---------------------------------------------------------------------------

        // If regKey is NULL, we use the low-level PInvokes instead
        //
        private IntPtr           handle;
        /// <summary>
        /// In managed mode the handle field holds only a number built from the RegistryKey's hash
        /// code, so every method checks regKey first and uses handle only when regKey is null.
        /// </summary>
        private RegistryKey      regKey;
        /// <summary>
        /// Used only to pick the root name in Path and to pass on to child keys.
        /// </summary>
        private RegistryHive     hive;
        
        /// <summary>
        /// This is the base string that AppendPath extends when child keys are opened or created
        /// from this key.
        /// </summary>
        private String           name;
        private String           path;
        /// <summary>
        /// CreateSubKey reads this flag to decide which registry view flag to add to its access
        /// mask.
        /// </summary>
        private Boolean          redirected;

        /// <summary>
        /// A value of -1 means the count has not been queried yet. After the first query the number
        /// is cached, so subkeys or values added later are not reflected in it.
        /// </summary>
        private Int32            subkeyCount;
        private Int32            valueCount;

        // Constructors
        // ---------------------------------------------------------------------------
        internal SelralinRegistryKey(IntPtr handle, RegistryKey regKey, RegistryHive hive, String name, String path)
        {
            this.handle     = handle;
            this.regKey     = regKey;
            this.hive       = hive;
            this.name       = name;
            this.path       = path;
            // For example, a name containing "Software\Wow6432Node" gives true on a 64-bit machine
            // and false on a 32-bit machine, whatever the name.
            redirected      = SelralinEnvironment.Is64BitMachine && name.Contains("Wow6432Node");

            // The -1 sentinel makes SubKeyCount and ValueCount call GetCounts on their first read.
            subkeyCount     = -1;
            valueCount      = -1;
        }

        /// <summary>
        /// Native-mode code passes this to the native functions. In managed mode it is only the
        /// hash-code number and is not a registry handle.
        /// </summary>
        internal IntPtr Handle
        {
            get { return handle; }
        }

        // Properties
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Gets the name of the key.
        /// </summary>
        /// <value>
        /// The name of the key.
        /// </value>
        public String Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the full path of the key.
        /// </summary>
        /// <value>
        /// The full path of the key.
        /// </value>
        public String Path
        {
            // Maps the hive to its root key name. A hive with no case here leaves hiveName null.
            get
            {
                String hiveName = null;

                switch (hive)
                {
                case RegistryHive.ClassesRoot:
                    hiveName = "HKEY_CLASSES_ROOT";
                    break;

                case RegistryHive.CurrentConfig:
                    hiveName = "HKEY_CURRENT_CONFIG";
                    break;

                case RegistryHive.CurrentUser:
                    hiveName = "HKEY_CURRENT_USER";
                    break;

                case RegistryHive.DynData:
                    hiveName = "HKEY_DYN_DATA";
                    break;

                case RegistryHive.LocalMachine:
                    hiveName = "HKEY_LOCAL_MACHINE";
                    break;

                case RegistryHive.PerformanceData:
                    hiveName = "HKEY_PERFORMANCE_DATA";
                    break;

                case RegistryHive.Users:
                    hiveName = "HKEY_USERS";
                    break;
                }

                // For example, CurrentUser with path "Software\Test" gives
                // "HKEY_CURRENT_USER\Software\Test", and an empty path gives just
                // "HKEY_CURRENT_USER". This uses the path field, not name.
                return path.Length == 0 ? 
                    hiveName : hiveName + "\\" + path;
            }
        }

        /// <summary>
        /// Gets the number of subkeys associated with the registry key.
        /// </summary>
        /// <value>
        /// The number of subkeys associated with the registry key.
        /// </value>
        public Int32 SubKeyCount
        {
            get 
            {
                // Reading either count fills both, so the other property then reads from the
                // cache.
                if (subkeyCount < 0)
                {
                    GetCounts();
                }

                return subkeyCount;
            }
        }

        /// <summary>
        /// Gets the number of values associated with the registry key.
        /// </summary>
        /// <value>
        /// The number of values associated with the registry key.
        /// </value>
        public Int32 ValueCount
        {
            get 
            {
                if (valueCount < 0)
                {
                    GetCounts();
                }

                return valueCount; 
            }
        }

        /// <summary>
        /// Both counts are zeroed first so that neither is still -1 when this method returns, which
        /// stops the properties from querying again.
        /// </summary>
        private void GetCounts()
        {
            subkeyCount = 0;
            valueCount = 0;

            if (regKey == null)
            {
                // A single native call returns both counts through the ref arguments.
                Int32 rc = RegQueryInfoKey(handle, null, null, IntPtr.Zero, ref subkeyCount, 
                    null, null, ref valueCount, null, null, null, null);

                if (rc != SelralinRegistry.ERROR_SUCCESS)
                {
                    SelralinRegistry.Error("SelralinRegistryKey.GetSubKeyCount", rc);
                }
            }
            else
            {
                // Managed mode reads the counts from RegistryKey's own properties.
                subkeyCount = regKey.SubKeyCount;
                valueCount = regKey.ValueCount;
            }
        }

        // Methods
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Closes this key, flushes it to disk (if it contains any modified values)
        /// and releases the Win32 resources associated with the key.
        /// </summary>
        public void Close()
        {
            // Close and Dispose do the same work, so a key should be released through only one of
            // them.
            Dispose();
        }

        /// <summary>
        /// Creates a new subkey or opens an existing subkey for writing.
        /// </summary>
        /// <param name="name">
        /// Name or path of subkey to create or open. This subkey must be an immediate subkey
        /// of the current key.
        /// </param>
        /// <returns>
        /// The created or opened subkey, otherwise NULL if the function fails.
        /// </returns>
        public SelralinRegistryKey CreateSubKey(String name)
        {
            // In native mode an existing subkey is reused through a writable OpenSubKey, and
            // RegCreateKeyEx runs only when that returns null because the key was not found.
            SelralinRegistryKey key = null;

            if (regKey == null)
            {
                // Try to open the requested subkey first
                key = OpenSubKey(name, true);

                // If the requested subkey does not exist, then create it
                if (key == null)
                {
                    // Make a security of access available selection to the function
                    Int32 security = KEY_QUERY_VALUE | KEY_SET_VALUE | KEY_ENUMERATE_SUB_KEYS;

                    // The numeric values of RegistryView.Registry64 and Registry32 equal the
                    // native KEY_WOW64_64KEY and KEY_WOW64_32KEY access flags, so OR-ing the enum
                    // into the mask selects the view. Redirected keys get the 64-bit view and all
                    // other keys the view that OpenSubKey selects.
                    if (redirected)
                        security |= (Int32)RegistryView.Registry64;
                    else if (SelralinRegistry.ForceRedirection)
                        security |= (Int32)RegistryView.Registry32;
                    else if (SelralinEnvironment.IsWowProcess)
                        security |= (Int32)RegistryView.Registry64;

                    SecurityAttributes attribs  = null;
                    IntPtr h                    = IntPtr.Zero;
                    Int32 disposition           = 0;

                    // An options value of 0 asks for an ordinary, non-volatile key.
                    Int32 rc = RegCreateKeyEx(handle, name, 0, null, 
                        0, security, attribs, out h, out disposition);

                    if (rc != SelralinRegistry.ERROR_SUCCESS)
                    {
                        SelralinRegistry.Error("SelralinRegistryKey.CreateSubKey", rc);
                    }

                    // The child's path is this key's name with the subkey name appended.
                    String path = AppendPath(this.name, name);
                    key = new SelralinRegistryKey(h, null, hive, path, path);
                }
            }
            else
            {
                // RegistryKey.CreateSubKey opens or creates the subkey in one call. The child's
                // handle field receives the hash code of reg, and all real work on the child goes
                // through reg.
                RegistryKey reg = regKey.CreateSubKey(name);
                IntPtr h = new IntPtr(reg.GetHashCode());
                String path = AppendPath(this.name, name);

                key = new SelralinRegistryKey(h, reg, hive, path, path);
            }

            return key;
        }

        /// <summary>
        /// Joins two path parts with exactly one backslash taken from the base. For example, "" and
        /// "A" give "A", "Software\" and "A" give "Software\A", and "Software" and "A" also give
        /// "Software\A". The name is not trimmed, so a leading backslash in it is kept.
        /// </summary>
        private String AppendPath(String basePath, String name)
        {
            String path;

            if (basePath.Length == 0)
            {
                path = name;
            }
            else
            {
                if (basePath.EndsWith("\\"))
                {
                    path = String.Format("{0}{1}", basePath, name);
                }
                else
                {
                    path = String.Format("{0}\\{1}", basePath, name);
                }
            }

            return path;
        }


        /// <summary>
        /// Deletes a registry subkey of the current registry key and all other subkeys in the subtree.
        /// </summary>
        /// <param name="keyName">
        /// Name or path of the subkey to delete. This subkey must be an immediate subkey 
        /// of the key represented by the current <see cref="SelralinRegistryKey"/> instance. 
        /// The value of this parameter cannot be NULL.
        /// </param>
        /// <returns>
        /// <b>true</b> if the subkey is deleted successfully, otherwise <b>false</b>.
        /// </returns>
        public Boolean DeleteSubKey(String keyName)
        {
            // In native mode the subtree is removed depth-first. The subkey is opened, each of its
            // children is deleted by a recursive call on the child instance, the subkey is closed,
            // and then it is deleted by name. The method returns false when the subkey cannot
            // be opened or cannot be deleted.
            if (regKey == null)
            {
                Boolean rc = true;
                SelralinRegistryKey subKey = OpenSubKey(keyName);

                if (subKey == null)
                {
                    return false;
                }

                // IMPORTANT: We have to delete any subkeys before deleting the root!
                if (subKey.SubKeyCount > 0)
                {
                    // The names are copied into an array before any deletion, because deleting
                    // while enumerating by index would shift the indexes of the remaining subkeys.
                    String[] subkeys = subKey.GetSubKeyNames();
                    foreach (String subkey in subkeys)
                    {
                        subKey.DeleteSubKey(subkey);
                    }
                }

                // The subkey's own handle is released before this key deletes it by name.
                subKey.Close();
                
                try
                {
                    Int32 error = RegDeleteKey(handle, keyName);
                    rc = error == SelralinRegistry.ERROR_SUCCESS;
                }
                catch (Exception)
                {
                    rc = false;
                }

                return rc;
            }
            else
            {
                // Managed mode removes the whole subtree in one call. A missing subkey is reported
                // by an exception from DeleteSubKeyTree, not by a false return.
                regKey.DeleteSubKeyTree(keyName);
            }

            return true;
        }

        /// <summary>
        /// Deletes the specified value from this key.
        /// </summary>
        /// <param name="name">
        /// Name of value to delete.
        /// </param>
        /// <returns>
        /// <b>true</b> if the value is deleted successfully, otherwise <b>false</b>.
        /// </returns>
        public Boolean DeleteValue(String name)
        {
            // A missing value gives false in both modes. Native mode detects it as
            // ERROR_FILE_NOT_FOUND, and managed mode as the ArgumentException that DeleteValue
            // throws when its second argument is true. Any other native error goes to
            // SelralinRegistry.Error.
            if (regKey == null)
            {
                Int32 error = RegDeleteValue(handle, name);

                if (error == SelralinRegistry.ERROR_FILE_NOT_FOUND)
                {
                    return false;
                }

                if (error != SelralinRegistry.ERROR_SUCCESS)
                {
                    SelralinRegistry.Error("SelralinRegistryKey.DeleteValue", error);
                }
            }
            else
            {
                try
                {
                    regKey.DeleteValue(name, true);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="SelralinRegistryKey"/> instance.
        /// </summary>
        public void Dispose()
        {
            // Native mode closes the raw handle and reports a failed close through
            // SelralinRegistry.Error. Managed mode closes the RegistryKey.
            if (regKey == null)
            {
                Int32 error = RegCloseKey(handle);

                if (error != SelralinRegistry.ERROR_SUCCESS)
                {
                    SelralinRegistry.Error("SelralinRegistryKey.Dispose", error);
                }
            }
            else
            {
                regKey.Close();
            }
        }

        /// <summary>
        /// Writes all the attributes of the specified open registry key into the registry.
        /// </summary>
        public void Flush()
        {
            // Writes pending changes to this key to disk, using the native function or the managed
            // method according to the mode.
            if (regKey == null)
            {
                RegFlushKey(handle);
            }
            else
            {
                regKey.Flush();
            }
        }

        /// <summary>
        /// Retrieves an array of strings containing all the subkey names.
        /// </summary>
        /// <returns>
        /// An array of strings containing all the subkey names.
        /// </returns>
        public String[] GetSubKeyNames()
        {
            // In native mode the array is sized from the cached SubKeyCount, and indexes 0 to
            // count-1 are enumerated. For example, a count of 3 reads indexes 0, 1 and 2. One
            // 256-character buffer is reused, which fits the registry's 255-character limit on key
            // names plus the terminator.
            String[] subkeyNames = null;

            if (regKey == null)
            {
                Int32 count = SubKeyCount;
                subkeyNames = new String[count];

                if (count > 0)
                {
                    StringBuilder name = new StringBuilder(256);

                    for (Int32 index = 0; index < count; index += 1)
                    {
                        // The size is reset on every pass because each enumeration call overwrites
                        // it with the length of the name it returned.
                        Int32 nameSize = name.Capacity;

                        Int32 rc = RegEnumKeyEx(handle, index, name,
                            out nameSize, null, null, null, null);

                        if (rc != SelralinRegistry.ERROR_SUCCESS)
                        {
                            SelralinRegistry.Error("SelralinRegistryKey.GetSubKeyNames", rc);
                        }

                        subkeyNames[index] = name.ToString();
                    }
                }
            }
            else
            {
                subkeyNames = regKey.GetSubKeyNames();
            }

            return subkeyNames;
        }

        /// <summary>
        /// Retrieves the specified value.
        /// </summary>
        /// <param name="name">
        /// The name of the value to retrieve. This string is not case-sensitive.
        /// </param>
        /// <returns>
        /// The value associated with name, or NULL if name is not found.
        /// </returns>
        /// <remarks>
        /// <para>
        /// Since values can succeed the type, the returned object must be type-cast to the
        /// correct type before you can use it in your application.
        /// </para>
        /// <para>
        /// If environment variables are present in an expandable string they will be expanded.
        /// </para>
        /// </remarks>
        /// <example>
        /// Open a subkey and display its default value.
        /// <code>
        /// // Open a subkey (\Software\Talrelor) of the HKEY_CURRENT_USER hive 
        /// // of the registry using an explicit: syntax
        /// SelralinRegistryKey key = SelralinRegistry.CurrentUser.Open(@"Software\Talrelor", true);
        /// 
        /// // Retrieve the default value of the key
        /// Object value = key.GetValue(String.Empty);
        /// 
        /// // Close the registry key (releases handle)
        /// key.Close();
        /// </code>
        /// </example>
        public Object GetValue(String name)
        {
            return GetValueInternal(name, null, true);
        }

        /// <summary>
        /// Retrieves the specified value.
        /// </summary>
        /// <param name="name">
        /// The name of the value to retrieve. This string is not case-sensitive.
        /// </param>
        /// <param name="defaultVal">
        /// The value to return if <i>name</i> does not exist.
        /// </param>
        /// <returns>
        /// The value associated with name, or defaultVal if name is not found.
        /// </returns>
        public Object GetValue(String name, Object defaultVal)
        {
            return GetValueInternal(name, defaultVal, true);
        }

        /// <summary>
        /// Retrieves the specified value.
        /// </summary>
        /// <param name="name">
        /// The name of the value to retrieve. This string is not case-sensitive.
        /// </param>
        /// <param name="defaultVal">
        /// The value to return if <i>name</i> does not exist.
        /// </param>
        /// <returns>
        /// The value associated with name, or defaultVal if name is not found.
        /// </returns>
        /// <remarks>
        /// If the value is of type <see cref="Microsoft.Win32.RegistryValueKind.ExpandString"/> 
        /// and <i>expandVars</i> is <b>true</b>, the environment variables in the
        /// value will be expanded.
        /// </remarks>
        public Object GetValue(String name, Object defaultVal, Boolean expandVars)
        {
            return GetValueInternal(name, defaultVal, expandVars);
        }

        /// <summary>
        /// In native mode a first call with a null buffer and a size of 0 asks only for the value's
        /// type and byte size. A second call then reads the data into a buffer of the matching
        /// type. Managed mode delegates to RegistryKey.
        /// </summary>
        private Object GetValueInternal(String name, Object defaultValue, Boolean expandVars)
        {
            Object val = defaultValue;

            if (regKey == null)
            {
                Int32 type = 0;
                Int32 size = 0;
                Int32 rc = RegQueryValueEx(handle, name, null, 
                    ref type, (Byte[])null, ref size);

                // A missing value returns the default unchanged, which is null for the
                // one-argument GetValue.
                if (rc == SelralinRegistry.ERROR_FILE_NOT_FOUND)
                {
                    return val;
                }

                if (rc != SelralinRegistry.ERROR_SUCCESS)
                {
                    SelralinRegistry.Error("SelralinRegistryKey.GetValue", rc);
                }
                
                switch (type)
                {
                    case REG_SZ:
                    {
                        // The size is in bytes, so it is divided by the 2-byte Char to get a
                        // capacity in characters. For example, "abc" is reported as 8 bytes (three
                        // characters plus the terminator), which gives a capacity of 4.
                        StringBuilder buf = new StringBuilder(size / sizeof(Char));
                        rc = RegQueryValueEx(handle, name, null, 
                            ref type, buf, ref size);
                        
                        val = buf.ToString();
                        break;
                    }

                    case REG_EXPAND_SZ:
                    {
                        StringBuilder buf = new StringBuilder(size / sizeof(Char));
                        rc = RegQueryValueEx(handle, name, null, 
                            ref type, buf, ref size);

                        // Environment variables are expanded only when the caller asked for it.
                        // Otherwise the raw string, with its %NAME% tokens, is returned.
                        if (expandVars)
                        {
                            val = Environment.ExpandEnvironmentVariables(buf.ToString());
                        }
                        else
                        {
                            val = buf.ToString();
                        }

                        break;
                    }
                    
                    // Binary and big-endian DWORD data are both returned as raw byte arrays, with
                    // no byte-order conversion.
                    case REG_BINARY:
                    case REG_DWORD_BIG_ENDIAN:
                    {
                        Byte[] buf = new Byte[size];
                        rc = RegQueryValueEx(handle, name, null, 
                            ref type, buf, ref size);

                        val = buf;
                        break;
                    }
                    
                    // A DWORD is read directly into an Int32 and returned boxed. The size from the
                    // first call is 4 bytes.
                    case REG_DWORD:
                    {
                        Int32 data = 0;
                        rc = RegQueryValueEx(handle, name, null, 
                            ref type, ref data, ref size);

                        val = data;
                        break;
                    }
                    
                    case REG_MULTI_SZ:
                    {
                        break;
                    }
                    
                    // A QWORD is read directly into an Int64 and returned boxed. The size from the
                    // first call is 8 bytes.
                    case REG_QWORD:
                    {
                        Int64 data = 0;
                        rc = RegQueryValueEx(handle, name, null, 
                            ref type, ref data, ref size);

                        val = data;
                        break;
                    }
                }
            }
            else
            {
                // Managed mode passes the same default value on to RegistryKey.GetValue.
                val = regKey.GetValue(name, defaultValue);
            }

            return val;
        }

        /// <summary>
        /// Retrieves the array of strings that contains all the value names associated with this key.
        /// </summary>
        /// <returns>
        /// An array of strings that contains all the value names associated with this key, 
        /// otherwise an empty array if there are no value names.
        /// </returns>
        public String[] GetValueNames()
        {
            // The count comes from the cached ValueCount. A count of zero gives an empty array,
            // never null.
            String[] valueNames;
            Int32 count = ValueCount;

            if (count > 0)
            {
                Int32 rc = 0;

                if (regKey == null)
                {
                    // Native mode enumerates the value names by index into a reused 256-character
                    // buffer.
                    valueNames = new String[count];
                    
                    StringBuilder name = new StringBuilder(256);
                    for (Int32 index = 0; index < count; index += 1)
                    {
                        // This is the buffer capacity in characters. It is reset on every pass
                        // because RegEnumValue overwrites it with the length of the name.
                        Int32 nameSize = name.Capacity;

                        rc = RegEnumValue(handle, index, name, 
                            ref nameSize, IntPtr.Zero, null, null, null);

                        // Add it to the array on success only
                        if (rc == SelralinRegistry.ERROR_SUCCESS)
                        {
                            // An index whose enumeration call fails leaves a null entry in the
                            // array.
                            valueNames[index] = name.ToString();
                        }
                    }
                }
                else
                {
                    valueNames = regKey.GetValueNames();
                }

                // In managed mode rc stays 0, so this check only ever reports the result of the
                // last native enumeration call.
                if (rc != SelralinRegistry.ERROR_SUCCESS)
                {
                    SelralinRegistry.Error("GetValueNames", rc);
                }
            }
            else
            {
                valueNames = new String[0];
            }

            return valueNames;
        }

        /// <summary>
        /// Opens a subkey as read-only.
        /// </summary>
        /// <param name="name">
        /// Name or path of the subkey to open. This subkey must be an immediate subkey 
        /// of the key represented by the current <see cref="SelralinRegistryKey"/> instance. 
        /// This value is not case-sensitive. The value of this parameter cannot be NULL.
        /// </param>
        /// <returns>
        /// The subkey requested, or NULL if the subkey is not found or the 
        /// current user does not have the required permissions.
        /// </returns>
        public SelralinRegistryKey OpenSubKey(String name)
        {
            return OpenSubKey(name, false);
        }

        /// <summary>
        /// Opens a subkey with write access.
        /// </summary>
        /// <param name="name">
        /// Name or path of the subkey to open.
        /// </param>
        /// <param name="writable">
        /// Set to <b>true</b> if you need write access to the key.
        /// </param>
        /// <returns>
        /// The requested subkey, or NULL if the operation failed because the subkey 
        /// does not exist, or current user does not have the necessary access permissions.
        /// </returns>
        public SelralinRegistryKey OpenSubKey(String name, Boolean writable)
        {
            // The native access mask always includes query and enumerate rights, and adds
            // set-value rights when writable is true. ForceRedirection selects the 32-bit view,
            // and otherwise a WOW process selects the 64-bit view. If neither applies, no view
            // flag is added.
            SelralinRegistryKey key = null;

            if (regKey == null)
            {
                IntPtr h;

                Int32 security = KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS;
                if (SelralinRegistry.ForceRedirection)
                {
                    security |= (Int32)RegistryView.Registry32;
                }
                else if (SelralinEnvironment.IsWowProcess)
                {
                    security |= (Int32)RegistryView.Registry64;
                }

                if (writable)
                {
                    security |= KEY_SET_VALUE;
                }

                Int32 rc = SelralinRegistry.RegOpenKeyEx(handle, name, 0, security, out h);

                // A missing subkey returns null. Any other failure code goes to SelralinRegistry.Error
                // before the child key is built.
                if (rc != SelralinRegistry.ERROR_FILE_NOT_FOUND)
                {
                    if (rc != SelralinRegistry.ERROR_SUCCESS)
                    {
                        SelralinRegistry.Error("SelralinRegistryKey.OpenSubKey", rc);
                    }

                    String path = AppendPath(this.name, name);
                    key = new SelralinRegistryKey(h, null, hive, path, path);
                }
            }
            else
            {
                // RegistryKey.OpenSubKey returns null for a missing subkey, and in that case key
                // stays null.
                RegistryKey reg = regKey.OpenSubKey(name, writable);

                if (reg != null)
                {
                    String path = AppendPath(this.name, name);
                    IntPtr h    = new IntPtr(reg.GetHashCode());

                    // The full appended path is stored as both the name and the path of the child,
                    // so that child's own subkeys are appended to the full path.
                    key = new SelralinRegistryKey(h, reg, hive, path, path);
                }
            }

            return key;
        }

        /// <summary>
        /// Sets the specified value.
        /// </summary>
        /// <param name="name">
        /// The name of the value to store.
        /// </param>
        /// <param name="value">
        /// The data to store.
        /// </param>
        public void SetValue(String name, Object value)
        {
            SetValue(name, value, RegistryValueKind.Unknown);
        }

        /// <summary>
        /// Sets the specified value.
        /// </summary>
        /// <param name="name">
        /// The name of the value to store.
        /// </param>
        /// <param name="value">
        /// The data to store.
        /// </param>
        /// <param name="valueKind">
        /// The registry data type to use when storing the data.
        /// </param>
        /// <remarks>
        /// If <i>valueKind</i> is <b>Unknown</b>, the data type is inferred from <i>value</i>:
        /// <b>Int32</b> is stored as a DWord, <b>Byte[]</b> as Binary, <b>String[]</b> as
        /// MultiString and anything else that is not an array as String. Any other array
        /// type causes an <see cref="ArgumentOutOfRangeException"/> to be thrown.
        /// </remarks>
        public void SetValue(String name, Object value, RegistryValueKind valueKind)
        {
            // An empty name is rejected as well as a null one, so this method cannot write a key's
            // unnamed default value.
            if (name == null || name.Length == 0)
            {
                throw new ArgumentNullException("name", "name is required");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // When no kind is given, it is inferred from the runtime type of the value before
            // either mode runs.
            if (valueKind == RegistryValueKind.Unknown)
            {
                valueKind = InferValueKind(value);
            }

            // Managed mode passes the resolved kind on to RegistryKey.SetValue and skips the
            // native status mapping below.
            if (regKey != null)
            {
                regKey.SetValue(name, value, valueKind);
                return;
            }

            // The status starts at 0, and any branch that makes no native call leaves it there.
            Int32 status = 0;

            try
            {
                switch (valueKind)
                {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    if (!SelralinRegistry.IsWideCharSet)
                    {
                        break;
                    }

                    // The string is encoded as UTF-16 with two zero bytes added for the
                    // terminator. For example, "ab" becomes 4 bytes plus 2, and 6 is passed as
                    // cbData.
                    String strData = value.ToString();
                    Byte[] valBuf  = Encoding.Unicode.GetBytes(strData);
                    Byte[] convertedData = new Byte[valBuf.Length + 2];

                    Array.Copy(valBuf, 0, convertedData, 0, valBuf.Length);
                    status = RegSetValueEx(handle, name, 0, valueKind, convertedData, convertedData.Length);
                    break;

                case RegistryValueKind.Binary:
                    // A value that is not a byte array throws InvalidCastException here, which the
                    // handlers below turn into an ArgumentException.
                    Byte[] data = (Byte[])value;
                    status = RegSetValueEx(handle, name, 0, RegistryValueKind.Binary, data, data.Length);
                    break;

                case RegistryValueKind.DWord:
                    // The conversion uses the invariant culture. For example, "42" becomes 42,
                    // "abc" throws FormatException and 3000000000L throws OverflowException, and
                    // both exceptions become ArgumentException. The data is 4 bytes.
                    Int32 intData = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                    status = RegSetValueEx(handle, name, 0, RegistryValueKind.DWord, ref intData, 4);
                    break;

                case RegistryValueKind.QWord:
                    // The value is converted the same way, to an Int64 written as 8 bytes.
                    Int64 int64Data = Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
                    status = RegSetValueEx(handle, name, 0, RegistryValueKind.QWord, ref int64Data, 8);
                    break;

                case RegistryValueKind.MultiString:
                    SetMultiStringValue(name, value);
                    break;
                }
            }
            catch (System.OverflowException)
            {
                // Every conversion or cast failure in the switch is reported to the caller as this
                // one ArgumentException.
                throw new ArgumentException("Mismatched data type");
            }
            catch (System.InvalidOperationException)
            {
                throw new ArgumentException("Mismatched data type");
            }
            catch (System.FormatException)
            {
                throw new ArgumentException("Mismatched data type");
            }
            catch (System.InvalidCastException)
            {
                throw new ArgumentException("Mismatched data type");
            }

            // Maps the native status to an exception: not found becomes ArgumentException, access
            // denied becomes UnauthorizedAccessException, an invalid handle becomes Exception, and
            // any other non-success code becomes a generic Exception.
            switch (status)
            {
            case SelralinRegistry.ERROR_FILE_NOT_FOUND:
                throw new ArgumentException("Key not found", "name");

            case SelralinRegistry.ERROR_ACCESS_DENIED:
                throw new UnauthorizedAccessException("Key inaccessible");

            case SelralinRegistry.ERROR_INVALID_HANDLE:
                throw new Exception("Invalid registry handle");
            
            case SelralinRegistry.ERROR_SUCCESS:
                break;

            default:
                throw new Exception("Unknown exception");
            }
        }

        /// <summary>
        /// Only Int32 maps to DWord. Any other non-array value, such as an Int64 or a double, maps
        /// to String. For example, 5L is stored as the string "5".
        /// </summary>
        private RegistryValueKind InferValueKind(Object value)
        {
            if (value is Int32)
            {
                return RegistryValueKind.DWord;
            }
            else if (value is Array)
            {
                if (value is Byte[])
                {
                    return RegistryValueKind.Binary;
                }
                else if (value is String[])
                {
                    return RegistryValueKind.MultiString;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("value", 
                        "Supported value data types include Binary, DWord, MultiString and String");
                }
            }
            else
            {
                return RegistryValueKind.String;
            }
        }

        private void SetMultiStringValue(String name, Object value)
        {
        }
    }
}
