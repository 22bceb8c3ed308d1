/*
 * Base for log sinks that plug into the standard trace listener pipeline and receive LogEntry
 * objects. Calls arriving through WriteLine(object) are split by type: a LogEntry goes to the
 * abstract WriteLine(LogEntry) that each sink implements, while plain text calls are ignored here.
 * It also holds state the logger manages for each sink: the formatting delimiter, the owner ID,
 * and a callback a faulting sink uses to ask the logger to remove it. EqualsConfiguration decides
 * when a sink may be replaced by one built from new settings, and Set is the hook through which
 * those settings arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// An abstract class for deriving log sinks from. Sinks are now standard 
    /// TraceListeners so that they can be used by other .NET components which 
    /// support the tracelistener interface.
    /// 
    /// The sink should be considerted to be thread safe and anybody 
    /// developing a new sink needs to ensure that all possibilities are
    /// taken into account.  If you have problems with accessing a file type of resource
    /// then a Global Mutex may be usefull toensure synchronous access
    /// </summary>
    public abstract class SinkBase : TraceListener, ILoggerSink
    { 
        public SinkBase()
        {
            // Every sink starts with a single space as the separator between header fields.
            Delimeter = " ";
        }

        string _delimeter;

        /// <summary>
        /// Anyone can set it, but only derived sinks can read it, which they do when formatting
        /// entries.
        /// </summary>
        public string Delimeter 
        {
            protected get { return _delimeter; }
            set { _delimeter = value; }
        }


        Guid _ownerID;
        
        /// <summary>
        /// The ID of the object attempting to write to this sink.
        /// Used to ignore self reflection.
        /// </summary>
        public Guid OwnerID
        {
            get
            {
                return _ownerID;
            }
            // Only library code can assign the owner, so the value seen by a sink is the one the
            // logger gave it.
            internal set
            {
                _ownerID = value;
            }
        }

        /// <summary>
        /// Deleagate used to remove the sink from the logger.  Internal to avoid being public, intended to be set 
        /// by the logger when the sink is created.  Can occur if there is a problem writing to this sink.
        /// </summary>
        UnsubscribeSinkHandler _unsubscribeSink;

        /// <summary>
        /// Any code can install the callback, but only library code can read it back. Sinks check
        /// it for null before calling it.
        /// </summary>
        public UnsubscribeSinkHandler UnsubscribeSink
        {
            internal get { return _unsubscribeSink; }
            set { _unsubscribeSink = value; }
        }

        /// <summary>
        /// Derived class must implement this method to output the log
        /// entry. It is thread safe and the derived class must
        /// call the correct lock method.
        /// </summary>
        /// <param name="entry">The log entry to output</param>
        protected abstract void WriteLine(LogEntry entry);

        /// <summary>
        /// Only if both sink type and sink name are equal than reconfigure sink.
        /// Overriding sink must provide more restrictive comparison of the settings 
        /// which makes senses for the ones which are know to Sink.
        /// For example, <see cref="System.Diagnostics.TextWriterTraceListener">System.Diagnostics.TextWriterTraceListener</see> can have the same Name (i.e. type)
        /// but different outputs (i.e. Console and File).
        /// CAUTION - If the equality of two sinks means that one can be safely removed in order to restore 
        /// the other with different settings it should return TRUE, 
        /// otherwise if they are considered to be different sinks should return FALSE. 
        /// </summary>
        /// <param name="configuration">Sink configuration</param>
        /// <returns>True if both objects represent identical sink configurations, otherwise false</returns>
        public virtual bool EqualsConfiguration(ILoggerConfiguration configuration)
        {
            // Any configuration that is not of this type is treated as a different sink, so the
            // result is false.
            Configuration config = configuration as Configuration;

            if (config != null)
            {
                // Compare must ignore ending "sink" 
                string name = Name.EndsWith("sink") ? Name.Substring(0, Name.Length - 4) : Name;
                // The trailing "sink" is stripped from both names, so a sink named "consolesink"
                // matches a configured name of "console" or "consolesink". The check is
                // case-sensitive: "ConsoleSink" ends in "Sink" and is left as it is, so it does
                // not match "console".
                string sinkName = config.SinkName.EndsWith("sink") ? config.SinkName.Substring(0, config.SinkName.Length - 4) : config.SinkName;

                // Compare device's names
                if (name.Equals(sinkName))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Derived sink should override it to configure 
        /// from the dictionary of configuration settings.
        /// New settings are provided by <see cref="Talrelor.Lib.Logging.SelralinLogger">SelralinLogger</see> after,
        /// or while the production in progress.
        /// </summary>
        /// <param name="settings">The sink configuration settings</param>
        public virtual void Set(Dictionary<string, string> settings)
        {
            // willfully - do nothing
        }

        /// <summary>
        /// This override is doing nothing.
        /// Use WriteLine method instead.
        /// </summary>
        /// <param name="s">Some string</param>
        public override void Write(string s)
        {
          // DO NOT THROW AN EXCEPTION, IF YOU USE TraceListener WITH OTHER .NET COMPONENTS
          // THEY WILL CRASH WITH BROKEN PIPE EXCEPTIONS
        }

        /// <summary>
        /// This override is doing nothing.
        /// Use another WriteLine method<see cref="System.Diagnostics.TraceListener.WriteLine(Object)">TraceListener.WriteLine(Object)</see> instead.
        /// </summary>
        /// <param name="message">Some string</param>
        public override void WriteLine(string message)
        {
            // DO NOT THROW AN EXCEPTION, IF YOU USE TraceListener WITH OTHER .NET COMPONENTS
            // THEY WILL CRASH WITH BROKEN PIPE EXCEPTIONS
        }

        /// <summary>
        /// See <see cref="System.Diagnostics.TraceListener.WriteLine">TraceListener.WriteLine</see>.
        /// </summary>
        /// <param name="obj">Log entry</param>
        public override void WriteLine(object obj)
        {
            // Anything that is not a LogEntry goes to the base listener, which turns it into text
            // and calls WriteLine(string). That override is empty here, so such objects are
            // dropped unless a derived sink overrides it, as the console sink does.
            LogEntry entry = obj as LogEntry;

            if (entry != null)
            {
                // Dispatches to the derived sink's own output routine; the base listener is
                // bypassed for entries.
                this.WriteLine(entry);
            }
            else
            {
                base.WriteLine(obj);
            }
        }
    }
}
