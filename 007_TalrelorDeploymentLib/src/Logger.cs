/*
 * The deployment library's static logging facade. Initialize hands every later write to the
 * IDeploymentLogger that the program or the installer wrapper passes in; until then writes go to
 * System.Diagnostics.Trace. Each message passes through LogCensor before it leaves, and writes
 * below Level are dropped here, since some loggers (the installer log) do no filtering of their own.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Static deployment logger; routes levelled, censored messages to the logger given to Initialize.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static IDeploymentLogger _logger;
        private static LogLevel _level = LogLevel.Info;

        /// <summary>
        /// Hands every later write, and the Level, to <paramref name="logger"/>.
        /// </summary>
        public static void Initialize(IDeploymentLogger logger)
        {
            lock (_lock)
            {
                _logger = logger;
            }
        }

        /// <summary>
        /// The lowest level written; read from and set on the initialized logger when there is one.
        /// </summary>
        public static LogLevel Level
        {
            get
            {
                var logger = _logger;
                return logger != null ? logger.Level : _level;
            }
            set
            {
                var logger = _logger;
                if (logger != null)
                    logger.Level = value;
                _level = value;
            }
        }

        /// <summary>
        /// Writes a message at the given level with no category.
        /// </summary>
        public static void Write(LogLevel level, string message)
        {
            Write(level, string.Empty, message);
        }

        /// <summary>
        /// Writes a message at the given level under the given category (log area).
        /// </summary>
        public static void Write(LogLevel level, string category, string message)
        {
            if (level < Level)
                return;

            string text = LogCensor.ApplyCensor(message);
            var logger = _logger;
            if (logger != null)
                logger.Log(level, category, text);
            else
                Trace.WriteLine(string.IsNullOrEmpty(category) ? text : category + ": " + text, level.ToString());
        }

        /// <summary>
        /// Writes text without any prefix or formatting (e.g. multi-line output).
        /// </summary>
        public static void WriteText(string message)
        {
            string text = LogCensor.ApplyCensor(message);
            var logger = _logger;
            if (logger != null)
                logger.WriteText(text);
            else
                Trace.WriteLine(text);
        }

        [StringFormatMethod("format")]
        public static void Debug(string format, params object[] args)
        {
            Write(LogLevel.Debug, Format(format, args));
        }

        [StringFormatMethod("format")]
        public static void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, Format(format, args));
        }

        [StringFormatMethod("format")]
        public static void Warn(string format, params object[] args)
        {
            Write(LogLevel.Warn, Format(format, args));
        }

        [StringFormatMethod("format")]
        public static void Error(string format, params object[] args)
        {
            Write(LogLevel.Error, Format(format, args));
        }

        /// <summary>
        /// Logs a failure at Error level: the message followed by the exception with its stack trace.
        /// </summary>
        public static void ReportException(string message, Exception ex)
        {
            Write(LogLevel.Error, string.Format("{0}: {1}", message, ex));
        }

        /// <summary>
        /// Logs a warning meant for the user and shows it as status text on the installer UI when
        /// InsulatedAction has a feedback target.
        /// </summary>
        [StringFormatMethod("format")]
        public static void AddUIWarning(string format, params object[] args)
        {
            string text = Format(format, args);
            Write(LogLevel.Warn, text);
            var feedback = InsulatedAction.InstallationFeedback;
            if (feedback != null)
                feedback.SetStatusText("{0}", LogCensor.ApplyCensor(text));
        }

        /// <summary>
        /// Messages without arguments are written as given, so text holding braces is safe.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
                return format;
            return string.Format(format, args);
        }
    }
}
