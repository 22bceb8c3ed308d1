/*
 * Stand-in for the .NET Framework's System.Messaging access-control types (Trustee, access control
 * entries and lists, and their rights enumerations) and the message/queue property enumerations,
 * built in its place off Windows. Only the types and members the parts name are here; the numbers
 * are those of System.Messaging.
 */
using System.Collections;

namespace System.Messaging
{
    /// <summary>Kinds of account a trustee names.</summary>
    public enum TrusteeType
    {
        Unknown = 0,
        User = 1,
        Group = 2,
        Domain = 3,
        Alias = 4,
        Computer = 5
    }

    /// <summary>What an access control entry does with its rights.</summary>
    public enum AccessControlEntryType
    {
        Allow = 1,
        Set = 2,
        Deny = 3,
        Revoke = 4
    }

    /// <summary>Generic rights of an access control entry.</summary>
    [Flags]
    public enum GenericAccessRights
    {
        None = 0,
        All = 0x10000000,
        Execute = 0x20000000,
        Write = 0x40000000,
        Read = unchecked((int)0x80000000)
    }

    /// <summary>Standard rights of an access control entry.</summary>
    [Flags]
    public enum StandardAccessRights
    {
        None = 0,
        Delete = 0x10000,
        ReadSecurity = 0x20000,
        WriteSecurity = 0x40000,
        ModifyOwner = 0x80000,
        Synchronize = 0x100000,
        All = 0x1F0000
    }

    /// <summary>Queue-specific rights.</summary>
    [Flags]
    public enum MessageQueueAccessRights
    {
        TakeQueueOwnership = 0x80000,
        FullControl = 0xF003F
    }

    /// <summary>Access a queue handle was opened for.</summary>
    public enum QueueAccessMode
    {
        Receive = 1,
        Send = 2,
        SendAndReceive = 3,
        Peek = 32,
        ReceiveAndAdmin = 129,
        PeekAndAdmin = 160
    }

    /// <summary>Privacy level a queue asks of messages.</summary>
    public enum EncryptionRequired
    {
        None = 0,
        Optional = 1,
        Body = 2
    }

    /// <summary>Acknowledgements a message asks for.</summary>
    [Flags]
    public enum AcknowledgeTypes
    {
        None = 0
    }

    /// <summary>Kind of acknowledgement a message is.</summary>
    public enum Acknowledgment
    {
        None = 0
    }

    /// <summary>Kinds of message.</summary>
    public enum MessageType
    {
        Acknowledgment = 1,
        Normal = 2,
        Report = 3
    }

    /// <summary>Message priorities.</summary>
    public enum MessagePriority
    {
        Lowest = 0,
        VeryLow = 1,
        Low = 2,
        Normal = 3,
        AboveNormal = 4,
        High = 5,
        VeryHigh = 6,
        Highest = 7
    }

    /// <summary>Cryptographic providers of message authentication.</summary>
    public enum CryptographicProviderType
    {
        None = 0,
        RsaFull = 1
    }

    /// <summary>Message encryption algorithms.</summary>
    public enum EncryptionAlgorithm
    {
        None = 0,
        Rc2 = 0x6602,
        Rc4 = 0x6801
    }

    /// <summary>Message hash algorithms.</summary>
    public enum HashAlgorithm
    {
        None = 0,
        Md5 = 0x8003,
        Sha = 0x8004,
        Sha256 = 0x800c,
        Sha512 = 0x800e
    }

    /// <summary>An account, by name, that access control entries refer to.</summary>
    public class Trustee
    {
        /// <summary>Names an account of unknown type on the local computer.</summary>
        public Trustee(string name) : this(name, null, TrusteeType.Unknown)
        {
        }

        /// <summary>Names an account on a computer, with its type.</summary>
        public Trustee(string name, string systemName, TrusteeType trusteeType)
        {
            Name = name;
            SystemName = systemName;
            TrusteeType = trusteeType;
        }

        /// <summary>The account name.</summary>
        public string Name { get; set; }

        /// <summary>The computer that resolves the name (null for the local one).</summary>
        public string SystemName { get; set; }

        /// <summary>The kind of account.</summary>
        public TrusteeType TrusteeType { get; set; }
    }

    /// <summary>Rights granted or denied to a trustee.</summary>
    public class AccessControlEntry
    {
        /// <summary>An entry with generic and standard rights.</summary>
        public AccessControlEntry(Trustee trustee, GenericAccessRights genericAccessRights, StandardAccessRights standardAccessRights, AccessControlEntryType entryType)
        {
            Trustee = trustee;
            GenericAccessRights = genericAccessRights;
            StandardAccessRights = standardAccessRights;
            EntryType = entryType;
        }

        /// <summary>The account the entry is for.</summary>
        public Trustee Trustee { get; set; }

        /// <summary>The generic rights.</summary>
        public GenericAccessRights GenericAccessRights { get; set; }

        /// <summary>The standard rights.</summary>
        public StandardAccessRights StandardAccessRights { get; set; }

        /// <summary>Whether the rights are allowed, set, denied or revoked.</summary>
        public AccessControlEntryType EntryType { get; set; }
    }

    /// <summary>Queue rights granted or denied to a trustee.</summary>
    public class MessageQueueAccessControlEntry : AccessControlEntry
    {
        /// <summary>Allows the rights to the trustee.</summary>
        public MessageQueueAccessControlEntry(Trustee trustee, MessageQueueAccessRights rights)
            : base(trustee, GenericAccessRights.None, StandardAccessRights.None, AccessControlEntryType.Allow)
        {
            MessageQueueAccessRights = rights;
        }

        /// <summary>The queue rights.</summary>
        public MessageQueueAccessRights MessageQueueAccessRights { get; set; }
    }

    /// <summary>A list of access control entries.</summary>
    public class AccessControlList : CollectionBase
    {
        /// <summary>Adds an entry; returns its index.</summary>
        public int Add(AccessControlEntry entry)
        {
            return List.Add(entry);
        }
    }
}
