/*
 * Internal disposable writer contract that takes one LogEntry per WriteLine call.
 */
using System;

namespace Talrelor.Lib.Logging
{
    internal interface ILogSinkWriter : IDisposable
    {
        void WriteLine(LogEntry entry);
    }
}
