/*
 * Hands out loggers. The parameterless Create builds one SelralinLogger on its first call and returns
 * that same instance ever after. The sink overload builds a fresh, uncached SelralinLogger on every
 * call.
 */
namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// Creates <see cref="ILogger"/> instances.
    /// </summary>
    public static class LoggerFactory
    {
        /// <summary>The default logger.</summary>
        private static ILogger defaultLogger;

        /// <summary>Guards creation of the default logger.</summary>
        private static readonly object defaultLoggerLock = new object();

        /// <summary>
        /// Initializes static members of the <see cref="LoggerFactory"/> class.
        /// </summary>
        static LoggerFactory()
        {
            defaultLogger = null;
        }

        /// <summary>
        /// Creates an <see cref="ILogger"/> logger instance.
        /// </summary>
        /// <returns>An <see cref="ILogger"/> instance.</returns>
        public static ILogger Create()
        {
            // Lazy creation: the first caller, usually Logger's type initializer, fixes the
            // instance that every later parameterless call gets back.
            lock (defaultLoggerLock)
            {
                if (defaultLogger == null)
                {
                    defaultLogger = new SelralinLogger();
                }
                return defaultLogger;
            }
        }

        /// <summary>
        /// Creates an instance of <see cref="ILogger"/> using the specified <see cref="ILoggerSink"/>.
        /// </summary>
        /// <param name="sink">The sink.</param>
        /// <returns>A <see cref="ILogger"/> instance.</returns>
        public static ILogger Create(ILoggerSink sink)
        {
            // Never stored, so the shared instance returned by the other overload is not affected.
            return new SelralinLogger(sink);
        }
    }
}
