/*
 * Log sink that passes entries, except Debug and Performance ones, through LogCensor.ApplyCensor
 * and appends their message text to the installation summary log.
 */
using Talrelor.Lib.Logging;
using Talrelor.Deployment.Lib;
using LogLevel = Talrelor.Lib.Logging.LogLevel;

namespace Talrelor.Deployment.Core
{
	public class SummarySink : SinkBase
    {
        public SummarySink ()
        {
            Name = "iutlsummarysink";
        }

        protected override void WriteLine(LogEntry entry)
        {
            if ((entry.Level != LogLevel.Debug) && (entry.Level != LogLevel.Performance))
            {
                InstallationSummaryLog.WriteLog(LogCensor.ApplyCensor(entry.Message), false);
            }
        }
    }
}
