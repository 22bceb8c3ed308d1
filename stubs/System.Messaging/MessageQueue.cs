/*
 * Stand-in for the .NET Framework's System.Messaging MessageQueue, Message and their helpers
 * (Message Queuing), built in its place off Windows, with only the members the parts call. Queues
 * live on the local machine only, under the folder named by the environment variable
 * MSMQ_STANDIN_ROOT (when unset: <temp>/msmq-standin); while that folder does not exist Message
 * Queuing counts as not installed and every call fails with MessageQueueException. A private queue
 * ".\private$\Name" (also "HOST\private$\Name" or "FormatName:DIRECT=OS:HOST\private$\Name" with
 * HOST this machine) is the folder <root>/private$/name (names lower-cased, as MSMQ keeps them).
 * Each message sent is a file <ticks>.msg in that folder (XML: id, label, priority, app-specific,
 * correlation id, sent time, source machine, body in base64); messages are read oldest first, and
 * a receive takes a file by renaming it, so several processes can share a queue. Permissions set
 * are appended to the queue's "permissions" file. A queue on another machine, or one that does not
 * exist, fails with MessageQueueException, as does creating one that exists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace System.Messaging
{
    /// <summary>Thrown when a Message Queuing operation fails.</summary>
    public class MessageQueueException : ExternalException
    {
        internal MessageQueueException(string message) : base(message)
        {
        }
    }

    /// <summary>Handles the end of an asynchronous receive.</summary>
    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    /// <summary>Carries the asynchronous receive that completed; pass it to EndReceive.</summary>
    public class ReceiveCompletedEventArgs : EventArgs
    {
        internal ReceiveCompletedEventArgs(IAsyncResult result)
        {
            AsyncResult = result;
        }

        /// <summary>The completed receive.</summary>
        public IAsyncResult AsyncResult { get; set; }
    }

    /// <summary>Which message properties are read; the stand-in always reads all of them.</summary>
    public class MessagePropertyFilter
    {
        /// <summary>Asks for every property.</summary>
        public void SetAll()
        {
        }
    }

    /// <summary>A private queue on this machine, kept as a folder of message files.</summary>
    public class MessageQueue : Component
    {
        private readonly CancellationTokenSource closing = new CancellationTokenSource();

        /// <summary>Refers to a queue by path or direct format name; nothing is checked until it is used.</summary>
        public MessageQueue(string path)
        {
            Path = path;
            MessageReadPropertyFilter = new MessagePropertyFilter();
        }

        /// <summary>Raised when a receive started with BeginReceive completes.</summary>
        public event ReceiveCompletedEventHandler ReceiveCompleted;

        /// <summary>The path or format name the queue was opened with.</summary>
        public string Path { get; private set; }

        /// <summary>The queue's name on its machine, e.g. private$\eventqueue.</summary>
        public string QueueName
        {
            get { return Parse(Path)[1]; }
        }

        /// <summary>The direct format name of the queue.</summary>
        public string FormatName
        {
            get { return "DIRECT=OS:" + Parse(Path)[0] + "\\" + QueueName; }
        }

        /// <summary>The queue label; the stand-in's queues have none.</summary>
        public string Label
        {
            get { return ""; }
        }

        /// <summary>When the queue was created.</summary>
        public DateTime CreateTime
        {
            get { return Directory.GetCreationTime(Existing()); }
        }

        /// <summary>When the queue's properties last changed: they never change after creation.</summary>
        public DateTime LastModifyTime
        {
            get { return CreateTime; }
        }

        /// <summary>Whether the queue can be read: true when it exists.</summary>
        public bool CanRead
        {
            get { return Directory.Exists(Folder(Path)); }
        }

        /// <summary>Whether the queue can be written: true when it exists.</summary>
        public bool CanWrite
        {
            get { return CanRead; }
        }

        /// <summary>Private queues have no identifier.</summary>
        public Guid Id => Guid.Empty;
        /// <summary>No category is set.</summary>
        public Guid Category => Guid.Empty;
        /// <summary>The default base priority.</summary>
        public short BasePriority => 0;
        /// <summary>The handle is opened for send and receive.</summary>
        public QueueAccessMode AccessMode => QueueAccessMode.SendAndReceive;
        /// <summary>Messages need no authentication.</summary>
        public bool Authenticate => false;
        /// <summary>Receives are shared.</summary>
        public bool DenySharedReceive => false;
        /// <summary>Encryption is optional.</summary>
        public EncryptionRequired EncryptionRequired => EncryptionRequired.Optional;
        /// <summary>No journal limit.</summary>
        public long MaximumJournalSize => uint.MaxValue;
        /// <summary>No queue limit.</summary>
        public long MaximumQueueSize => uint.MaxValue;
        /// <summary>No multicast address.</summary>
        public string MulticastAddress => "";
        /// <summary>Queues are created non-transactional.</summary>
        public bool Transactional => false;
        /// <summary>No journal is kept.</summary>
        public bool UseJournalQueue => false;

        /// <summary>Which message properties are read.</summary>
        public MessagePropertyFilter MessageReadPropertyFilter { get; set; }

        /// <summary>The root folder of the queues: MSMQ_STANDIN_ROOT, else &lt;temp&gt;/msmq-standin.</summary>
        internal static string Root
        {
            get { return Environment.GetEnvironmentVariable("MSMQ_STANDIN_ROOT") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "msmq-standin"); }
        }

        /// <summary>Whether the queue exists.</summary>
        public static bool Exists(string path)
        {
            return Directory.Exists(Folder(path));
        }

        /// <summary>Creates a queue; throws MessageQueueException when it exists.</summary>
        public static MessageQueue Create(string path)
        {
            if (Exists(path))
                throw new MessageQueueException("A queue with the same path name already exists.");
            Directory.CreateDirectory(Folder(path));
            return new MessageQueue(path);
        }

        /// <summary>Deletes a queue and its messages; throws MessageQueueException when it does not exist.</summary>
        public static void Delete(string path)
        {
            Directory.Delete(new MessageQueue(path).Existing(), true);
        }

        /// <summary>Lists the private queues of this machine ("." or its name).</summary>
        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            string folder = System.IO.Path.GetDirectoryName(Folder(machineName + "\\private$\\x"));
            return (Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => new MessageQueue("FormatName:DIRECT=OS:" + machineName + "\\private$\\" + System.IO.Path.GetFileName(d)))
                .ToArray();
        }

        /// <summary>Writes the message to the queue as a new file.</summary>
        public void Send(Message message)
        {
            string folder = Existing();
            byte[] body = ReadAll(message.BodyStream);
            for (long lookupId = DateTime.UtcNow.Ticks; ; lookupId++)
            {
                // Written under a temporary name and then renamed, so readers never see half a file.
                string name = System.IO.Path.Combine(folder, lookupId.ToString("D20"));
                if (File.Exists(name + ".msg"))
                    continue;
                try
                {
                    using (var file = new FileStream(name + ".tmp", FileMode.CreateNew))
                    {
                        new XElement("message",
                            new XAttribute("id", Guid.NewGuid() + "\\" + lookupId),
                            new XAttribute("label", message.Label ?? ""),
                            new XAttribute("priority", message.Priority),
                            new XAttribute("appSpecific", message.AppSpecific),
                            new XAttribute("correlationId", message.CorrelationId ?? ""),
                            new XAttribute("sent", DateTime.Now),
                            new XAttribute("source", Environment.MachineName),
                            Convert.ToBase64String(body)).Save(file);
                    }
                }
                catch (IOException) when (File.Exists(name + ".tmp"))
                {
                    continue;
                }
                File.Move(name + ".tmp", name + ".msg");
                return;
            }
        }

        /// <summary>Reads the messages in the queue, oldest first, without removing them.</summary>
        public Message[] GetAllMessages()
        {
            var messages = new List<Message>();
            using (MessageEnumerator enumerator = GetMessageEnumerator2())
            {
                while (enumerator.MoveNext())
                    messages.Add(enumerator.Current);
            }
            return messages.ToArray();
        }

        /// <summary>Walks the messages in the queue, oldest first, without removing them.</summary>
        public MessageEnumerator GetMessageEnumerator2()
        {
            return new MessageEnumerator(this, Files());
        }

        /// <summary>Waits for the first message and returns it without removing it.</summary>
        public Message Peek()
        {
            return Wait(false, closing.Token);
        }

        /// <summary>Deletes every message in the queue.</summary>
        public void Purge()
        {
            foreach (string file in Files())
                File.Delete(file);
        }

        /// <summary>Starts receiving the next message; ReceiveCompleted is raised when one has been taken.</summary>
        public IAsyncResult BeginReceive()
        {
            Existing();
            Task<Message> receive = Task.Run(() => Wait(true, closing.Token), closing.Token);
            receive.ContinueWith(t => ReceiveCompleted?.Invoke(this, new ReceiveCompletedEventArgs(t)), TaskContinuationOptions.NotOnCanceled);
            return receive;
        }

        /// <summary>Gives the message of a completed receive, or throws its failure.</summary>
        public Message EndReceive(IAsyncResult asyncResult)
        {
            try
            {
                return ((Task<Message>)asyncResult).Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Records an access control entry in the queue's permissions file.</summary>
        public void SetPermissions(MessageQueueAccessControlEntry ace)
        {
            File.AppendAllText(System.IO.Path.Combine(Existing(), "permissions"),
                ace.EntryType + "\t" + ace.Trustee.Name + "\t" + ace.MessageQueueAccessRights + Environment.NewLine);
        }

        /// <summary>Records rights for a user in the queue's permissions file.</summary>
        public void SetPermissions(string user, MessageQueueAccessRights rights, AccessControlEntryType entryType)
        {
            SetPermissions(new MessageQueueAccessControlEntry(new Trustee(user), rights) { EntryType = entryType });
        }

        /// <summary>Ends pending receives.</summary>
        public void Close()
        {
            closing.Cancel();
        }

        /// <summary>Ends pending receives.</summary>
        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        /// <summary>Splits a path or direct format name into {machine, queue name}; only this machine is served.</summary>
        private static string[] Parse(string path)
        {
            string name = path;
            if (name.StartsWith("FormatName:DIRECT=OS:", StringComparison.OrdinalIgnoreCase))
                name = name.Substring("FormatName:DIRECT=OS:".Length);
            int slash = name.IndexOf('\\');
            if (slash <= 0 || slash == name.Length - 1)
                throw new ArgumentException("Invalid queue path name: " + path);
            string machine = name.Substring(0, slash);
            if (machine != "." && !machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                && !machine.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                throw new MessageQueueException("Remote computer is not available.");
            return new[] { machine, name.Substring(slash + 1).ToLowerInvariant() };
        }

        private static string Folder(string path)
        {
            if (!Directory.Exists(Root))
                throw new MessageQueueException("Message Queuing has not been installed on this computer.");
            return System.IO.Path.Combine(Root, Parse(path)[1].Replace('\\', System.IO.Path.DirectorySeparatorChar));
        }

        private string Existing()
        {
            string folder = Folder(Path);
            if (!Directory.Exists(folder))
                throw new MessageQueueException("Queue does not exist or you do not have sufficient permissions to perform the operation.");
            return folder;
        }

        private string[] Files()
        {
            return Directory.GetFiles(Existing(), "*.msg").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        /// <summary>Waits until a message is there, then reads it (and takes it away when receiving).</summary>
        private Message Wait(bool receive, CancellationToken cancel)
        {
            while (true)
            {
                foreach (string file in Files())
                {
                    string taken = receive ? file + "." + Guid.NewGuid() : file;
                    try
                    {
                        if (receive)
                            File.Move(file, taken);
                        Message message = Read(taken);
                        if (receive)
                            File.Delete(taken);
                        return message;
                    }
                    catch (FileNotFoundException)
                    {
                    }
                }
                cancel.ThrowIfCancellationRequested();
                Thread.Sleep(100);
            }
        }

        /// <summary>Reads a message file.</summary>
        internal Message Read(string file)
        {
            XElement xml = XElement.Load(file);
            string lookupId = System.IO.Path.GetFileNameWithoutExtension(file).Split('.')[0];
            return new Message(this, (string)xml.Attribute("id"), long.Parse(lookupId), (DateTime)xml.Attribute("sent"),
                (string)xml.Attribute("source"), Convert.FromBase64String(xml.Value))
            {
                Label = (string)xml.Attribute("label"),
                Priority = (MessagePriority)Enum.Parse(typeof(MessagePriority), (string)xml.Attribute("priority")),
                AppSpecific = (int)xml.Attribute("appSpecific"),
                CorrelationId = (string)xml.Attribute("correlationId")
            };
        }

        private static byte[] ReadAll(Stream stream)
        {
            var memory = stream as MemoryStream;
            if (memory != null)
                return memory.ToArray();
            stream.Position = 0;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    /// <summary>Walks the messages of a queue without removing them.</summary>
    public class MessageEnumerator : IDisposable
    {
        private readonly MessageQueue queue;
        private readonly string[] files;
        private int index = -1;

        internal MessageEnumerator(MessageQueue queue, string[] files)
        {
            this.queue = queue;
            this.files = files;
        }

        /// <summary>The message at the current position.</summary>
        public Message Current { get; private set; }

        /// <summary>Moves to the next message still in the queue.</summary>
        public bool MoveNext()
        {
            while (++index < files.Length)
            {
                try
                {
                    Current = queue.Read(files[index]);
                    return true;
                }
                catch (FileNotFoundException)
                {
                }
            }
            Current = null;
            return false;
        }

        /// <summary>Releases the enumerator.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>A message: its body stream and properties.</summary>
    public class Message : Component
    {
        /// <summary>Infinite time-to-reach and time-to-be-received.</summary>
        public static readonly TimeSpan InfiniteTimeout = TimeSpan.FromSeconds(uint.MaxValue);

        /// <summary>A new, empty message to send.</summary>
        public Message()
        {
            BodyStream = new MemoryStream();
            Label = "";
            Priority = MessagePriority.Normal;
            CorrelationId = "";
        }

        internal Message(MessageQueue destination, string id, long lookupId, DateTime sent, string source, byte[] body) : this()
        {
            DestinationQueue = destination;
            Id = id;
            LookupId = lookupId;
            SentTime = sent;
            SourceMachine = source;
            BodyStream = new MemoryStream(body);
        }

        /// <summary>The body.</summary>
        public Stream BodyStream { get; set; }
        /// <summary>The label.</summary>
        public string Label { get; set; }
        /// <summary>The priority.</summary>
        public MessagePriority Priority { get; set; }
        /// <summary>Application-defined number.</summary>
        public int AppSpecific { get; set; }
        /// <summary>The id of the message this one answers.</summary>
        public string CorrelationId { get; set; }

        /// <summary>The message id given when it was sent.</summary>
        public string Id { get; private set; }
        /// <summary>The message's place in its queue.</summary>
        public long LookupId { get; private set; }
        /// <summary>When it was sent.</summary>
        public DateTime SentTime { get; private set; }
        /// <summary>When it arrived: queues are local, so when it was sent.</summary>
        public DateTime ArrivedTime => SentTime;
        /// <summary>The machine it was sent from.</summary>
        public string SourceMachine { get; private set; }
        /// <summary>The queue it was sent to.</summary>
        public MessageQueue DestinationQueue { get; private set; }

        /// <summary>No acknowledgement is asked.</summary>
        public AcknowledgeTypes AcknowledgeType => AcknowledgeTypes.None;
        /// <summary>The message is not an acknowledgement.</summary>
        public Acknowledgment Acknowledgment => Acknowledgment.None;
        /// <summary>The message is a normal one.</summary>
        public MessageType MessageType => MessageType.Normal;
        /// <summary>No administration queue.</summary>
        public MessageQueue AdministrationQueue => null;
        /// <summary>No response queue.</summary>
        public MessageQueue ResponseQueue => null;
        /// <summary>No transaction status queue.</summary>
        public MessageQueue TransactionStatusQueue => null;
        /// <summary>Not sent in a transaction.</summary>
        public string TransactionId => "";
        /// <summary>Not sent in a transaction.</summary>
        public bool IsFirstInTransaction => false;
        /// <summary>Not sent in a transaction.</summary>
        public bool IsLastInTransaction => false;
        /// <summary>The sender id is attached by default.</summary>
        public bool AttachSenderId => true;
        /// <summary>No sender id is recorded.</summary>
        public byte[] SenderId => new byte[0];
        /// <summary>No Message Queuing version is recorded.</summary>
        public long SenderVersion => 0;
        /// <summary>No certificate.</summary>
        public byte[] SenderCertificate => new byte[0];
        /// <summary>Not authenticated.</summary>
        public bool Authenticated => false;
        /// <summary>Authentication not asked.</summary>
        public bool UseAuthentication => false;
        /// <summary>The default authentication provider.</summary>
        public string AuthenticationProviderName => "Microsoft Base Cryptographic Provider, Ver. 1.0";
        /// <summary>The default authentication provider type.</summary>
        public CryptographicProviderType AuthenticationProviderType => CryptographicProviderType.RsaFull;
        /// <summary>No signature.</summary>
        public byte[] DigitalSignature => new byte[0];
        /// <summary>Not encrypted.</summary>
        public bool UseEncryption => false;
        /// <summary>The default encryption algorithm.</summary>
        public EncryptionAlgorithm EncryptionAlgorithm => EncryptionAlgorithm.Rc2;
        /// <summary>No symmetric key.</summary>
        public byte[] DestinationSymmetricKey => new byte[0];
        /// <summary>The default hash algorithm.</summary>
        public HashAlgorithm HashAlgorithm => HashAlgorithm.Sha512;
        /// <summary>No body type is recorded.</summary>
        public int BodyType => 0;
        /// <summary>No connector.</summary>
        public Guid ConnectorType => Guid.Empty;
        /// <summary>No extension data.</summary>
        public byte[] Extension => new byte[0];
        /// <summary>Express (not recoverable) delivery.</summary>
        public bool Recoverable => false;
        /// <summary>No time limit.</summary>
        public TimeSpan TimeToBeReceived => InfiniteTimeout;
        /// <summary>No time limit.</summary>
        public TimeSpan TimeToReachQueue => InfiniteTimeout;
        /// <summary>No dead-letter copy.</summary>
        public bool UseDeadLetterQueue => false;
        /// <summary>No journal copy.</summary>
        public bool UseJournalQueue => false;
        /// <summary>No tracing.</summary>
        public bool UseTracing => false;
    }
}
