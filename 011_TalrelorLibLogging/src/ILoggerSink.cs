/*
 * Contract for a log output: owner ID, delimiter, settings updates, line writes and a callback for
 * removing itself.
 */
using System;
using System.Collections.Generic;

namespace Talrelor.Lib.Logging
{
    public delegate bool UnsubscribeSinkHandler(ILoggerSink sink);

    public interface ILoggerSink
    {
        string Delimeter { set; }
        Guid OwnerID { get; }
        /// <summary>
        /// SelralinLogger sets this to its RemoveSink(ILoggerSink) when it adds the sink.
        /// </summary>
        UnsubscribeSinkHandler UnsubscribeSink { set; }

        bool EqualsConfiguration(ILoggerConfiguration configuration);
        void Set(Dictionary<string, string> settings);
        void WriteLine(object obj);
        void WriteLine(string message);
    }
}
