/*
 * Writes log entries to one text file shared by several processes, choosing one of three writers
 * at construction. With no queue name, each process appends to the file itself under a
 * machine-wide named mutex. A shared memory block records the current file name, so a roll in one
 * process is picked up by the rest. With a queue on another host, entries are serialised and sent
 * there. With a local queue, the first process to create the queue's named mutex becomes the
 * reader that drains the queue into the file, and later processes only send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Messaging;
using Talrelor.Lib.Xml;


namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// The <see cref="Talrelor.Lib.Logging.IpcTextFileSink">IpcTextFileSink</see> object writes its information to its destination
    /// via interprocess communication (IPC).
    /// </summary>
    public class IpcTextFileSink : SinkBase
    {
        /// <summary>
        /// Create a new IpcTextFileSink object.
        /// </summary>
        /// <param name="outputFilename">The output filename.</param>
        /// <param name="queueName">
        /// The queue name to be used with the <see cref="System.Messaging.MessageQueue">MessageQueue</see>
        /// object to send the messages out. If an empty <paramref name="queueName">queueName</paramref> is specified,
        /// then the log entries will be directed to a <see cref="Talrelor.Lib.Logging.TextFileSink">TextFileSink</see> object since
        /// you would then have a single application instance. If you are running in multiple instances, please specify
        /// the queue name accordingly.
        /// </param>
        public IpcTextFileSink(string outputFilename, string queueName)
            : this(outputFilename, queueName, 100, 100)
        {

        }

        /// <summary>
        /// Create a new IpcTextFileSink object.
        /// </summary>
        /// <param name="outputFilename">The output filename.</param>
        /// <param name="queueName">
        /// The queue name to be used with the <see cref="System.Messaging.MessageQueue">MessageQueue</see>
        /// object to send the messages out. If an empty <paramref name="queueName">queueName</paramref> is specified,
        /// then the log entries will be directed to a <see cref="Talrelor.Lib.Logging.TextFileSink">TextFileSink</see> object since
        /// you would then have a single application instance. If you are running in multiple instances, please specify
        /// the queue name accordingly.
        /// </param>
        /// <param name="maxFileSizeInMb">Max Log file size in Mb before roll over occurs</param>
        /// <param name="maxFiles">Maximum amount of files from an log file roll over before the oldest are deleted</param>
        public IpcTextFileSink(string outputFilename, string queueName, int maxFileSizeInMb, int maxFiles)
        {
            // The name does not end in "sink", so EqualsConfiguration compares it with the
            // configured name unchanged.
            this.Name = "ipctextfile";

            if (String.IsNullOrEmpty(queueName))
            {
                // If no messagequeue is set, then insert a new gate here for a single application instance
                // to allow multiple LogEntries to be written to a text file. Otherwise only the latest LogEntry
                // will be written to the output file. Such that we're looping here continuously.
                bool gateCreated;
                // The first process on the machine to open this fixed-name mutex gets gateCreated
                // true and becomes the primary, which publishes the current log file name; every
                // later process reads that name instead. The name is the same for every sink of
                // this kind, whatever its output file.
                Mutex gate = new Mutex(false, "TalrelorSyncTextFileGate", out gateCreated);

                this.writer = new SynchronizedTextFileSink(outputFilename, gate, gateCreated, maxFileSizeInMb, maxFiles);
            }
            else
            {
                string urlFormat = "FormatName:DIRECT=OS:".ToLower();                // To begin with, only 'OS' is supported.
                // Example: "FormatName:DIRECT=OS:localhost\private$\log" gives start 21, the
                // length of the lower-cased prefix found at index 0. sDomain then becomes
                // "localhost", the text up to the first backslash. queueNameNoFormat becomes
                // "localhost\private$\log" in lower case.
                int start = queueName.ToLower().IndexOf(urlFormat) + urlFormat.Length;
                int endhost = queueName.IndexOf("\\");                                // Find the position of the '\' terminator after the domain.
                string sDomain = queueName.Substring(start, endhost - start);         // The first part contains the domain only.
                string queueNameNoFormat = queueName.ToLower().Replace(urlFormat.ToLower(), ""); // Remove the 'FormatName:DIRECT=OS:' prefix.


                // Path.GetFileName keeps the text after the last backslash, so the example queue
                // gives the mutex name "logGate". All processes using the same queue share that
                // gate, whatever their output file.
                string gateName = string.Format("{0}Gate",System.IO.Path.GetFileName(queueNameNoFormat));
                // The comparison ignores case. localhost is swapped for the host name in both the
                // domain and the queue path, so the check below treats it as this machine.
                if (sDomain.ToLower() == "localhost")
                {
                    // Replace 'localhost' with the resolved host name.
                    queueNameNoFormat = queueNameNoFormat.Replace(sDomain, Dns.GetHostName());
                    sDomain = Dns.GetHostName();
                }

                // Any other host means a remote queue. The full original format name is used and
                // outputFilename is ignored, because the remote side owns the file.
                if (sDomain.ToLower() != System.Environment.MachineName.ToLower())
                {
                    // This is not a local messagequeue as the server. In this case use the
                    // remote connect.
                    this.writer = new MsmqWriter(queueName);
                    // If the server happens to be over the network, then the specific outputFilename won't be used. This is
                    // expected, since the remote server in this case is to centralise all file logging. Users cannot then
                    // specify individual output filenames for each application. User can however still specify IPC sinks
                    // dependent upon machine, as the remote application that centralises the logging, will be at a known remote
                    // location. More equipped to handle global changes of logging information such as increase of file size.
                }
                else
                {
                    // If we look at using a file to output to, we may get a share conflict when opening the file for write access.
                    // So using a messagequeue not only means we get asynchronous processing of log entries. But we use a gated
                    // messagequeue that means that only one application instance has write access to the output file at any one time.
                    bool gateCreated;
                    // initiallyOwned takes effect only when this call creates the mutex. The
                    // creator therefore holds it until the reader's constructor, or the sender branch below, releases it, while
                    // later processes block in MsmqWriter's WaitOne until queue setup is done.
                    Mutex MsmqPublisherGate = new Mutex(true, gateName, out gateCreated);
                    // The creator becomes the reader only when it also has a file to write;
                    // otherwise it sends like every other process.
                    if (gateCreated && !String.IsNullOrEmpty(outputFilename))
                    {
                        // If the specific file sink is indeed the owner of the sink, then it needs to 
                        // receive a message from a sender.
                        // This is going to be very complicated in its setup, but is the best method of writing
                        // all this information out to one file.
                        this.writer = new MsmqReaderTextFileWriter(outputFilename, queueNameNoFormat, MsmqPublisherGate, maxFileSizeInMb, maxFiles);
                    }
                    else
                    {
                        // A creator without a file gives up its initial ownership here; MsmqWriter
                        // then takes and releases the gate like any other sender.
                        if (gateCreated)
                        {
                            MsmqPublisherGate.ReleaseMutex();
                        }
                        // Insert a remote writer object even if it's the current machine.
                        this.writer = new MsmqWriter(queueNameNoFormat, MsmqPublisherGate);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the log entry to the writer, which either sends it via a messagequeue
        /// to the application instance that owns the output file or writes it to the file itself.
        /// </summary>
        /// <param name="entry">The log entry to write.</param>
        protected override void WriteLine(LogEntry entry)
        {
            try
            {
               // writer is assigned on every constructor path. If a remote MsmqWriter found no
               // queue at start-up, its queue is null, the send throws here, and the sink asks to
               // be removed.
               writer.WriteLine(entry);
            }
            catch (Exception exc)
            {
                Debug.WriteLine("Error during Write, removing sink '" + Name + "'", SelralinLogger.DefaultCategory);
                Debug.WriteLine(XmlFactory.Encode(exc), SelralinLogger.DefaultCategory);

                // Request logging object to unsubscribe this faulting sink from itself
                if (UnsubscribeSink != null)
                    UnsubscribeSink(this);
            }
        }

        /// <summary>
        /// Derived sink should override it to configure 
        /// from the dictionary of configuration settings.  New settings are provided by <see cref="Talrelor.Lib.Logging.SelralinLogger">SelralinLogger</see> after,
        /// or while the production in progress.
        /// </summary>
        /// <param name="settings">The sink configuration settings</param>
        public override void Set(Dictionary<string, string> settings)
        {
            // Only the file-writing modes derive from TextFileSink. A send-only writer has no
            // file, so new settings are ignored for it.
            if (writer != null)
            {
                TextFileSink localTextFile = writer as TextFileSink;
                if (localTextFile != null)
                {
                    localTextFile.Set(settings);
                }
            }
        }

        ILogSinkWriter writer;

        /// <summary>
        /// Differing writers for IPC calls. This is an MSMQ algorithm, where multiple senders
        /// write to a MessageQueue on a remote machine. And a ReaderTextFileWriter object then
        /// reads from this queue and writes the entries out to a file itself.
        /// </summary>
        class MsmqReaderTextFileWriter : TextFileSink, ILogSinkWriter
        {
            /// <summary>
            /// Guards file writes, because entries arrive both from this process's own logging
            /// calls and from the queue's receive callback on another thread.
            /// </summary>
            readonly object sync;
            /// <summary>
            /// Kept open for the reader's lifetime. While this handle exists the named mutex
            /// exists, so later processes get gateCreated false and send to the queue instead.
            /// </summary>
            readonly Mutex msmqSinkGate;
            readonly MessageQueue messageQueue;
            /// <summary>
            /// Set under the lock by Dispose; no further receive is started once it is set.
            /// </summary>
            bool disposed;

            public MsmqReaderTextFileWriter(string fileName, string urlChildNoFormat, Mutex msmqSinkGate, int maxFileSizeInMb, int maxFiles)
                :
                base(fileName, maxFileSizeInMb, maxFiles)
            {
                try
                {
                    // Ensure folder exists, hide exceptions if we can't get it.
                    CreateOutputFolder(fileName);

                    sync = new object();
                    this.msmqSinkGate = msmqSinkGate;

                    if (!MessageQueue.Exists(urlChildNoFormat))
                    {
                        // A newly created queue grants full control to two groups, so processes
                        // running under accounts in those groups can send to it and receive from
                        // it.
                        messageQueue = MessageQueue.Create(urlChildNoFormat);

                        Trustee operatorsGroupTrustee = new Trustee("UnifiOperators");
                        MessageQueueAccessControlEntry operatorsGroupEntry = new MessageQueueAccessControlEntry
                        (
                            operatorsGroupTrustee,
                            MessageQueueAccessRights.FullControl
                        );

                        messageQueue.SetPermissions(operatorsGroupEntry);

                        //add a an entry for admins as well
                        Trustee administratorsGroupTrustee = new Trustee("Administrators");
                        MessageQueueAccessControlEntry administratorsGroupEntry = new MessageQueueAccessControlEntry
                        (
                            administratorsGroupTrustee,
                            MessageQueueAccessRights.FullControl
                        );

                        messageQueue.SetPermissions(administratorsGroupEntry);
                    }
                    else
                    {
                        messageQueue = new MessageQueue(urlChildNoFormat);
                    }
                    // The handler is attached before the first BeginReceive so that the first
                    // completed receive is handled.
                    messageQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(OnReceiveCompleted);
                    messageQueue.BeginReceive();
                }
                finally
                {
                    // Gives up the ownership taken when the outer constructor created the mutex,
                    // even if queue setup throws, so waiting senders can continue. The handle
                    // itself stays open.
                    msmqSinkGate.ReleaseMutex();
                }
            }

            /// <summary>
            /// Any failure here is swallowed, so construction carries on without the folder.
            /// </summary>
            private void CreateOutputFolder(string fileName)
            {
                // Ensure folder exists, hide exceptions if we can't get it.
                // Might cause issues, if the write of the log file write throws an exception too, as we then
                // can't log this error into the log file. Blah! But front office user can always get following
                // info via WinLogDiag.
                // Also want to ensure that the user has access to create files and folder write access.
                try
                {
                    string folder = System.IO.Path.GetDirectoryName(fileName);
                    if (!System.IO.Directory.Exists(folder))
                    {
                        System.IO.Directory.CreateDirectory(folder);
                    }
                }
                catch
                { }
            }

            public void WriteLine(LogEntry entry)
            {
                lock (sync)
                {
                    // Writes through the inherited file writer. The lock keeps locally logged
                    // entries from interleaving with entries fed in from the queue.
                    base.WriteLine(entry);
                }
            }

            protected override void  Dispose(bool disposing)
            {
                 lock (sync)
                {
                    // Detaching stops later receive completions from writing to a writer that is
                    // being disposed. The lock waits for any write already in progress.
                    messageQueue.ReceiveCompleted -= OnReceiveCompleted;
                    disposed = true;
                    // Closing the queue ends the pending receive, so no message is taken without
                    // a handler.
                    messageQueue.Close();
                    // Closing the reader's handle lets the named mutex disappear once no other
                    // handle refers to it, so the next process to start can become the reader.
                    if (msmqSinkGate != null)
                    {
                        // Message queue is owned by this machine.
                        msmqSinkGate.Close();
                    }
                 }
                base.Dispose(disposing);
            }

            void OnReceiveCompleted(Object sender, ReceiveCompletedEventArgs e)
            {
                MessageQueue queue = (MessageQueue)sender;
                try
                {
                    // EndReceive returns the message this callback was raised for.
                    Message message = queue.EndReceive(e.AsyncResult);

                    // Uses a DataContractSerializer for the same type as MsmqWriter, so the body
                    // written there can be read back here.
                    DataContractSerializer serializer = new DataContractSerializer(typeof(LogEntry));
                    LogEntry entry = (LogEntry)serializer.ReadObject(message.BodyStream);

                    WriteLine(entry);
                }
                catch (Exception exc)
                {
                    Debug.WriteLine(XmlFactory.Encode(exc), SelralinLogger.DefaultCategory);
                }

                // The next receive starts only after the entry is written. At most one receive is
                // pending at a time, and entries reach the file in queue order.
                lock (sync)
                {
                    if (!disposed)
                    {
                        try
                        {
                            queue.BeginReceive();
                        }
                        catch (Exception exc)
                        {
                            Debug.WriteLine(XmlFactory.Encode(exc), SelralinLogger.DefaultCategory);
                        }
                    }
                }
            }

            #region IDisposable Members

            /// <summary>
            /// Re-implements IDisposable so that calls through the interface go to the inherited
            /// Dispose, which ends in the Dispose(bool) override above.
            /// </summary>
            void IDisposable.Dispose()
            {
                Dispose();
            }

            #endregion
        }

        class MsmqWriter : ILogSinkWriter
        {
            readonly MessageQueue messageQueue;

            /// <summary>
            /// Used for a remote queue. A format name is used as given; if a queue path does not
            /// exist at construction, messageQueue stays null and every later send fails.
            /// </summary>
            public MsmqWriter(string queueName)
            {
                if (queueName.StartsWith("FormatName:", StringComparison.OrdinalIgnoreCase) || MessageQueue.Exists(queueName))
                {
                    messageQueue = new MessageQueue(queueName);
                }
            }

            /// <summary>
            /// Waits for the local gate so queue creation cannot overlap the reader's setup or
            /// another sender's. The handle is closed at the end, so senders never keep the named
            /// mutex alive.
            /// </summary>
            public MsmqWriter(string urlChildNoFormat, Mutex msmqSinkGate)
            {
                try
                {
                    msmqSinkGate.WaitOne();

                    // Whichever process gets the gate first creates the queue, with the same
                    // permissions the reader would grant.
                    if (!MessageQueue.Exists(urlChildNoFormat))
                    {
                        messageQueue = MessageQueue.Create(urlChildNoFormat);

                        Trustee operatorsGroupTrustee = new Trustee("UnifiOperators");
                        MessageQueueAccessControlEntry operatorsGroupEntry = new MessageQueueAccessControlEntry
                        (
                            operatorsGroupTrustee,
                            MessageQueueAccessRights.FullControl
                        );

                        messageQueue.SetPermissions(operatorsGroupEntry);

                        //add a an entry for admins as well
                        Trustee administratorsGroupTrustee = new Trustee("Administrators");
                        MessageQueueAccessControlEntry administratorsGroupEntry = new MessageQueueAccessControlEntry
                        (
                            administratorsGroupTrustee,
                            MessageQueueAccessRights.FullControl
                        );

                        messageQueue.SetPermissions(administratorsGroupEntry);
                    }
                    else
                    {
                        messageQueue = new MessageQueue(urlChildNoFormat);
                    }
                }
                finally
                {
                    msmqSinkGate.ReleaseMutex();
                    msmqSinkGate.Close();
                }
            }

            public void WriteLine(LogEntry entry)
            {
                // Serialise the Entry into a message
                DataContractSerializer serializer = new DataContractSerializer(typeof(LogEntry));

                Message message = new Message();
                // The entry is serialised straight into the message body; the reader decodes it
                // with a DataContractSerializer for the same type.
                serializer.WriteObject(message.BodyStream, entry);
              
                // Send message via MSMQ

                messageQueue.Send(message);
            }

            public void Dispose()
            {
                if (messageQueue != null)
                {
                    messageQueue.Close();
                }
            }
        }

        class SynchronizedTextFileSink : TextFileSink, ILogSinkWriter
        {
            Mutex loggingGate;
            bool primary;
            /// <summary>
            /// Named manual-reset event, named after the current file, that the process rolling the
            /// log sets to tell the others.
            /// </summary>
            EventWaitHandle rollLog;
            /// <summary>
            /// An 8 KB shared block holding the current log file name. It stores a 32-bit byte
            /// count at offset 0, followed by the UTF-16 name from offset 4.
            /// </summary>
            MemoryMappedFile fileMapping;
            MemoryMappedViewAccessor fileView;

            public SynchronizedTextFileSink(string filename, Mutex loggingGate, bool primary, int rolloversize, int maxFiles)
                :
                base(filename, rolloversize, maxFiles, true)
            {
                try
                {
                    // Waits on the parameter because the field is not yet assigned. Holding the
                    // gate makes creating the event and map, and the first name exchange, one step
                    // across processes.
                    loggingGate.WaitOne();

                    this.loggingGate = loggingGate;
                    this.primary = primary;

                    string eventString = System.IO.Path.GetFileNameWithoutExtension(filename) + "RollEvt";
                    // Named objects are keyed by the file name without its extension. For example,
                    // "app.log" uses "appRollEvt" and "appRollMap", so sinks with the same base
                    // name in different folders share them.
                    rollLog = new EventWaitHandle(false, EventResetMode.ManualReset, eventString);

                    string mapString = System.IO.Path.GetFileNameWithoutExtension(filename) + "RollMap";
                    long memoryFilesize = 8192;

                    fileMapping = MemoryMappedFile.CreateOrOpen(mapString, memoryFilesize);
                    fileView = fileMapping.CreateViewAccessor(0, memoryFilesize);

                    // The primary publishes its own file name, as does a process that finds the
                    // block still empty. A later process compares the
                    // published name with its own and switches to it if they differ.
                    if (primary || fileView.ReadInt32(0) == 0)
                    {
                        WriteCurrentLogNameToMmf();
                    }
                    else
                    {
                        RollLogAndWaitEvents();
                    }
                }
                finally
                {
                    loggingGate.ReleaseMutex();
                }
            }

            public void WriteLine(LogEntry entry)
            {
                try
                {
                    loggingGate.WaitOne();

                    // WaitOne(0) only polls. A signalled event means another process rolled the
                    // log, and RollLogAndWaitEvents then moves to the file name published in
                    // shared memory.
                    if (rollLog.WaitOne(0))
                    {
                        RollLogAndWaitEvents();
                    }

                    // Always seek to end of stream. Another application
                    // could have written more bytes to this file.
                    stream.Seek(0, SeekOrigin.End);

                    // If the inherited write triggers RollLogOnSizeLimitExceeded, that override
                    // enters the gate again, which a mutex allows for the thread that already owns
                    // it.
                    base.WriteLine(entry);
                }
                catch
                {
                    // Mask exceptions form log writes which are normally 
                    // caused by roll overs not happening in other application instances.
                }
                finally
                {
                    // Runs after masked failures too, so a failed write still releases the gate.
                    loggingGate.ReleaseMutex();
                }
            }

            private void RollLogAndWaitEvents()
            {
                string currentLogFilename = GetActiveLogFile();
                // fileName is the inherited name of the file this instance writes; a match means
                // this process is already on the active file.
                if (currentLogFilename != this.fileName)
                {
                    // Roll log
                    RollLog(currentLogFilename);

                    // Ensure messages happen only once for each log entry that is rolled. Hense
                    // close the event.
                    rollLog.Close();
                    // The new event is named after the new file, matching the event the rolling
                    // process opens after its own roll, so the next roll reaches this process
                    // through it.
                    rollLog = new EventWaitHandle(false, EventResetMode.ManualReset, System.IO.Path.GetFileNameWithoutExtension(currentLogFilename) + "RollEvt");
                }
            }

            protected override bool RollLogOnSizeLimitExceeded()
            {
                try
                {
                    // Entered again even when called from WriteLine, which already holds the gate.
                    // The owning thread may re-acquire a mutex, and each wait here is paired with
                    // a release.
                    loggingGate.WaitOne();

                    // When the base class reports no roll, no signal is sent and the shared name
                    // is left alone.
                    if (!base.RollLogOnSizeLimitExceeded())
                    {
                        return false;
                    }

                    // Signals processes still holding the old event, which is named after the file
                    // before the roll. They notice it on their next write.
                    rollLog.Set();

                    rollLog.Close();

                    // fileName at this point is the name after the base roll, so this process now
                    // listens on the event for the new file.
                    rollLog = new EventWaitHandle(false, EventResetMode.ManualReset, System.IO.Path.GetFileNameWithoutExtension(fileName) + "RollEvt");

                    // Other processes read the name only after they get the gate, which this
                    // method holds. A process woken by the signal therefore reads the new name,
                    // not the old one.
                    WriteCurrentLogNameToMmf();

                    return true;
                }
                finally
                {
                    loggingGate.ReleaseMutex();
                }
            }

            private void WriteCurrentLogNameToMmf()
            {
                byte[] stringBytes = Encoding.Unicode.GetBytes(fileName);

                // Example: "app.log" is 7 characters, or 14 bytes in UTF-16, so 14 is written at
                // offset 0 and the bytes fill offsets 4 to 17. The 8192-byte view leaves room for
                // names up to 4094 characters.
                fileView.Write(0, stringBytes.Length);
                fileView.WriteArray<byte>(4, stringBytes, 0, stringBytes.Length);

                fileView.Flush();
            }

            protected override string GetActiveLogFile()
            {
                // Reads back the layout written by WriteCurrentLogNameToMmf; the stored byte count
                // decides how many bytes are decoded.
                int filenameLength = fileView.ReadInt32(0);

                byte[] filenameBytes = new byte[filenameLength];
                fileView.ReadArray<byte>(4, filenameBytes, 0, filenameLength);

                string currentLogFilename = Encoding.Unicode.GetString(filenameBytes);
                return currentLogFilename;
            }

            protected override void Dispose(bool disposing)
            {
                // The file is closed first, then each shared handle, each in its own try so that
                // one failure does not stop the rest.
                base.Dispose(disposing);

                if (loggingGate != null)
                {
                    try
                    {
                        loggingGate.Close();
                    }
                    catch
                    {
                        // Might have already been disposed. e.g. by the parent application
                    }
                }

                if (rollLog != null)
                {
                    try
                    {
                        rollLog.Close();
                    }
                    catch
                    {
                        // Might have already been disposed. e.g. by the parent application
                    }
                }

                if (fileView != null)
                {
                    try
                    {
                        fileView.Dispose();
                    }
                    catch (Exception)
                    {
                        // Ignore failures when releasing the view.
                    }
                }

                if (fileMapping != null)
                {
                    try
                    {
                        fileMapping.Dispose();
                    }
                    catch
                    {
                        // Might have already been disposed. e.g. by the parent application
                    }
                }
            }

            #region IDisposable Members

            /// <summary>
            /// Re-implements IDisposable so interface calls reach the inherited Dispose and then
            /// the Dispose(bool) override above.
            /// </summary>
            void IDisposable.Dispose()
            {
                Dispose();
            }

            #endregion
        }
    }
}
