/*
 * Stand-in for the .NET Framework's System.DirectoryServices DirectoryEntry and its collections,
 * built in its place off Windows, for ADSI's WinNT provider only: this machine's local users and
 * groups (the Windows account database), with only the members the parts call. "WinNT://<this
 * machine>" is the computer, whose Children are its users and groups; "WinNT://<this machine>/<name>"
 * is one of them. Accounts are kept in the managed registry under
 * HKLM\SOFTWARE\DirectoryServicesStandIn: Users\<name> and Groups\<name> (key names lower-cased, as
 * names are matched ignoring case), the account's name in the value StandInName, its properties
 * (UserFlags, Description, ...) as values of their own names, a user's password only as a salted
 * PBKDF2 hash (StandInPasswordHash), a group's members as the ADs paths in StandInMembers. Failures
 * are those of Windows: COMException with the Win32 error as HRESULT; a failing Invoke throws
 * TargetInvocationException around it (an existing member: "The specified account name is already
 * a member of the group."). Another machine or another provider fails with COMException.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace System.DirectoryServices
{
    /// <summary>A failure reported by the directory service.</summary>
    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, int errorCode) : base(message, errorCode)
        {
        }
    }

    /// <summary>The computer, or one of its local users or groups.</summary>
    public class DirectoryEntry : Component
    {
        internal const string StoreKey = @"SOFTWARE\DirectoryServicesStandIn";
        private const string Scheme = "WinNT://";
        private static readonly string[] WellKnown = { "SYSTEM", "LOCAL SERVICE", "NETWORK SERVICE", "SERVICE", "INTERACTIVE", "NETWORK", "BATCH", "AUTHENTICATED USERS", "ANONYMOUS LOGON" };

        private readonly string _name;
        private string _schemaClass;
        private bool _isNew;
        private string _passwordHash;
        private readonly Dictionary<string, object> _changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Binds to "WinNT://&lt;machine&gt;" or "WinNT://&lt;machine&gt;/&lt;account&gt;" (checked at first use, as ADSI does).</summary>
        public DirectoryEntry(string path)
        {
            Path = path;
            string[] parts = path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase) ? path.Substring(Scheme.Length).Split('/') : new string[0];
            if (parts.Length < 1 || parts.Length > 2 || parts.Any(string.IsNullOrEmpty))
                throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
            Machine = parts[0];
            if (parts.Length == 2)
                _name = parts[1];
            else
                _schemaClass = "Computer";
        }

        private DirectoryEntry(string machine, string name, string schemaClass, bool isNew) : this(Scheme + machine + "/" + name)
        {
            _schemaClass = schemaClass;
            _isNew = isNew;
        }

        /// <summary>The ADs path the entry was bound with.</summary>
        public string Path { get; private set; }

        private string Machine { get; set; }

        /// <summary>The account's name, or the computer's.</summary>
        public string Name
        {
            get { return _name == null ? Machine : (string)(Read(Key(), "StandInName") ?? _name); }
        }

        /// <summary>"Computer", "User" or "Group".</summary>
        public string SchemaClassName
        {
            get
            {
                if (_schemaClass == null)
                    _schemaClass = Read(@"Users\" + _name, "StandInName") != null ? "User" : Read(@"Groups\" + _name, "StandInName") != null ? "Group" : null;
                if (_schemaClass == null)
                    throw NotFound();
                return _schemaClass;
            }
        }

        /// <summary>The users and groups of the computer.</summary>
        public DirectoryEntries Children
        {
            get
            {
                CheckMachine();
                if (_name != null)
                    throw new NotSupportedException("The stand-in holds the children of the computer only.");
                return new DirectoryEntries(this);
            }
        }

        /// <summary>The entry's properties; values set are stored by CommitChanges.</summary>
        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        /// <summary>
        /// Calls an ADSI method: SetPassword(password) and Put(name, value) on a user (kept until
        /// CommitChanges on a new one), Add(member path) on a group (at once).
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            try
            {
                switch (methodName.ToLowerInvariant())
                {
                    case "setpassword":
                        _passwordHash = Hash((string)args[0]);
                        if (!_isNew)
                            Write(Key(), "StandInPasswordHash", _passwordHash);
                        return null;
                    case "put":
                        _changes[(string)args[0]] = args[1];
                        return null;
                    case "add":
                        AddMember((string)args[0]);
                        return null;
                }
            }
            catch (COMException e)
            {
                throw new TargetInvocationException(e);
            }
            throw new COMException("Unknown name. (Exception from HRESULT: 0x80020006 (DISP_E_UNKNOWNNAME))", unchecked((int)0x80020006));
        }

        /// <summary>Creates a new account, or stores the properties set on an existing one.</summary>
        public void CommitChanges()
        {
            string key = Key();
            if (_isNew)
            {
                if (Exists(_name))
                    throw new COMException(_schemaClass == "User" ? "The account already exists." : "The specified local group already exists.",
                        unchecked(_schemaClass == "User" ? (int)0x800708B0 : (int)0x80070563));
                Write(key, "StandInName", _name);
                if (_schemaClass == "Group")
                    Write(key, "StandInMembers", new string[0]);
                _isNew = false;
            }
            else if (Read(key, "StandInName") == null)
                throw NotFound();
            if (_passwordHash != null)
                Write(key, "StandInPasswordHash", _passwordHash);
            foreach (KeyValuePair<string, object> change in _changes)
                Write(key, change.Key, change.Value);
            _changes.Clear();
        }

        /// <summary>Lets go of the entry.</summary>
        public void Close()
        {
        }

        internal object GetProperty(string name)
        {
            object value;
            return _changes.TryGetValue(name, out value) ? value : _isNew ? null : Read(Key(), name);
        }

        internal void SetProperty(string name, object value)
        {
            _changes[name] = value;
        }

        internal DirectoryEntry Child(string name, string schemaClass, bool isNew)
        {
            return new DirectoryEntry(Machine, name, schemaClass, isNew);
        }

        internal bool Exists(string name)
        {
            return Read(@"Users\" + name, "StandInName") != null || Read(@"Groups\" + name, "StandInName") != null;
        }

        /// <summary>The store key of this account, relative to StoreKey.</summary>
        internal string Key()
        {
            CheckMachine();
            return (SchemaClassName == "User" ? @"Users\" : @"Groups\") + _name.ToLowerInvariant();
        }

        internal static COMException NotFound()
        {
            return new COMException("The user name could not be found.", unchecked((int)0x800708AD));
        }

        private void CheckMachine()
        {
            if (!IsThisMachine(Machine))
                throw new COMException("The network path was not found.", unchecked((int)0x80070035));
        }

        private static bool IsThisMachine(string machine)
        {
            return machine == "." || machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || machine.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Adds a member given by its ADs path: a well-known NT AUTHORITY identity or an account of this machine.</summary>
        private void AddMember(string memberPath)
        {
            string key = Key();
            if (SchemaClassName != "Group")
                throw new COMException("Unknown name.", unchecked((int)0x80020006));
            string[] parts = memberPath.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase) ? memberPath.Substring(Scheme.Length).Split('/') : new string[0];
            bool known = parts.Length == 2 && (parts[0].Equals("NT AUTHORITY", StringComparison.OrdinalIgnoreCase)
                ? WellKnown.Contains(parts[1], StringComparer.OrdinalIgnoreCase)
                : IsThisMachine(parts[0]) && Exists(parts[1]));
            if (!known)
                throw NotFound();
            string member = Scheme + string.Join("/", parts);
            List<string> members = ((string[])Read(key, "StandInMembers") ?? new string[0]).ToList();
            if (members.Contains(member, StringComparer.OrdinalIgnoreCase))
                throw new COMException("The specified account name is already a member of the group.", unchecked((int)0x80070562));
            members.Add(member);
            Write(key, "StandInMembers", members.ToArray());
        }

        /// <summary>A salted PBKDF2 hash of the password, as "salt:hash" in base64; the password itself is not kept.</summary>
        private static string Hash(string password)
        {
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000))
                return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        /// <summary>A value of a store key, or null; the key is opened and closed here.</summary>
        internal static object Read(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(StoreKey + @"\" + key.ToLowerInvariant()))
                return k == null ? null : k.GetValue(name);
        }

        private static void Write(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(StoreKey + @"\" + key.ToLowerInvariant()))
            {
                k.SetValue(name, value);
                k.Flush();
            }
        }

        /// <summary>The names of the accounts of one kind ("Users" or "Groups").</summary>
        internal static string[] Names(string kind)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(StoreKey + @"\" + kind.ToLowerInvariant()))
                return k == null ? new string[0] : k.GetSubKeyNames().Select(n => (string)Read(kind + @"\" + n, "StandInName")).Where(n => n != null).ToArray();
        }

        /// <summary>Deletes an account and takes it out of every group.</summary>
        internal void Delete()
        {
            string key = Key();
            if (Read(key, "StandInName") == null)
                throw NotFound();
            Registry.LocalMachine.DeleteSubKeyTree(StoreKey + @"\" + key.ToLowerInvariant(), false);
            string path = Scheme + Machine + "/" + _name;
            foreach (string group in Names("Groups"))
            {
                string[] members = (string[])Read(@"Groups\" + group, "StandInMembers") ?? new string[0];
                if (members.Contains(path, StringComparer.OrdinalIgnoreCase))
                    Write(@"Groups\" + group, "StandInMembers", members.Where(m => !m.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray());
            }
        }
    }

    /// <summary>The users and groups of a computer.</summary>
    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry _computer;

        internal DirectoryEntries(DirectoryEntry computer)
        {
            _computer = computer;
        }

        /// <summary>Each user, then each group.</summary>
        public IEnumerator GetEnumerator()
        {
            return DirectoryEntry.Names("Users").Select(n => _computer.Child(n, "User", false))
                .Concat(DirectoryEntry.Names("Groups").Select(n => _computer.Child(n, "Group", false))).GetEnumerator();
        }

        /// <summary>A new "user" or "group", created by its CommitChanges.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            string schemaClass = schemaClassName.Equals("user", StringComparison.OrdinalIgnoreCase) ? "User"
                : schemaClassName.Equals("group", StringComparison.OrdinalIgnoreCase) ? "Group" : null;
            if (schemaClass == null)
                throw new COMException("The specified directory service attribute or value does not exist.", unchecked((int)0x8007200A));
            return _computer.Child(name, schemaClass, true);
        }

        /// <summary>Deletes the account at once.</summary>
        public void Remove(DirectoryEntry entry)
        {
            entry.Delete();
        }
    }

    /// <summary>The properties of an entry, by name.</summary>
    public class PropertyCollection
    {
        private readonly DirectoryEntry _entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            _entry = entry;
        }

        /// <summary>The named property.</summary>
        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(_entry, propertyName); }
        }
    }

    /// <summary>One property of an entry.</summary>
    public class PropertyValueCollection
    {
        private readonly DirectoryEntry _entry;
        private readonly string _name;

        internal PropertyValueCollection(DirectoryEntry entry, string name)
        {
            _entry = entry;
            _name = name;
        }

        /// <summary>The property's value; a value set is stored by CommitChanges.</summary>
        public object Value
        {
            get { return _entry.GetProperty(_name); }
            set { _entry.SetProperty(_name, value); }
        }
    }
}
