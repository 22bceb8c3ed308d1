/*
 * Routes installation log entries to three kinds of sink, all derived from SinkBase. The console
 * sink colours lines by level, the memory sink collects lines until Purge drains them, and the
 * text file sink prefixes each line with time, category and level. InstallLogging attaches the
 * chosen sinks to a TalrelorLibLogger once and sets the level from the verbose flag. The memory
 * and file sinks pass each message through LogCensor.ApplyCensor before storing it, while the
 * console sink writes the message as given.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Talrelor.Deployment.Lib;
using Talrelor.Lib.Logging;
using LogLevel = Talrelor.Lib.Logging.LogLevel;
using Logger = Talrelor.Deployment.Lib.Logger;

namespace Talrelor.Deployment.Core
{
    /// <summary>
    /// Console Sink for Installation Logger
    /// </summary>
    internal sealed class ConsoleSink : SinkBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleSink"/> class.
        /// </summary>
        public ConsoleSink()
        {
            // IncludeHeader defaults to true here, although InstallLogging creates its console
            // sink with it turned off.
            Name = "iutlconsolesink";
            IncludeHeader = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include the message header co
        /// </summary>
        public bool IncludeHeader { get; set; }

        /// <summary>
        /// Writes the line to the console.
        /// </summary>
        /// <param name="entry">The log entry object</param>
        protected override void WriteLine(LogEntry entry)
        {
            // The current colour is captured first so the finally block can restore it even if
            // writing throws.
            var lastConsoleColor = Console.ForegroundColor;

            try
            {
                var consoleColor = Console.ForegroundColor;
                // Levels not listed here keep the existing console colour.
                switch (entry.Level)
                {
                    case LogLevel.Debug:
                        consoleColor = ConsoleColor.DarkGray;
                        break;

                    case LogLevel.Info:
                        consoleColor = ConsoleColor.Gray;
                        break;

                    case LogLevel.Warn:
                        consoleColor = ConsoleColor.Yellow;
                        break;

                    case LogLevel.Error:
                    case LogLevel.Fatal:
                        consoleColor = ConsoleColor.Red;
                        break;
                }
                Console.ForegroundColor = consoleColor;
                Console.WriteLine(entry.Message);
            }
            catch
            {
                //Logging Error
                Console.WriteLine("*** LOGGING ERROR - ConsoleSink failed to write to Logger");
            }
            finally
            {
                Console.ForegroundColor = lastConsoleColor;
            }
        }
    }

    /// <summary>
    /// Public wrapper class to initialize the deployment logger
    /// </summary>
    public static class InstallLogging
    {
        /// <summary>
        /// This flag is set only at the end of a completed setup. Once it is set, later calls
        /// return immediately and ignore their arguments, so sinks are never attached twice.
        /// </summary>
        private static bool _loggingInitialized;

        /// <summary>
        /// Initializes the logging.
        /// </summary>
        /// <param name="instance">The <see cref="TalrelorLibLogger"/> instance.</param>
        /// <param name="verbose">Verbose logging flag</param>
        /// <param name="consoleEnabled">console logging flag</param>
        /// <param name="logFile">Output log file, fully quailified path.</param>
        /// <param name="writeHeader">write header</param>
        public static void InitializeLogging(TalrelorLibLogger instance, bool verbose, bool consoleEnabled, string logFile, bool writeHeader)
        {
            if (_loggingInitialized)
                return;
            Logger.Initialize(instance);

            // The verbose flag selects Debug as the logger level; otherwise the level is Info.
            Logger.Level = verbose ? Talrelor.Deployment.Lib.LogLevel.Debug : Talrelor.Deployment.Lib.LogLevel.Info;

            if (!string.IsNullOrEmpty(logFile))
            {
                var textFileSink = new TextFileSink(logFile);
                instance.AddSink(textFileSink);

                // The separator and command line are logged after the file sink is attached but
                // before any console sink, so they go to the file and not to the console.
                if (writeHeader)
                {
                    Logger.Info("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    Logger.Info(Environment.CommandLine);
                }
            }

            if (consoleEnabled)
            {
                var consoleLogger = new ConsoleSink { IncludeHeader = false };
                instance.AddSink(consoleLogger);
            }

            _loggingInitialized = true;
        }
    }

    /// <summary>
    /// Logger sink that keeps the log items in memory
    /// </summary>
    public class MemorySink : SinkBase
    {
        /// <summary>
        /// Holds censored message text in arrival order until Purge empties it.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _logItems = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MemorySink"/> class.
        /// </summary>
        public MemorySink()
        {
            Name = "iutlmemorysink";
        }

        /// <summary>
        /// Returns the accumulated log items and clears them.
        /// </summary>
        public string Purge()
        {
            // The items are copied before clearing, so the result holds exactly what was collected
            // up to this call. Lines are joined with CRLF and no trailing separator, so ["a", "b"]
            // becomes "a\r\nb", and an empty buffer gives an empty string.
            var items = _logItems.ToArray();
            _logItems.Clear();

            // No items to return
            if (items.Length == 0)
                return string.Empty;

            // Return the accumulated log items
            var ret = items[0];
            for (var idx = 1; idx < items.Length; idx++)
                ret += "\r\n" + items[idx];

            return ret;
        }

        /// <summary>
        /// Write the line.
        /// </summary>
        /// <param name="entry">Log entry.</param>
        protected override void WriteLine(LogEntry entry)
        {
            _logItems.Add(LogCensor.ApplyCensor(entry.Message));
        }
    }

    /// <summary>
    /// Installation Tool, Logger Sink for text files
    /// </summary>
    internal class TextFileSink : SinkBase
    {
        /// <summary>
        /// The open text file handle
        /// </summary>
        private readonly TextWriterTraceListener textfile;
        /// <summary>
        /// This is true when the inherited Delimeter is empty or only whitespace; the header then
        /// pads its columns to fixed widths so they line up.
        /// </summary>
        private readonly bool whitespaceDelimiter;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextFileSink"/> class.
        /// </summary>
        /// <param name="fileName">Name of the log file.</param>
        public TextFileSink(string fileName)
        {
            Name = "iutltextfilesink";
            IncludeHeader = true;
            // If the listener cannot be created, the error is logged and the field stays null.
            // Later writes then fail inside their own try blocks and are reported on the console.
            try
            {
                textfile = new TextWriterTraceListener(fileName);
                whitespaceDelimiter = Delimeter.Trim().Length == 0;
            }
            catch
            {
                Logger.Error("TextFileSink failed to write to [" + fileName + "]");
                Logger.Info("Removed " + Name + " from Logger");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include the message header co
        /// </summary>
        public bool IncludeHeader { get; set; }

        /// <summary>
        /// Writes text to the listeners.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <filterpriority>1</filterpriority>
        public override void WriteLine(string message)
        {
            // Flushes after every line so the file holds each entry as soon as it is written.
            try
            {
                textfile.WriteLine(message);
                textfile.Flush();
            }
            catch (Exception)
            {
                Console.WriteLine("*** LOGGING ERROR - TextFileSink failed to write to Logger");
                Console.WriteLine("*** LOGGING ERROR - Removed " + Name + " from Logger");
            }
        }

        /// <summary>
        /// Writes the line.
        /// </summary>
        /// <param name="entry">Log entry.</param>
        protected override void WriteLine(LogEntry entry)
        {
            try
            {
                var sb = new StringBuilder();
                if (IncludeHeader)
                {
                    // Format to fixed 12 characters category
                    string category, level;
                    // With a whitespace delimiter, the category is padded or cut to exactly 12
                    // characters and the level is padded to 6. For example, "Setup" gains seven
                    // trailing spaces, "InstallationTool" becomes "Installation", and Info becomes
                    // "Info" plus two spaces. Other delimiters leave both values unpadded.
                    if (whitespaceDelimiter)
                    {
                        category = string.Format("{0,-12}", entry.Category).Substring(0, 12);
                        level = string.Format("{0,-6}", entry.Level);
                    }
                    else
                    {
                        category = entry.Category;
                        level = $"{entry.Level}";
                    }

                    sb.Append(((DateTime)entry.EntryDttm).ToString("HH:mm:ss.ff"));
                    sb.Append(Delimeter);
                    sb.Append(category);
                    sb.Append(Delimeter);
                    sb.Append(level);
                    sb.Append(Delimeter);
                }
                // The message is censored before it is appended, and the finished line goes
                // through the public WriteLine overload, which writes and flushes it.
                sb.Append(LogCensor.ApplyCensor(entry.Message));
                WriteLine(sb.ToString());
            }
            catch
            {
                Console.WriteLine("*** LOGGING ERROR - TextFileSink failed to write to Logger");
                Console.WriteLine("*** LOGGING ERROR - Removed " + Name + " from Logger");
            }
        }
    }
}
