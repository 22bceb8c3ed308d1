/*
 * Disposable reporting contract. Its overloads take an area, sub-area, name, outcome and value,
 * with optional timing, file name, comment and Datum, or a prepared Metric.
 */
using System;

namespace Talrelor.Lib.Logging.Metrics
{
    public interface IMetricsLogger : IDisposable
    {
        void Report(string logArea, string subArea, string name, bool success, string value, string comment);
        /// <summary>
        /// In this overload success defaults to true and comment to null.
        /// </summary>
        void Report(string logArea, string subArea, string name, TimeSpan elapsedTime, string value, bool success = true, string comment = null);
        void Report(string logArea, string subArea, string name, TimeSpan elapsedTime, bool success, string filename, string value, string comment, Datum data);
        void Report(Metric metric);
    }
}
