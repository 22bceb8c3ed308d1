/*
 * Public logger contract. It covers environment details, level and category checks, sink
 * management, buffering, caller tracing and the write overloads. SelralinLogger implements it over the
 * shared Trace.Listeners collection, with sinks told apart by LoggerID.
 */
using System;
using System.Collections.Generic;

namespace Talrelor.Lib.Logging
{
    public interface ILogger : IDisposable
    {
        int AppDomainID { get; }
        string AppDomainName { get; }
        string DefaultPath { get; }
        string Delimeter { get; set; }
        string Filename { get; }
        LogLevel Level { get; set; }

        Guid LoggerID { get; }

        string Machine { get; }
        int ProcessID { get; }
        string ProcessName { get; }
        int ThreadID { get; }

        /// <summary>
        /// In SelralinLogger this removes only the caller's own sinks and listeners that are not sinks.
        /// </summary>
        void AbortLogging();
        bool AddSink(ILoggerSink sink);

        /// <summary>
        /// The level-only form ignores filters; the category forms also consult include and exclude
        /// filters.
        /// </summary>
        bool Allows(LogLevel level);
        bool Allows(string category);
        bool Allows(LogLevel level, string category);

        void EnableBuffering();

        string Encode(Exception exception);

        string GetCallers();
        string GetCallers(bool skipCallerAssembly);
        string GetCallers(int skipFrames);
        string GetCallers(int skipFrames, bool skipCallerAssembly);

        Dictionary<string, string> GetSettings();

        bool RemoveSink(ILoggerSink sink);
        /// <summary>
        /// In SelralinLogger the name is lower-cased and given a "sink" suffix before matching.
        /// </summary>
        bool RemoveSink(string sinkName);

        void Set(Dictionary<string, string> settings);

        bool Write(string message);
        bool Write(string category, string message);
        bool Write(LogLevel level, string message);
        bool Write(LogLevel level, string category, string message);
        bool Write(LogLevel level, string category, string message, PropertyDictionary properties);

        bool Write(Exception exception);
        bool Write(string category, Exception exception);

        /// <summary>
        /// Writes text without level or category filtering.
        /// </summary>
        bool WriteText(string message);
    }
}
