/*
 * Runs one described installation step so that a failure in it does not escape unnoticed: the
 * step is logged, shown on the installer UI as its InsulatedWorkReportingOption asks, and an
 * exception is reported and then either rethrown (RethrowExceptions) or swallowed, raising
 * ContinueOnExceptionEvent so that listeners (metrics) learn that the work went on.
 */
using System;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Runs installation steps insulated from their failures.
    /// </summary>
    public static class InsulatedAction
    {
        /// <summary>
        /// Raised with the step description and the exception when a failed step is continued past.
        /// </summary>
        public static event Action<string, Exception> ContinueOnExceptionEvent;

        /// <summary>
        /// The installer UI that receives status text and progress ticks (set by the MSI logger).
        /// </summary>
        public static IInstallationFeedback InstallationFeedback { internal get; set; }

        /// <summary>
        /// Runs <paramref name="work"/> only when <paramref name="condition"/> is true.
        /// </summary>
        public static void RunIf(bool condition, string description, InsulatedWorkReportingOption option, Action work)
        {
            if (condition)
                Run(description, option, work);
            else
                Logger.Debug("Skipped: {0}", description);
        }

        /// <summary>
        /// Runs <paramref name="work"/> as the step <paramref name="description"/>. A failure is
        /// logged and rethrown for RethrowExceptions; for every other option it raises
        /// ContinueOnExceptionEvent and the run goes on.
        /// </summary>
        public static void Run(string description, InsulatedWorkReportingOption option, Action work)
        {
            var feedback = InstallationFeedback;
            bool showProgress = option == InsulatedWorkReportingOption.WithProgress || option == InsulatedWorkReportingOption.ShowPercentage;

            Logger.Info("{0}", description);
            if (option == InsulatedWorkReportingOption.PrintLogItem)
                InstallationSummaryLog.WriteLog(description, false);
            if (showProgress && feedback != null)
                feedback.SetStatusText("{0}", description);

            try
            {
                work();
            }
            catch (Exception ex)
            {
                Logger.ReportException("Step failed: " + description, ex);
                if (option == InsulatedWorkReportingOption.RethrowExceptions)
                    throw;

                var handler = ContinueOnExceptionEvent;
                if (handler != null)
                    handler(description, ex);
                return;
            }

            if (showProgress && feedback != null)
                feedback.IncrementProgressBar(1);
        }
    }
}
