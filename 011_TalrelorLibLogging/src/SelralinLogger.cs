/*
 * Routes log entries to the process-wide System.Diagnostics Trace.Listeners collection, which
 * every SelralinLogger instance shares under one static lock. Each sink it adds is stamped with this
 * instance's loggerID, so writing, removal and abort touch only its own sinks plus any listener
 * that is not a SinkBase. The parameterless constructor passes Configure to Configuration as its
 * callback, and Configure builds or updates a sink chosen by name. Write and WriteText filter by
 * level and category, then either write synchronously under the lock or enqueue for the Dispatcher
 * thread that EnableBuffering starts. Defining DEBUG here keeps the Debug.WriteLine and
 * Debug.Assert calls in this file compiled in every build.
 */
#define DEBUG

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

using Talrelor.Lib;
using Talrelor.Lib.Xml;

namespace Talrelor.Lib.Logging
{
    internal class SelralinLogger : ILogger
    {
        /// <summary>
        /// Category used when a Write overload is given none; it also tags the logger's own status
        /// messages.
        /// </summary>
        public static readonly string DefaultCategory = "LOG";
        /// <summary>
        /// Category used by Write(Exception); exception entries are always written at Error level.
        /// </summary>
        public static readonly string ExceptionCategory = "EXCEPTION";
        /// <summary>
        /// Shared by every instance. It guards Trace.Listeners, which is process-wide, and the
        /// one-time hookup of the shutdown events.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Set by the first logger constructed in the AppDomain. Later instances never subscribe to
        /// DomainUnload or ProcessExit, so only that first logger has Shutdown called by those
        /// events.
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// Created once in the constructor and read by the AppDomain, machine, process and thread
        /// properties.
        /// </summary>
        private Context defaultContext = null;
        /// <summary>
        /// Null when the logger is built through the sink-only constructor. In that case
        /// Allows(Context) passes every entry and AddSink skips the Filename update.
        /// </summary>
        private Configuration config = null;
        /// <summary>
        /// Stamped on each added sink as OwnerID. This is how sinks in the shared listener list are
        /// told apart between logger instances.
        /// </summary>
        private Guid loggerID;
        /// <summary>
        /// Buffering state, all created together by EnableBuffering: the background thread that
        /// runs Dispatcher, the event that wakes it, and the queue of pending entries.
        /// </summary>
        private Thread worker;
        private AutoResetEvent signal;
        private ConcurrentQueue<LogEntry> queue;
        /// <summary>
        /// The Write methods read this to choose queueing over direct writes, and Dispatcher uses
        /// it as its loop condition. Shutdown clears it to end that loop.
        /// </summary>
        private bool isBuffered = false;
        private bool isDisposed = false;

        /// <summary>
        /// Diagnostic counters: entries Dispatcher takes off the queue, listener writes (one per
        /// eligible listener per entry), and 5-second waits that ended without a signal.
        /// </summary>
        internal int _CountDispatched = 0;
        internal int _CountWritten = 0;
        internal int _CountTimeout = 0;

        /// <summary>Initializes a new instance of the <see cref="SelralinLogger"/> class. Configures logging settings using settings
        /// stored in the current AppDomain's configuration file.</summary>
        public SelralinLogger()
            : this((ILoggerSink)null)
        {
            // Runs after the chained constructor, so loggerID and the shutdown hooks already
            // exist. Configure is handed over as the callback that turns the configuration into
            // sinks.
            this.config = new Configuration(this.Configure);

            // This local shadows the field of the same name; the field is set only inside
            // EnableBuffering. Buffering stays off unless the setting is true.
            bool isBuffered = config.Get("Talrelor.Lib.Logging.Buffered", false);
            if (isBuffered)
            {
                this.EnableBuffering();
            }
        }

