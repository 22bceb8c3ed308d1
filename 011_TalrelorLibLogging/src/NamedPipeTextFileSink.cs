/*
 * A log sink that lets several processes share one text log file. The first instance for a given
 * file name creates a named mutex and becomes the server that writes the file; later instances
 * become clients that forward their entries to it over named pipes. A client connects to a control
 * pipe named after the file and receives a fresh GUID. The server then opens a dedicated inbound
 * pipe with that GUID name for that client alone. Each entry travels as a BinaryFormatter payload
 * behind a four-byte length header, and the server deserializes it through a type whitelist and
 * writes it with the inherited text-file logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace Talrelor.Lib.Logging
{
    public class NamedPipeTextFileSink : SinkBase
    {
        #region Data members
        /// <summary>
        /// Holds either a ServerSink or a ClientSink, chosen in the constructor; every WriteLine is
        /// forwarded to it.
        /// </summary>
        private ILogSinkWriter writer;
        /// <summary>
        /// The named mutex is never waited on; only its existence matters. The server keeps its
        /// handle open so later processes see createdNew as false and become clients.
        /// </summary>
        private Mutex loggingGate;
        private bool isDisposed;
        #endregion

        #region Constructors and Destructors
        public NamedPipeTextFileSink(string outputFileName, int maxFileSizeInMb, int maxFiles)
        {
            Name = "namedpipetextfile";

            // Only the file name, not its directory, goes into the mutex name, so two sinks on
            // same-named files in different folders share one gate and one server.
            string uniqueSelralinLogCtlGate = "SelralinLogCtlGate4_" + Path.GetFileName(outputFileName);

            bool bResult;
            // bResult is true only when this call created the mutex, which makes this instance the
            // server.
            loggingGate = new Mutex(false, uniqueSelralinLogCtlGate, out bResult);
            isDisposed = false;
            try
            {
                if (bResult) // We are the sink that created the Mutex and our responsibility is to create the NamedPipeServer
                {
                    writer = new ServerSink(outputFileName, maxFileSizeInMb, maxFiles);
                }
                else
                {
                    // Blocks for up to two 15-second connect timeouts while it performs the
                    // control-pipe handshake.
                    writer = new ClientSink(outputFileName, Name);
                    // In the case of ClientSink which is in charge of writing the entries in another central log, we must subscribe to 
                    // some events and subscribe ourselves (unsubscribe) as soon as we don't need it anymore.
                    (writer as ClientSink).UnsubscribeSink = new UnsubscribeSinkHandler(Unsubscribe);
                    // A client drops its handle at once; the server's handle alone keeps the mutex
                    // alive.
                    loggingGate.Close();
                }
            }
            catch(Exception)
            {
                // If creating the writer throws, writer stays null and the owner is asked to drop
                // this sink.
                Unsubscribe(this);
            }
        }

        /// <summary>
        /// Runs the same disposal as an explicit Dispose call.
        /// </summary>
        ~NamedPipeTextFileSink()
        {
            Dispose();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The isDisposed flag makes repeated calls harmless and keeps the finalizer from disposing
        /// a second time.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                Dispose(true);
                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Releases the mutex first, so that once every handle is gone a new process can take the
        /// server role; then it disposes the writer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (loggingGate != null)
            {
                loggingGate.Dispose();
                loggingGate = null;
            }
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Ignores its argument and reports this sink through the inherited UnsubscribeSink
        /// delegate. ClientSink calls it with null.
        /// </summary>
        private bool Unsubscribe(ILoggerSink sink)
        {
            if (UnsubscribeSink != null)
                UnsubscribeSink(this);
            return true;
        }

        /// <summary>
        /// Only the server has extra work on Close: it stops accepting control connections. A
        /// client keeps its pipe until Dispose.
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (writer is ServerSink)
                (writer as ServerSink).Close();
        }

        /// <summary>
        /// Settings reach only a server writer, because ClientSink is not a TextFileSink.
        /// </summary>
        public override void Set(Dictionary<string, string> settings)
        {
            if (writer != null)
            {
                if (writer is TextFileSink sink)
                    sink.Set(settings);
            }
        }

        /// <summary>
        /// Returns the server's file writer, or null when this instance is a client.
        /// </summary>
        internal TextFileSink _Writer
        {
            get
            {
                if (writer != null && writer is TextFileSink)
                {
                    return (writer as TextFileSink);
                }
                return null;
            }
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// On the server this writes to the file; on a client it serializes the entry onto the
        /// pipe.
        /// </summary>
        protected override void WriteLine(LogEntry entry)
        {
            Debug.Assert(writer != null);

            writer.WriteLine(entry);
        }
        #endregion

        #region Nested Types
        /// <summary>
        /// Server side: it accepts clients on a control pipe, gives each one a private inbound
        /// pipe, reads length-prefixed entries from that pipe and appends them to the file through
        /// the TextFileSink base.
        /// </summary>
        private class ServerSink : TextFileSink, ILogSinkWriter
        {
            private readonly string controlPipeName;
            /// <summary>
            /// Replaced each time a new control listener starts, so it refers to the instance
            /// waiting for the next client.
            /// </summary>
            private NamedPipeServerStream pipeControlServer;
            /// <summary>
            /// Lock object guarding loggingServers, which async callbacks on pool threads modify.
            /// </summary>
            private readonly object thisObject;
            /// <summary>
            /// Changed only through Interlocked, because read callbacks run concurrently.
            /// </summary>
            private int totalServerCount;
            private readonly List<NamedPipeServerStream> loggingServers = new List<NamedPipeServerStream>();
            /// <summary>
            /// Set by Close and Dispose so that an aborted control wait does not start a new
            /// listener.
            /// </summary>
            private volatile bool closed;

            /// <summary>
            /// Initial size of the read buffer; the buffer grows when a single entry is larger.
            /// </summary>
            private const int MaxBufSize = 12 * 1024;
            /// <summary>
            /// Upper bound on one frame's length, header included; a larger value drops the
            /// connection.
            /// </summary>
            private const int MaxEntrySize = 16 * 1024 * 1024;

            /// <summary>
            /// Many control instances may wait at once, while each GUID-named logging pipe allows a
            /// single client.
            /// </summary>
            private const int MaxControlServerInstances = 254;
            private const int MaxLoggingServerInstances = 1;

            #region Constructors and Destructors

            public ServerSink(string filename, int maxLogSize, int maxFiles)
                : base(filename, maxLogSize, maxFiles, true)
            {
                this.thisObject = new object();

                controlPipeName = "SelralinLogCtlPipe4_" + Path.GetFileName(filename);
                // Listening starts immediately, so clients can connect as soon as the constructor
                // returns.
                BeginWaitForControlChannelConnection();
            }

            #endregion

            #region Protected methods

            /// <summary>
            /// Setting closed before closing the control pipe keeps the failed-wait callback from
            /// relistening. The logging pipes are copied and cleared under the lock, then closed
            /// outside it. Their failure callbacks call OnServerRemoved, and its Remove then finds
            /// nothing.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                try
                {
                    closed = true;
                    pipeControlServer.Close();
                }
                catch (Exception)
                {
                }
                NamedPipeServerStream[] servers;
                lock (thisObject)
                {
                    servers = loggingServers.ToArray();
                    loggingServers.Clear();
                }
                foreach (NamedPipeServerStream server in servers)
                {
                    try
                    {
                        server.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                base.Dispose(disposing);
            }
            #endregion

            #region Public methods
            /// <summary>
            /// Stops new clients only; already connected logging pipes keep being read until
            /// Dispose.
            /// </summary>
            public override void Close()
            {
                base.Close();
                closed = true;
                pipeControlServer?.Close();
            }
            #endregion

            #region Private methods

            /// <summary>
            /// Creates one control instance per waiting client. OnEndControlConnection calls this
            /// again after each connection, which forms the accept loop.
            /// </summary>
            private void BeginWaitForControlChannelConnection()
            {
                PipeState state = new PipeState();
                try
                {
                    state.Buffer = new byte[MaxBufSize];

                    // Direction Out: on this pipe the server only sends the logging pipe name to
                    // the client.
                    pipeControlServer =
                        new NamedPipeServerStream(controlPipeName, PipeDirection.Out, MaxControlServerInstances,
                            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    state.Server = pipeControlServer;

                    // This method returns immediately, just initiating an async operation where it waits for the 
                    // client to connect.
                    pipeControlServer.BeginWaitForConnection(OnEndControlConnection, state);
                }
                catch (Exception)
                {
                    try
                    {
                        state.Server.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// Creates the inbound pipe named by the GUID and starts waiting for its client. It
            /// records the pipe so Dispose can close it.
            /// </summary>
            private void WaitForLoggingChannelConnection(string serverName)
            {
                PipeState state = new PipeState();
                try
                {
                    state.Buffer = new byte[MaxBufSize];
                    state.ServerName = serverName;

                    state.Server =
                        new NamedPipeServerStream(state.ServerName, PipeDirection.In, MaxLoggingServerInstances,
                            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    state.Server.BeginWaitForConnection(OnEndLoggingChannelConnection, state);
                    lock (thisObject)
                        loggingServers.Add(state.Server);
                }
                catch (Exception)
                {
                    try
                    {
                        state.Server.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// Completes a control connection. It sends a new GUID name, opens the matching logging
            /// pipe and starts listening for the next client.
            /// </summary>
            private void OnEndControlConnection(IAsyncResult ar)
            {
                PipeState state = ar.AsyncState as PipeState;

                if (state == null)
                    return;
                try
                {
                    state.Server.EndWaitForConnection(ar);
                    // Creating unique named pipe name
                    String guidString = Guid.NewGuid().ToString("B");
                    // Sending message to client containing the name of the Named Pipe, 
                    // Since it was implemented by the .net we am transforming it to Unicode string
                    UnicodeEncoding uni = new UnicodeEncoding();
                    byte[] bytes = uni.GetBytes(guidString);

                    // We don't need to add a EndWrite to the IAsyncResult here. The reason is that although this 
                    // is a asynchronous write operation we don't really do anything if we something goes wrong (these
                    // some wrongs comprise when the client app is closed or killed).
                    IAsyncResult result = state.Server.BeginWrite(bytes, 0, bytes.Length, OnEndServerNameWrite, state);

                    // For performance, I create a pair Pipe for each inner client (process) in the system. 
                    // So, this way we don't need to lookup for the proper pipe to write and just use the 
                    // pipes already created.
                    WaitForLoggingChannelConnection(guidString);

                    // For the next connection on the control channel, we need to listen again the control channel
                    BeginWaitForControlChannelConnection();
                }
                catch (Exception)
                {
                    try
                    {
                        state.Server.Close();
                    }
                    catch (Exception)
                    {
                    }
                    // Even after a failure the server keeps accepting clients, unless Close or
                    // Dispose caused the failure.
                    if (!closed)
                        BeginWaitForControlChannelConnection();
                }
            }

            /// <summary>
            /// Waits until the client has read the name before closing the control instance, so the
            /// name is not lost on close.
            /// </summary>
            private void OnEndServerNameWrite(IAsyncResult ar)
            {
                PipeState state = ar.AsyncState as PipeState;
                if (state != null)
                    try
                    {
                        state.Server.EndWrite(ar);
                        state.Server.WaitForPipeDrain();
                        state.Server.Close();
                    }
                    catch (Exception)
                    {
                        try
                        {
                            state.Server.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
            }

            // Gets called when a LoggingPipe is connected by a client process.
            // This means that an instance of the client app (process) is already running
            // and trying to send entries log to the central log process.
            private void OnEndLoggingChannelConnection(IAsyncResult ar)
            {
                PipeState state = ar.AsyncState as PipeState;
                if (state == null)
                    return;
                try
                {
                    state.Server.EndWaitForConnection(ar);
                    int count = Interlocked.Increment(ref totalServerCount);
                    Debug.WriteLine(string.Format("LoggingPipeServer {0} added. Total open server connections: {1}",
                        state.ServerName, count), SelralinLogger.DefaultCategory);
                    state.Server.BeginRead(state.Buffer, 0, state.Buffer.Length, OnEndRead, state);
                }
                catch (Exception)
                {
                    try
                    {
                        state.Server.Close();
                    }
                    catch (Exception)
                    {
                    }
                    OnServerRemoved(state);
                }
            }

            /// <summary>
            /// Takes the pipe off the Dispose list and decrements the live connection count shown
            /// in debug output.
            /// </summary>
            private void OnServerRemoved(PipeState state)
            {
                lock (thisObject)
                    loggingServers.Remove(state.Server);
                int count = Interlocked.Decrement(ref totalServerCount);
                Debug.WriteLine(
                    string.Format("LoggingPipeServer {0} removed.  Total open server connections: {1}", state.ServerName,
                        count), SelralinLogger.DefaultCategory);
            }

            /// <summary>
            /// Reassembles frames from the byte stream; each frame starts with a 4-byte total
            /// length that includes the header itself. Example: 1000 bytes are buffered and the
            /// first header says 600, so one entry is written and offset becomes 600. The next
            /// header says 900, but only 400 bytes remain, so the loop breaks. Those 400 bytes move
            /// to the buffer start, and the next read fills from index 400.
            /// </summary>
            private void OnEndRead(IAsyncResult ar)
            {
                PipeState state = ar.AsyncState as PipeState;
                if (state == null)
                    return;
                try
                {
                    int bytesRead = state.Server.EndRead(ar);
                    // BytesRead counts all unprocessed bytes in the buffer, including bytes left
                    // over from earlier reads.
                    state.BytesRead += bytesRead;
                    // A read of zero bytes means the client closed its end. The throw routes this
                    // to the cleanup path.
                    if (bytesRead == 0) // If Server.Read returns 0 it means that the pipe was closed. Someone killed the client app.
                        throw new Exception("Pipe has been closed");
                    int offset = 0;
                    while (state.BytesRead - offset >= 4)
                    {
                        UInt32 totalBytes = BitConverter.ToUInt32(state.Buffer, offset);
                        // A length below 4 or above 16 MiB cannot be a valid frame, so the
                        // connection is closed, not resynchronised.
                        if (totalBytes < 4 || totalBytes > MaxEntrySize)
                            throw new Exception("Invalid log entry length");
                        if (totalBytes > state.BytesRead - offset)
                            break; // Don't have a full entry yet... read more
                        byte[] entryBuf = new byte[totalBytes];
                        Array.Copy(state.Buffer, offset, entryBuf, 0, (int)totalBytes);
                        DeserializeAndWriteEntry(entryBuf);
                        offset += (int)totalBytes;
                    }
                    // From here on, BytesRead holds only the leftover bytes of an incomplete
                    // frame, which start at offset.
                    state.BytesRead -= offset;

                    // Keep the bytes of an incomplete entry at the start of the buffer, resizing it as needed
                    int needed = MaxBufSize; // default size
                    // The next frame's full length is known only once its 4-byte header is
                    // buffered. For example, a header of 20000 gives a 20000-byte buffer, while a
                    // smaller header keeps 12288.
                    if (state.BytesRead >= 4)
                        needed = Math.Max(needed, (int)BitConverter.ToUInt32(state.Buffer, offset));
                    byte[] next = state.Buffer;
                    // A new array is allocated when the size changes, so after one large entry the
                    // buffer shrinks back to the default.
                    if (needed != state.Buffer.Length)
                        next = new byte[needed];
                    // Array.Copy copies overlapping ranges within the same array correctly, so the
                    // leftover can slide to index 0 in place.
                    Array.Copy(state.Buffer, offset, next, 0, state.BytesRead);
                    state.Buffer = next;

                    // Set up for the next read
                    state.Server.BeginRead(state.Buffer, state.BytesRead, state.Buffer.Length - state.BytesRead, OnEndRead, state);
                }
                catch (Exception)
                {
                    try
                    {
                        state.Server.Close();
                    }
                    catch (Exception)
                    {
                    }
                    OnServerRemoved(state);
                }
            }

            /// <summary>
            /// Skips the 4-byte header and deserializes the payload through the binder. A bad entry
            /// is reported to debug output and dropped, and the connection stays open.
            /// </summary>
            private void DeserializeAndWriteEntry(byte[] buf)
            {
                try
                {
                    LogEntry entry = null;
                    // Skipping the first 4 bytes
                    using (MemoryStream ms = new MemoryStream(buf, 4, buf.Length - 4))
                    {
                        BinaryFormatter bf = new BinaryFormatter { Binder = new LogEntryBinder() };
                        entry = bf.Deserialize(ms) as LogEntry;
                        if (entry != null)
                        {
                            WriteLine(entry);
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine("Failed to deserialize log entry.", SelralinLogger.DefaultCategory);
                    Debug.WriteLine(Lib.Xml.XmlFactory.Encode(e), SelralinLogger.DefaultCategory);
                }
            }
            #endregion

            #region Nested types

            /// <summary>
            /// Per-pipe state carried through the async callbacks. BytesRead holds the count of
            /// buffered bytes not yet consumed as frames.
            /// </summary>
            private class PipeState
            {
                public byte[] Buffer;
                public NamedPipeServerStream Server;
                public int BytesRead = 0;
                public string ServerName;
            }

            /// <summary>
            /// Lets the server read only the types that a serialized LogEntry holds; any other type
            /// in a message fails its deserialization.
            /// </summary>
            private sealed class LogEntryBinder : SerializationBinder
            {
                /// <summary>
                /// Types are matched by full name alone; the assembly name in the stream is
                /// ignored.
                /// </summary>
                private static readonly Type[] EntryTypes =
                {
                    typeof(LogEntry), typeof(Context), typeof(LogLevel), typeof(PropertyDictionary), typeof(Hashtable), typeof(Guid),
                    typeof(SelralinDateTime), typeof(TimeZoneInfo), typeof(TimeZoneInfo.AdjustmentRule), typeof(TimeZoneInfo.TransitionTime), typeof(DayOfWeek)
                };

                /// <summary>
                /// Any type outside the list throws, which aborts that entry's deserialization.
                /// </summary>
                public override Type BindToType(string assemblyName, string typeName)
                {
                    Type type = Array.Find(EntryTypes, t => t.FullName == typeName);
                    if (type == null)
                        throw new SerializationException("Unexpected type in a log entry: " + typeName);
                    return type;
                }
            }
            #endregion

            #region Public methods
            /// <summary>
            /// Exposes the base class's entry writer through ILogSinkWriter, for the outer sink and
            /// for DeserializeAndWriteEntry.
            /// </summary>
            public void WriteLine(LogEntry entry)
            {
                base.WriteLine(entry);
            }

            void IDisposable.Dispose() => base.Dispose();
            #endregion
        }

        /// <summary>
        /// Client side: it fetches a private pipe name from the server and then streams
        /// length-prefixed serialized entries to it asynchronously. Any pipe failure marks it
        /// unusable and asks the owner to unsubscribe.
        /// </summary>
        private class ClientSink : ILogSinkWriter
        {
            private readonly NamedPipeClientStream pipeClient;
            private readonly string name;
            private readonly string controlPipeName;
            private UnsubscribeSinkHandler unsubscribeSink;
            /// <summary>
            /// An int, so Interlocked can use it; 1 means disposed or unusable, and then WriteLine
            /// drops entries.
            /// </summary>
            private int disposed = 0;

            public ClientSink(string filename, string name)
            {
                try
                {
                    this.name = name;
                    // Connecting to LoggerService Named Pipe Server to get unique Named Pipe for this process
                    
                    controlPipeName = "SelralinLogCtlPipe4_" + Path.GetFileName(filename);
                    {
                        pipeClient = new NamedPipeClientStream(".", controlPipeName, PipeDirection.In);
                        
                        // Throws TimeoutException if no server instance accepts within 15000 ms.
                        pipeClient.Connect(15000);
                        // Read Response - unique Named Pipe name
                        Byte[] bytes = new Byte[2048];
                        // Make sure we are not hang in case SelralinLogCtlPipe will not answer message with Named
                        // Pipe name
                        IAsyncResult result = pipeClient.BeginRead(bytes, 0, bytes.Length, null, null);
                        WaitHandle waitHandle = result.AsyncWaitHandle;
                        if (waitHandle != null)
                        {
                            // Connected to SelralinLogCtlPipe, but did not get Named Pipe name, 
                            // fail in 15 sec.
                            if (!waitHandle.WaitOne(15000))
                                throw new TimeoutException("Failed to connect to Logging Control Server within the specified TimeOut");
                        }
                        // The name is decoded from the bytes of this single read.
                        int readBytes = pipeClient.EndRead(result);
                        UnicodeEncoding encoder = new UnicodeEncoding();
                        String responsePipeName = encoder.GetString(bytes, 0, readBytes);
                        // The control connection is closed as soon as the name arrives, which
                        // frees that control instance on the server.
                        pipeClient.Close(); // Closing Control Named Pipe Stream since we have name for logging
                        // Connecting to Logging stream
                        pipeClient = new NamedPipeClientStream(".", responsePipeName, PipeDirection.Out);
                        pipeClient.Connect(15000);
                    }
                }
                catch (Exception ex)
                {
                    if (pipeClient != null)
                    {
                        pipeClient.Close();
                    }
                    Debug.WriteLine(ex.Message);
                    Debug.WriteLine(ex.StackTrace);
                    // Any handshake failure makes the client silently inert: WriteLine returns at
                    // once and Dispose does nothing.
                    Interlocked.Exchange(ref disposed, 1);
                }
            }

            public void Dispose()
            {
                // The compare-exchange lets exactly one caller run the cleanup, even if calls
                // race.
                if (Interlocked.CompareExchange(ref disposed, 1, 0) == 0)
                {
                    try
                    {
                        // Waits until the server has read all written bytes, so entries already
                        // queued are not cut off.
                        pipeClient.WaitForPipeDrain();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        pipeClient.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            public UnsubscribeSinkHandler UnsubscribeSink
            {
                internal get { return unsubscribeSink; }
                set { unsubscribeSink = value; }
            }

            public void WriteLine(LogEntry entry)
            {
                // A compare-exchange of 1 with 1 never changes the value; here it serves as an
                // atomic read of the flag.
                if (Interlocked.CompareExchange(ref disposed, 1, 1) == 1)
                {
                    return;
                }
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        bf.Serialize(ms, entry);

                        // Frame layout: a 4-byte total length in BitConverter order, then the
                        // payload. A 300-byte payload gives a 304-byte frame whose header reads
                        // 304, matching the server's check.
                        uint len = (uint)ms.Length;
                        byte[] logEntryBuf = new byte[len + 4];
                        Array.Copy(ms.ToArray(), 0, logEntryBuf, 4, len);
                        Array.Copy(BitConverter.GetBytes(len + 4), logEntryBuf, 4);

                        // Asynchronous calls without the corresponding EndXXX will not work properly.
                        // GC will collect them causing a Reference problem in the .net framework.
                        pipeClient.BeginWrite(logEntryBuf, 0, logEntryBuf.Length, OnEndWrite, pipeClient);
                    }
                }
                catch (Exception)
                {
                    // Failures that happen after disposal are expected and ignored.
                    if (Interlocked.CompareExchange(ref disposed, 1, 1) == 1)
                    {   // this occurs when client requests kill
                        return;
                    }
                    try
                    {
                        pipeClient.WaitForPipeDrain();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        pipeClient.Close();
                    }
                    catch (Exception)
                    {
                    }
                    // Asks the outer sink to remove itself; the owner then stops routing entries
                    // here.
                    if (unsubscribeSink != null) unsubscribeSink(null);
                }
            }

            /// <summary>
            /// Completes each asynchronous write. A write failure gets the same cleanup and
            /// unsubscribe as a failure inside WriteLine.
            /// </summary>
            private void OnEndWrite(IAsyncResult ar)
            {
                NamedPipeClientStream ps = ar.AsyncState as NamedPipeClientStream;
                if (ps == null)
                    return;
                try
                {
                    ps.EndWrite(ar);
                }
                catch
                {
                    if (Interlocked.CompareExchange(ref disposed, 1, 1) == 1)
                    {   // this occurs when client requests kill
                        return;
                    }
                    try
                    {
                        ps.WaitForPipeDrain();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        ps.Close();
                    }
                    catch (Exception)
                    {
                    }
                    if (unsubscribeSink != null) unsubscribeSink(null);
                }
            }
        }

        #endregion
    }
}
