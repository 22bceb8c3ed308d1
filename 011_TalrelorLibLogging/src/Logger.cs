/*
 * Gives the whole process one static entry point to a single logger. The type initializer fetches
 * that logger from LoggerFactory, and every property and method passes its arguments straight to
 * it and returns its answer unchanged. No other state lives here, so settings read or written
 * through this class, such as Level or Delimeter, belong to the same object that
 * LoggerFactory.Create() hands out elsewhere. Two internal members, the _Updated event and
 * Write(LogEntry), cast the reference to SelralinLogger to reach members that ILogger lacks. That cast
 * holds because the parameterless factory method only ever builds a SelralinLogger.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;

namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// Used to log.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// The default category.
        /// </summary>
        public static readonly string DefaultCategory = "LOG";
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger logger;
        /// <summary>
        /// Initializes static members of the <see cref="Logger"/> class.
        /// </summary>
        static Logger()
        {
            // Runs once, on first use of any Logger member. LoggerFactory.Create() caches its
            // instance, so this reference and any later parameterless Create() result are the same
            // object, and no second logger of that kind exists in the app domain.
            logger = LoggerFactory.Create();
        }
        /// <summary>
        /// The id of the app domain.
        /// </summary>
        /// <value>The id of the app domain.</value>
        public static int AppDomainID
        {
            // Like every getter here, it asks the shared logger on each read and caches nothing,
            // so the value is always the logger's current one.
            get { return logger.AppDomainID; }
        }
        /// <summary>
        /// The name of the app domain.
        /// </summary>
        /// <value>The name of the app domain.</value>
        public static string AppDomainName
        {
            get { return logger.AppDomainName; }
        }
        /// <summary>
        /// Gets the default path.
        /// </summary>
        /// <value>The default path.</value>
        public static string DefaultPath
        {
            // Whatever the shared logger reports as its default path; this class neither builds
            // nor checks it.
            get { return logger.DefaultPath; }
        }
        /// <summary>
        /// The delimeter used in logs. (Default: comma)
        /// </summary>
        /// <value>The delimeter.</value>
        public static string Delimeter
        {
            // Reads the delimiter from the shared instance each time, so a change made by any
            // caller is seen by all.
            get
            {
                return logger.Delimeter;
            }
            // Setting this changes the delimiter for every caller in the process at once, because
            // all of them write through the one shared instance.
            set
            {
                logger.Delimeter = value;
            }
        }
        /// <summary>
        /// Gets the filename.
        /// </summary>
        /// <value>The filename.</value>
        public static string Filename
        {
            // Comes from the shared logger as is; this class never opens or names a file itself.
            get { return logger.Filename; }
        }
        /// <summary>
        /// Gets or sets the level of the log.
        /// </summary>
        /// <value>The level.</value>
        public static LogLevel Level
        {
            get
            {
                return logger.Level;
            }
            // Assigning here replaces the Level of the one shared instance, so it applies to every
            // caller in the process and not only to the calling code.
            set
            {
                logger.Level = value;
            }
        }
        /// <summary>
        /// The machine of the app domain.
        /// </summary>
        /// <value>The machine.</value>
        public static string Machine
        {
            // Passed through from the shared logger, like the process, thread and app domain
            // details around it.
            get { return logger.Machine; }
        }
        /// <summary>
        /// The id of the process.
        /// </summary>
        /// <value>The id of the process.</value>
        public static int ProcessID
        {
            get { return logger.ProcessID; }
        }
        /// <summary>
        /// The name of the process.
        /// </summary>
        /// <value>The name of the process.</value>
        public static string ProcessName
        {
            get { return logger.ProcessName; }
        }
        /// <summary>
        /// The ID of the thread.
        /// </summary>
        /// <value>The ID of the thread.</value>
        public static int ThreadID
        {
            get { return logger.ThreadID; }
        }
        /// <summary>
        /// Aborts logging.
        /// </summary>
        public static void AbortLogging()
        {
            // Acts on the one shared instance, so it affects every component in the process that
            // logs through this class.
            logger.AbortLogging();
        }
        /// <summary>
        /// Occurs when the settings of the log has updated.
        /// </summary>
        internal static event EventHandler _Updated
        {
            // The cast to SelralinLogger is needed because _Updated is not part of ILogger; handlers
            // are registered with the shared instance.
            add
            {
                ((SelralinLogger)logger)._Updated += value;
            }
            // Removal goes to the same shared instance that the add went to.
            remove
            {
                ((SelralinLogger)logger)._Updated -= value;
            }
        }
        /// <summary>
        /// Adds the sink.
        /// </summary>
        /// <param name="sink">The sink.</param>
        /// <returns>Whether the add was successful.</returns>
        public static bool AddSink(SinkBase sink)
        {
            // The sink is registered with the logger that every caller uses; the bool is the
            // shared logger's own answer.
            return logger.AddSink(sink);
        }
        /// <summary>
        /// Determines whether the specified level is allows.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <returns><c>true</c> if the specified level is allows; otherwise, <c>false</c>.</returns>
        public static bool Allows(LogLevel level)
        {
            // Callers can check this before building a message; the answer comes from the shared
            // logger at the moment of the call.
            return logger.Allows(level);
        }
        /// <summary>
        /// Determines whether the specified category is allows.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <returns><c>true</c> if the specified category is allows; otherwise, <c>false</c>.</returns>
        public static bool Allows(string category)
        {
            // Same pass-through for a category on its own; this class applies no category rules
            // itself.
            return logger.Allows(category);
        }
        /// <summary>
        /// Determines whether the specified level is allows.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="category">The category.</param>
        /// <returns><c>true</c> if the specified level is allows; otherwise, <c>false</c>.</returns>
        public static bool Allows(LogLevel level, string category)
        {
            // Checks a level and a category together, again decided entirely by the shared logger.
            return logger.Allows(level, category);
        }
        /// <summary>
        /// Encodes the specified exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>A string that represents the encoded exception</returns>
        public static string Encode(Exception exception)
        {
            // Returns the shared logger's string form of the exception; this class does no
            // formatting of its own.
            return logger.Encode(exception);
        }
        /// <summary>
        /// Gets the myCallers.
        /// </summary>
        /// <returns>A List of strings that represents the myCallers.</returns>
        public static string GetCallers()
        {
            // Despite the summary, every GetCallers overload returns one string; the overloads
            // only forward their arguments, and how frames are skipped is left to the shared
            // logger.
            return logger.GetCallers();
        }
        /// <summary>
        /// Gets the myCallers.
        /// </summary>
        /// <param name="skipCallerAssembly">if set to <c>true</c> [skip the caller assembly].</param>
        /// <returns>A List of strings that represents the myCallers.</returns>
        public static string GetCallers(bool skipCallerAssembly)
        {
            // The flag is passed through untouched.
            return logger.GetCallers(skipCallerAssembly);
        }
        /// <summary>
        /// Gets the myCallers.
        /// </summary>
        /// <param name="skipFrames">The skip frames.</param>
        /// <returns>A List of strings that represents the myCallers.</returns>
        public static string GetCallers(int skipFrames)
        {
            // The frame count is passed through untouched; this call adds one more frame between
            // the caller and the shared logger.
            return logger.GetCallers(skipFrames);
        }
        /// <summary>
        /// Gets the myCallers.
        /// </summary>
        /// <param name="skipFrames">The skip frames.</param>
        /// <param name="skipCallerAssembly">The skip caller Assembly.</param>
        /// <returns>A List of strings that represents the myCallers.</returns>
        public static string GetCallers(int skipFrames, bool skipCallerAssembly)
        {
            return logger.GetCallers(skipFrames, skipCallerAssembly);
        }
        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <returns>The settings.</returns>
        public static Dictionary<string, string> GetSettings()
        {
            // Pairs with Set: settings travel as name-to-value strings in both directions.
            return logger.GetSettings();
        }
        /// <summary>
        /// Removes the sink.
        /// </summary>
        /// <param name="sink">The sink.</param>
        /// <returns>Whether sink to remove was successful.</returns>
        public static bool RemoveSink(ILoggerSink sink)
        {
            // Removal by instance here and by name below both act on the same shared logger; the
            // bool is its answer.
            return logger.RemoveSink(sink);
        }
        /// <summary>
        /// Removes the sink.
        /// </summary>
        /// <param name="sinkName">Name of the sink.</param>
        /// <returns>Whether sink to remove was successful.</returns>
        public static bool RemoveSink(string sinkName)
        {
            return logger.RemoveSink(sinkName);
        }
        /// <summary>
        /// Sets the settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public static void Set(Dictionary<string, string> settings)
        {
            // Applies to the one shared instance, so new settings reach every caller at once.
            logger.Set(settings);
        }
        /// <summary>
        /// Writes the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>Whether  write was successful.</returns>
        public static bool Write(string message)
        {
            // Each Write overload forwards its arguments and returns the shared logger's bool
            // unchanged; overloads without a level or category leave that choice to the shared
            // logger.
            return logger.Write(message);
        }
        /// <summary>
        /// Writes the specified category.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="message">The message.</param>
        /// <returns>Whether write was successful.</returns>
        public static bool Write(string category, string message)
        {
            return logger.Write(category, message);
        }
        /// <summary>
        /// Writes the specified level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="message">The message.</param>
        /// <returns>Whether write was successful.</returns>
        public static bool Write(LogLevel level, string message)
        {
            return logger.Write(level, message);
        }
        /// <summary>
        /// Writes the specified level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="category">The category.</param>
        /// <param name="message">The message.</param>
        /// <returns>Whether write was successful.</returns>
        public static bool Write(LogLevel level, string category, string message)
        {
            // The fullest plain-message form except for the one with properties below; none of the
            // Write overloads validate their arguments here.
            return logger.Write(level, category, message);
        }
        /// <summary>
        /// Writes the specified level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="category">The category.</param>
        /// <param name="message">The message.</param>
        /// <param name="properties">The properties.</param>
        /// <returns>Whether write was successful.</returns>
        public static bool Write(LogLevel level, string category, string message, PropertyDictionary properties)
        {
            // The PropertyDictionary is handed over as is.
            return logger.Write(level, category, message, properties);
        }
        /// <summary>
        /// Writes the specified exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>Whether write was successful.</returns>
        public static bool Write(Exception exception)
        {
            // Exceptions are passed whole, without being encoded here first.
            return logger.Write(exception);
        }
        /// <summary>
        /// Writes the specified category.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="exception">The exception.</param>
        /// <returns>Whether write was successful.</returns>
        public static bool Write(string category, Exception exception)
        {
            return logger.Write(category, exception);
        }
        /// <summary>
        /// Writes the text.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>Whether write was successful.</returns>
        public static bool WriteText(string message)
        {
            // Forwards to a separate WriteText member of the shared logger rather than to Write.
            return logger.WriteText(message);
        }
        /// <summary>
        /// Writes the specified entry.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns>Whether write was successful.</returns>
        internal static bool Write(LogEntry entry)
        {
            // Internal path for a prebuilt LogEntry, which ILogger does not accept; the cast holds
            // for the same reason as in _Updated.
            return ((SelralinLogger)logger).Write(entry);
        }
    }
}