        /// <summary>Initializes a new instance of the <see cref="SelralinLogger" /> class. Uses the values specified in the supplied
        /// <paramref name="sink"/>.</summary>
        /// <param name="sink">Specifies settings for a single <see cref="ILoggerSink" />.</param>
        public SelralinLogger(ILoggerSink sink)
        {
            this.loggerID = Guid.NewGuid();
            this.defaultContext = new Context();

            // A sink added here sees a null config, so AddSink leaves Filename unset.
            if (sink != null)
            {
                this.AddSink(sink);
            }

            // The handlers are attached to the current AppDomain's events and hold this instance,
            // so the first logger stays reachable for as long as the domain exists.
            lock (sync)
            {
                if (!isInitialized)
                {
                    AppDomain.CurrentDomain.DomainUnload += this.DomainUnloading;
                    AppDomain.CurrentDomain.ProcessExit += this.ProcessExiting;
                    isInitialized = true;
                }
            }

            // Buffering starts off; the parameterless constructor may turn it on after this body
            // returns.
            isBuffered = false;
            isDisposed = false;
            _CountDispatched = 0;
            _CountWritten = 0;
            _CountTimeout = 0;
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~SelralinLogger()
        {
            Dispose();
        }

        #region IDisposable Members

        /// <summary>Disposes all system resources used by the logger. This method can be invoked by the consumer or called by
        /// the garbage collector.</summary>
        public void Dispose()
        {
            // isDisposed turns repeated calls into no-ops, including the ones from Shutdown and
            // the finalizer.
            if (!isDisposed)
            {
                // Removes from the process-wide list this logger's sinks and every listener that
                // is not a SinkBase, except plain TextWriterTraceListeners.
                this.AbortLogging();

                if (worker != null)
                {
                    // Abort raises ThreadAbortException in Dispatcher, which returns on it;
                    // entries still queued are not written.
                    worker.Abort();
                    worker = null;
                }

                if (signal != null)
                {
                    signal.Dispose();
                    signal = null;
                }

                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region Private Methods
        private void DomainUnloading(object sender, EventArgs e)
        {
            Debug.WriteLine("AppDomain unloading, logger aborting", DefaultCategory);
            this.Shutdown();
        }

        private void ProcessExiting(object sender, EventArgs e)
        {
            Debug.WriteLine("Process exiting, logger aborting", DefaultCategory);
            this.Shutdown();
        }

        /// <summary>
        /// Shared by both exit handlers. It clears isBuffered so Dispatcher's loop ends, wakes the
        /// thread once so it can leave its wait, and then disposes, which aborts the worker.
        /// </summary>
        private void Shutdown()
        {
            if (isBuffered)
            {
                isBuffered = false;

                if (signal != null)
                {
                    // Don't drain the log on shutdown, may have to wait on a sink
                    // to timeout or a debugger to be launched
                    signal.Set();
                }
            }

            Dispose();
        }

        /// <summary>Removes all logging sinks for the current AppDomain, then re-configures logging with sinks 
        /// matching the specified sink name.</summary>
        private void Configure(Configuration config)
        {
            // A null SinkName turns logging off: this logger's sinks are removed and none is
            // added.
            if (config.SinkName == null)
            {
                this.AbortLogging();
            }
            else
            {
                // isConfigured stays true when no SinkBase in the listener list matches the
                // configuration, which means a new sink must be built. It turns false when an
                // existing sink can be updated in place.
                bool isConfigured = true;

                lock (sync)
                {
                    // Searches the SinkBase listeners owned by this logger and stops at the first
                    // match; that sink receives the full settings dictionary.
                    foreach (Object listener in Trace.Listeners)
                    {
                        SinkBase selralinSink = listener as SinkBase;
                        if (selralinSink != null && this.loggerID.Equals(selralinSink.OwnerID))
                        {
                            if (selralinSink.EqualsConfiguration(config))
                            {
                                isConfigured = false;

                                Dictionary<string, string> settings = config.GetSettings();
                                selralinSink.Set(settings);
                                break;
                            }
                        }
                    }

                    if (isConfigured)
                    {
                        // The old sinks are removed before ConfigureSink adds the replacement
                        // outside this lock. AddSink takes the lock itself, and the lock is
                        // re-entrant for the calling thread.
                        this.AbortLogging();
                    }
                }

                if (isConfigured)
                {
                    this.ConfigureSink(config);
                }
                else
                {
                    this.Write(LogLevel.Info, DefaultCategory, "Reconfigured logging settings for for AppDomain/Process");
                }

                // Makes the listeners flush after every write.
                Trace.AutoFlush = true;
            }

            // Raised on every call, including the null-SinkName path, with the Configuration as
            // sender.
            if (_Updated != null)
            {
                _Updated(config, new EventArgs());
            }
        }

        private void ConfigureSink(Configuration config)
        {
            // The sink is chosen by exact, case-sensitive SinkName. Any other name adds nothing
            // and logs nothing.
            bool success = false;

            if (config.SinkName == "namedpipetextfile")
            {
                success = AddNamedPipeTextFileSink(config);
            }
            else if (config.SinkName == "console")
            {
                success = this.AddConsoleSink(config);
            }
            else if (config.SinkName == "textfile")
            {
                success = this.AddTextFileSink(config);
            }
            else if (config.SinkName == "ipctextfile")
            {
                success = this.AddIpcTextFileSink(config);
            }
            else if (config.SinkName == "msmq")
            {
                success = this.AddMsmqSink(config);
            }

            if (success)
            {
                // this.config is still null while the Configuration constructor runs, because the
                // field is assigned only after it returns. A callback made from inside that
                // constructor therefore skips this message.
                if (this.config != null)
                {
                    this.Write(LogLevel.Info, DefaultCategory, "Configured '" + this.config.SinkName + "' logging sinks for AppDomain/Process");
                }
            }
        }

        private bool AddConsoleSink(Configuration config)
        {
            ConsoleSink sink = new ConsoleSink();
            sink.Delimeter = config.Delimeter;

            // Returns false and fires the assert when this logger already owns a sink whose name
            // starts with the new sink's name.
            bool success = this.AddSink(sink);
            Debug.Assert(success, "Could not add ConsoleSink");

            return success;
        }

        private bool AddIpcTextFileSink(Configuration config)
        {
            UserArguments args = new UserArguments();
            // File name order: the "logfile" user argument, then the Logging.File setting, then
            // TextFileSink.DefaultFileName. The result is stored back on config.
            config.Filename = args["logfile"];

            if (string.IsNullOrEmpty(config.Filename))
            {
                config.Filename = config.Get("Talrelor.Lib.Logging.File", TextFileSink.DefaultFileName);
            }

            // Null when the queue setting is absent; the value is passed to the sink unchanged.
            string queuename = config.Get("Talrelor.Lib.Logging.Queue");
            // File count and per-file size both default to 100; the size key is in megabytes.
            int maxFiles = config.Get("Talrelor.Lib.Logging.MaxFiles", 100);
            int maxSize = config.Get("Talrelor.Lib.Logging.MaxFileSize.MB", 100);
            bool success = false;
            // Failures during construction or registration are caught and written to Debug output,
            // leaving success false.
            try
            {
                IpcTextFileSink sink = new IpcTextFileSink(config.Filename, queuename, maxSize, maxFiles);
                sink.Delimeter = config.Delimeter;
                success = AddSink(sink);
            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed to create IpcTextFileSink", DefaultCategory);
                Debug.WriteLine(XmlFactory.Encode(e), DefaultCategory);
            }
            Debug.Assert(success, "Could not add IpcTextFileSink (" + config.Filename + ")");

            return success;
        }

        private bool AddNamedPipeTextFileSink(Configuration config)
        {
            UserArguments args = new UserArguments();
            config.Filename = args["logfile"];

            // Uses IsNullOrWhiteSpace, so a blank "logfile" argument also falls back to the
            // setting.
            if (string.IsNullOrWhiteSpace(config.Filename))
            {
                config.Filename = config.Get("Talrelor.Lib.Logging.File", TextFileSink.DefaultFileName);
            }

            int maxFiles = config.Get("Talrelor.Lib.Logging.MaxFiles", 100);
            int maxSize = config.Get("Talrelor.Lib.Logging.MaxFileSize.MB", 100);

            NamedPipeTextFileSink sink = new NamedPipeTextFileSink(config.Filename, maxSize, maxFiles);
            sink.Delimeter = config.Delimeter;

            bool success = this.AddSink(sink);
            Debug.Assert(success, "Could not add NamedPipeTextFileSink (" + config.Filename + ")");

            // A sink that was not registered is disposed here, since nothing else references it.
            if (!success)
            {
                sink.Dispose();
            }

            return success;
        }

        private bool AddMsmqSink(Configuration config)
        {
            UserArguments args = new UserArguments();
            // Queue name order: the "logmsmq" user argument, then the queue setting, then a
            // generated name.
            string queuename = args["logmsmq"];

            if (string.IsNullOrEmpty(queuename))
            {
                queuename = config.Get("Talrelor.Lib.Logging.Queue");

                if (string.IsNullOrWhiteSpace(queuename))
                {
                    // A new GUID is made on each call, so every sink created through this path
                    // gets its own queue name.
                    queuename = "SelralinLogger-" + SelralinGuid.ToString(Guid.NewGuid());
                }
            }

            bool success = false;
            try
            {
                MSMQSink sink = new MSMQSink(queuename);
                sink.Delimeter = config.Delimeter;

                success = this.AddSink(sink);
                if (!success)
                {
                    sink.Dispose();
                }

            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed to create MSMQSink", DefaultCategory);
                Debug.WriteLine(XmlFactory.Encode(e), DefaultCategory);
            }

            Debug.Assert(success, "Could not add MSMQSink (" + queuename + ")");

            return success;
        }

        private bool AddTextFileSink(Configuration config)
        {
            UserArguments args = new UserArguments();
            config.Filename = args["logfile"];

            if (string.IsNullOrEmpty(config.Filename))
            {
                config.Filename = config.Get("Talrelor.Lib.Logging.File", TextFileSink.DefaultFileName);
            }

            int maxFiles = config.Get("Talrelor.Lib.Logging.MaxFiles", 100);
            int maxSize = config.Get("Talrelor.Lib.Logging.MaxFileSize.MB", 100);

            TextFileSink sink = new TextFileSink(config.Filename, maxSize, maxFiles);
            sink.Delimeter = config.Delimeter;

            bool success = this.AddSink(sink);
            Debug.Assert(success, "Could not add TextFileSink (" + config.Filename + ")");

            if (success)
            {
                // Records the file name the sink reports, which the Filename property then
                // returns.
                config.Filename = sink.Filename;
            }
            else
            {
                sink.Dispose();
            }

            return success;
        }
        #endregion

        #region ILogger Members

        public int AppDomainID
        {
            get { return this.defaultContext.AppDomainID; }
        }

        public string AppDomainName
        {
            get { return this.defaultContext.AppDomainName; }
        }

        public string DefaultPath
        {
            get
            {
                // Tries the Logging.Path setting first, then a Logs folder under
                // SelralinEnvironment.CommonDataPath.
                string path = this.config.Get("Talrelor.Lib.Logging.Path");

                if (string.IsNullOrWhiteSpace(path))
                {
                    path = Path.Combine(SelralinEnvironment.CommonDataPath, "Logs");
                }

                try
                {
                    // Ensure the log directory exists
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch
                {
                    // If creating the first choice throws, falls back to a Logs folder under the
                    // TEMP environment directory. A failure there is ignored, and the path is
                    // returned whether or not it exists.
                    path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Talrelor\\Logs");

                    try
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                    }
                    catch { }
                }

                return path;
            }
        }

        public string Delimeter
        {
            get { return this.config.Delimeter; }
            set { this.config.Delimeter = value; }
        }

        public string Filename
        {
            get { return this.config.Filename; }
        }

        public LogLevel Level
        {
            get { return this.config.DefaultLevel; }
            set
            {
                this.config.DefaultLevel = value;
            }
        }

        public Guid LoggerID
        {
            get { return this.loggerID; }
        }

        public string Machine
        {
            get { return this.defaultContext.MachineName; }
        }

        public int ProcessID
        {
            get { return this.defaultContext.ProcessID; }
        }

        public string ProcessName
        {
            get { return this.defaultContext.ProcessName; }
        }

        public int ThreadID
        {
            get { return this.defaultContext.ThreadID; }
        }

        /// <summary>Removes all logging sinks for the current AppDomain.</summary>
        public void AbortLogging()
        {
            // Walks backwards so RemoveAt does not shift the entries still to be visited.
            lock (sync)
            {
                TraceListenerCollection listeners = Trace.Listeners;
                for (int i = listeners.Count - 1; i >= 0; i--)
                {
                    // Only listeners whose type is exactly TextWriterTraceListener are kept;
                    // subclasses fall through and are removed.
                    if (listeners[i].GetType() == typeof(TextWriterTraceListener))
                    {
                        continue;
                    }

                    SinkBase sink = listeners[i] as SinkBase;
                    // Removes this logger's sinks and any non-SinkBase listener, such as the
                    // default trace listener. Sinks owned by other loggers stay.
                    if (sink == null || this.loggerID.Equals(sink.OwnerID))
                    {
                        listeners[i].Close();
                        listeners[i].Dispose();
                        listeners.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a SinkBase in the shared listener list, owned by this logger, and gives it a
        /// numbered name when other sinks share its prefix. Returns false for a non-SinkBase, for a
        /// sink already listed, or when this logger already owns a sink whose name starts with the
        /// new one's name.
        /// </summary>
        public bool AddSink(ILoggerSink sink)
        {
            bool success = false;

            SinkBase selralinSink = sink as SinkBase;
            if (selralinSink == null || Trace.Listeners.Contains(selralinSink))
            {
                return false;
            }

            lock (sync)
            {
                // nameCount ends up one past the highest numeric suffix seen, or at the count of
                // prefix matches if that is higher. With "X" and "X2" listed by other loggers, "X"
                // makes it 1 and "X2" raises it to 2 and then 3, so the new sink is named "X3".
                int nameCount = 0;
                bool alreadyExists = false;
                foreach (Object listener in Trace.Listeners)
                {
                    SinkBase item = listener as SinkBase;
                    if (item == null)
                    {
                        continue;
                    }

                    if (item.Name.StartsWith(selralinSink.Name))
                    {
                        if (this.loggerID.Equals(item.OwnerID))
                        {
                            alreadyExists = true;
                            break;
                        }

                        int itemNameLen = item.Name.Length;
                        int sinkNameLen = selralinSink.Name.Length;

                        if (itemNameLen > sinkNameLen)
                        {
                            int nameNum;
                            if (Int32.TryParse(item.Name.Substring(sinkNameLen), out nameNum))
                            {
                                if (nameNum > nameCount)
                                {
                                    nameCount = nameNum;
                                }
                            }
                        }

                        nameCount++;
                    }
                }

                if (!alreadyExists)
                {
                    if (nameCount > 0)
                    {
                        selralinSink.Name += nameCount.ToString();
                    }

                    selralinSink.OwnerID = loggerID;
                    // Lets the sink remove itself later through RemoveSink(ILoggerSink).
                    selralinSink.UnsubscribeSink += RemoveSink;
                    Trace.Listeners.Add(selralinSink);
                    success = true;
                }
            }

            // Runs whether or not the sink was added. It fills an empty Filename from the first
            // TextFileSink passed in.
            if (this.config != null && string.IsNullOrWhiteSpace(this.config.Filename) && sink is TextFileSink)
            {
                this.config.Filename = ((TextFileSink)sink).Filename;
            }

            return success;
        }

        /// <summary>
        /// Checks the level only, in LogLevel's declared order. With DefaultLevel Info, Debug gives
        /// false and Info or above gives true.
        /// </summary>
        public bool Allows(LogLevel level)
        {
            return this.config.DefaultLevel <= level;
        }

        /// <summary>
        /// Runs the filters with the default level as the entry's level, so the final level test
        /// always passes. The result is false only when an exclude filter rejects the category and
        /// no include filter accepts it.
        /// </summary>
        public bool Allows(string category)
        {
            return this.Allows(new Context(config.DefaultLevel, category));
        }

        /// <summary>
        /// Requires both the level threshold and the filters. Unlike Allows(Context) alone, a Warn
        /// entry fails here when DefaultLevel is Error.
        /// </summary>
        public bool Allows(LogLevel level, string category)
        {
            return (this.config.DefaultLevel <= level) && this.Allows(new Context(level, category));
        }

        /// <summary>
        /// Filter order: the first include filter that allows the context accepts it; otherwise any
        /// exclude filter that rejects it refuses it; otherwise the level decides.
        /// </summary>
        internal bool Allows(Context context)
        {
            if (this.config == null)
            {
                return true;
            }

            bool included = false;

            // If the configuration lock is not obtained within one second, the filters are skipped
            // and only the level test below applies.
            if (System.Threading.Monitor.TryEnter(Configuration.SyncRoot, 1000))
            {
                try
                {
                    if (this.config.Includes.Count > 0)
                    {
                        Filter filter;
                        foreach (Filter include in this.config.Includes)
                        {
                            filter = include;
                            included = filter.Allow(context);
                            if (included)
                            {
                                return true;
                            }
                        }
                    }

                    if (!included && this.config.Excludes.Count > 0)
                    {
                        Filter filter;
                        foreach (Filter exclude in this.config.Excludes)
                        {
                            filter = exclude;
                            if (!filter.Allow(context))
                            {
                                return false;
                            }
                        }
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(Configuration.SyncRoot);
                }
            }

            // Warn and above pass regardless of DefaultLevel. With DefaultLevel Error, a Warn
            // entry that no filter decided is still accepted.
            return context.Level >= LogLevel.Warn || context.Level >= this.config.DefaultLevel;
        }

        /// <summary>
        /// Starts buffering once; later calls find the existing queue and do nothing. The worker is
        /// a background thread, so it does not keep the process alive, and its name carries the
        /// logger's ID.
        /// </summary>
        public void EnableBuffering()
        {
            if (this.queue == null)
            {
                this.queue = new ConcurrentQueue<LogEntry>();
                this.signal = new AutoResetEvent(false);

                this.worker = new Thread(this.Dispatcher);
                this.worker.IsBackground = true;
                this.worker.Name = "SelralinLogger-" + SelralinGuid.ToString(this.loggerID);
                this.worker.Start();

                this.isBuffered = true;
            }
        }

        /// <summary>Encodes the specified exception and any inner exceptions into an XML Element.</summary>
        /// <returns>The encoded exception.</returns>
        public string Encode(Exception exception)
        {
            return XmlFactory.Encode(exception);
        }

        /// <summary>
        /// Returns the chain of calling methods, skipping the frames of the logging assembly
        /// and, by default, the frames of the caller's assembly.
        /// </summary>
        public string GetCallers()
        {
            return this.GetCallers(0, true);
        }

        public string GetCallers(bool skipCallerAssembly)
        {
            return this.GetCallers(0, skipCallerAssembly);
        }

        public string GetCallers(int skipFrames)
        {
            return this.GetCallers(skipFrames, true);
        }

        /// <summary>
        /// Walks the current stack in three steps: it skips frames whose module name starts with
        /// this assembly's file name, then optionally the frames of the next module (the caller's),
        /// then skipFrames more. It lists the frames that follow until one's module name lacks the
        /// fixed prefix checked below, producing for example "Mod.Type.Run(42,9) &lt;-
        /// Mod.Type.Main(10,5)".
        /// </summary>
        public string GetCallers(int skipFrames, bool skipCallerAssembly)
        {
            // CodeBase is a file URI. Its file name, lower-cased, is compared case-insensitively
            // against each frame's module name.
            string loggingModule = Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase).ToLower();
            // Passing true captures file, line and column details, which are present only where
            // debug symbols are available.
            StackTrace stackTrace = new StackTrace(true);

            // Skip Assembly.Logging frames
            int i = 0;
            bool inLoggingAssembly = true;
            while (inLoggingAssembly && i < stackTrace.FrameCount)
            {
                // The assignment inside the condition both tests the frame and ends the loop at
                // the first frame outside the module.
                if (inLoggingAssembly = stackTrace.GetFrame(i).GetMethod().Module.Name.StartsWith(loggingModule, StringComparison.CurrentCultureIgnoreCase))
                {
                    i++;
                }
            }

            if (skipCallerAssembly)
            {
                // Skip caller's frames
                if (i < stackTrace.FrameCount)
                {
                    // The first frame outside the logging assembly defines the caller's module.
                    loggingModule = Path.GetFileName(stackTrace.GetFrame(i).GetMethod().Module.Name).ToLower();
                    inLoggingAssembly = true;
                    while (inLoggingAssembly && i < stackTrace.FrameCount)
                    {
                        if (inLoggingAssembly = stackTrace.GetFrame(i).GetMethod().Module.Name.StartsWith(loggingModule, StringComparison.CurrentCultureIgnoreCase))
                        {
                            i++;
                        }
                    }
                }
            }

            // Applied after the module skips, so skipFrames counts frames beyond the caller's
            // module, or beyond the logging assembly when that skip is off.
            i += skipFrames;

            StringBuilder callers = new StringBuilder();
            inLoggingAssembly = true;
            while (inLoggingAssembly && i < stackTrace.FrameCount)
            {
                StackFrame frame = stackTrace.GetFrame(i);
                MethodBase method = frame.GetMethod();

                // Listing stops at the first frame whose module name lacks the fixed prefix;
                // frames below that one are not shown.
                if (method == null)
                {
                    i++;
                }
                else if (inLoggingAssembly = method.Module.Name.StartsWith("Talrelor", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (callers.Length > 0)
                    {
                        callers.Append(" <- ");
                    }

                    if (method.Module != null && method.Module.Name != null)
                    {
                        callers.Append(Path.GetFileNameWithoutExtension(method.Module.Name));
                    }

                    callers.Append('.');

                    if (method.ReflectedType != null)
                    {
                        callers.Append(method.ReflectedType.Name);
                    }

                    callers.Append('.');
                    callers.Append(method.Name);

                    int line = frame.GetFileLineNumber();
                    // Line and column are appended only when the line number is known, that is,
                    // greater than zero.
                    if (line > 0)
                    {
                        callers.Append('(');
                        callers.Append(line.ToString());
                        callers.Append(',');
                        callers.Append(frame.GetFileColumnNumber());
                        callers.Append(')');
                    }

                    i++;
                }
            }

            return callers.ToString();
        }

        public Dictionary<string, string> GetSettings()
        {
            return this.config.GetSettings();
        }

        /// <summary>
        /// Removes any listed TraceListener, whoever owns it; AddSink assigns this method to each
        /// sink's UnsubscribeSink. Returns false for an object that is not a listener or is not in
        /// the list.
        /// </summary>
        public bool RemoveSink(ILoggerSink sink)
        {
            lock (sync)
            {
                TraceListener listener = sink as TraceListener;
                if (listener != null)
                {
                    if (Trace.Listeners.Contains(listener))
                    {
                        listener.Dispose();
                        Trace.Listeners.Remove(listener);
                        return true;
                    }
                }
            }

            return false;
        }

        public bool RemoveSink(string sinkName)
        {
            bool success = false;

            // sinkName must not be null. It is lower-cased and given a "sink" suffix, so "Console"
            // becomes "consolesink".
            sinkName = sinkName.ToLower();
            if (!sinkName.EndsWith("sink")) sinkName += "sink";

            lock (sync)
            {
                int i = 0;
                TraceListenerCollection listeners = Trace.Listeners;
                while (i < listeners.Count)
                {
                    // The prefix comparison is case-sensitive against that lower-case form. Only
                    // the first matching listener owned by this logger is removed.
                    if (listeners[i].Name.StartsWith(sinkName))
                    {
                        SinkBase sink = listeners[i] as SinkBase;
                        if (sink != null && this.loggerID.Equals(sink.OwnerID))
                        {
                            break;
                        }
                    }
                    i++;
                }

                if (i < listeners.Count)
                {
                    listeners[i].Dispose();
                    listeners.RemoveAt(i);
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Updates this logger's configuration, then passes the same settings to every ILoggerSink
        /// in the shared list, including sinks owned by other loggers.
        /// </summary>
        public void Set(Dictionary<string, string> settings)
        {
            this.config.Set(settings);

            lock (sync)
            {
                if (Trace.Listeners.Count > 0)
                {
                    ILoggerSink sink;
                    foreach (Object listener in Trace.Listeners)
                    {
                        sink = listener as ILoggerSink;
                        if (sink != null)
                        {
                            sink.Set(settings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The shorter overloads default to Info level, DefaultCategory and no properties.
        /// </summary>
        public bool Write(string message)
        {
            return this.Write(LogLevel.Info, SelralinLogger.DefaultCategory, message, null);
        }

        public bool Write(string category, string message)
        {
            return this.Write(LogLevel.Info, category, message, null);
        }

        public bool Write(LogLevel level, string message)
        {
            return this.Write(level, SelralinLogger.DefaultCategory, message, null);
        }

        public bool Write(LogLevel level, string category, string message)
        {
            return this.Write(level, category, message, null);
        }

        /// <summary>
        /// Buffered, returns true once the filtered entry is queued and the dispatcher is
        /// signalled, not once it is written. Unbuffered, returns true only if at least one
        /// listener took the entry. Returns false when the entry is filtered out.
        /// </summary>
        public bool Write(LogLevel level, string category, string message, PropertyDictionary properties)
        {
            bool success = false;

            Context context = new Context(level, category);
            if (this.Allows(context))
            {
                if (isBuffered)
                {
                    queue.Enqueue(new LogEntry(context, message, properties));
                    success = signal.Set();
                }
                else
                {
                    lock (sync)
                    {
                        if (Trace.Listeners.Count > 0)
                        {
                            success = this.Write(new LogEntry(context, message, properties));
                        }
                    }
                }
            }

            return success;
        }

        public bool Write(Exception exception)
        {
            return this.Write(SelralinLogger.ExceptionCategory, exception);
        }

        /// <summary>
        /// Always written at Error level, with the exception encoded by XmlFactory as the message;
        /// category filters still apply.
        /// </summary>
        public bool Write(string category, Exception exception)
        {
            bool success = false;

            Context context = new Context(LogLevel.Error, category);
            if (this.Allows(context))
            {
                if (isBuffered)
                {
                    queue.Enqueue(new LogEntry(context, this.Encode(exception), null));
                    success = signal.Set();
                }
                else
                {
                    lock (sync)
                    {
                        if (Trace.Listeners.Count > 0)
                        {
                            success = this.Write(new LogEntry(context, this.Encode(exception), null));
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Writes a raw message, skipping the level and category filters. Unbuffered, it returns
        /// true whenever any listener exists, even if every listener belongs to another logger and
        /// nothing is written.
        /// </summary>
        public bool WriteText(string message)
        {
            bool success = false;

            if (isBuffered)
            {
                // Buffered text travels as a LogEntry at level None. Once dispatched, it goes
                // through Write(LogEntry) as an object rather than as the raw string.
                queue.Enqueue(new LogEntry(false, new Context(LogLevel.None, DefaultCategory), message, null));
                success = signal.Set();
            }
            else
            {
                lock (sync)
                {
                    TraceListenerCollection listeners = Trace.Listeners;
                    if (listeners.Count > 0)
                    {
                        for (int i = 0; i < listeners.Count; i++)
                        {
                            SinkBase sink = listeners[i] as SinkBase;
                            if (sink == null || this.loggerID.Equals(sink.OwnerID))
                            {
                                listeners[i].WriteLine(message);
                            }
                        }

                        success = true;
                    }
                }
            }

            return success;
        }
        #endregion

        /// <summary>
        /// Worker loop started by EnableBuffering. It waits up to 5 seconds for a signal, then
        /// drains the whole queue through Write(LogEntry); a timeout also drains, so nothing queued
        /// waits longer than one cycle. The loop ends once isBuffered is false.
        /// ThreadAbortException from Dispose ends the thread, and so does any other exception,
        /// after it is written to Debug output.
        /// </summary>
        private void Dispatcher()
        {
            while (isBuffered)
            {
                try
                {
                    if (!signal.WaitOne(5000))
                    {
                        _CountTimeout++;
                    }

                    while (!queue.IsEmpty)
                    {
                        LogEntry entry;
                        if (queue.TryDequeue(out entry))
                        {
                            this.Write(entry);
                            _CountDispatched++;
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine("*** LOGGING ERROR - Dispatcher failed", DefaultCategory);
                    System.Diagnostics.Debug.WriteLine(XmlFactory.Encode(e), DefaultCategory);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes one entry to every listener not owned by another logger. Non-SinkBase listeners
        /// receive it through TraceListener.WriteLine(object), which writes its ToString().
        /// _CountWritten rises once per listener: one entry and three eligible listeners add 3.
        /// </summary>
        internal bool Write(LogEntry entry)
        {
            bool success = false;

            lock (sync)
            {
                TraceListenerCollection listeners = System.Diagnostics.Trace.Listeners;
                for (int i = 0; i < listeners.Count; i++)
                {
                    SinkBase sink = listeners[i] as SinkBase;
                    if (sink == null || this.loggerID.Equals(sink.OwnerID))
                    {
                        listeners[i].WriteLine(entry);
                        success = true;
                        _CountWritten++;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Raised at the end of every Configure call.
        /// </summary>
        internal event System.EventHandler _Updated = null;

        /// <summary>
        /// Unlike AbortLogging, empties the whole list: TextWriterTraceListeners and the sinks of
        /// every logger are closed, disposed and removed.
        /// </summary>
        internal static void _AbortLogging()
        {
            lock (sync)
            {
                TraceListenerCollection listeners = Trace.Listeners;
                while (listeners.Count > 0)
                {
                    listeners[0].Close();
                    listeners[0].Dispose();
                    listeners.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Returns the first SinkBase whose name equals name, ignoring case and whoever owns it, or
        /// null if there is none. It reads the list without taking sync.
        /// </summary>
        internal ILoggerSink _GetSink(string name)
        {
            TraceListenerCollection listeners = Trace.Listeners;
            SinkBase sink = null;
            for (int i = 0; i < listeners.Count && sink == null; i++)
            {
                SinkBase item = listeners[i] as SinkBase;
                if (item != null && item.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    sink = item;
                }
            }

            return sink;
        }
    }
}
