/*
 * Entry point for reporting metrics. Each Report call first checks that at least one listener is
 * configured, then creates a short-lived MetricsLogger, reports the metric through it and disposes
 * it. Because disposal waits for the queue to empty, Report returns only after the metric has left
 * the queue or the two-minute wait has run out.
 */
using System;
using System.Linq;

namespace Talrelor.Lib.Logging.Metrics
{
    /// <summary>
    /// Creates <see cref="IMetricsLogger"/> objects.
    /// </summary>
    public static class MetricsLoggerFactory
    {
        /// <summary>
        /// Reports a metric to the default <see cref="IMetricsListener"/>.
        /// </summary>
        /// <param name="metric">The metric.</param>
        public static void Report(Metric metric)
        {
            if (!MetricsEnabled) return;

            // Disposal at the end of the using block is where the caller waits for background
            // delivery.
            using (IMetricsLogger logger = Create())
            {
                logger.Report(metric);
            }
        }

        /// <summary>
        /// Report a metric created by the generator only if metrics are enabled.
        /// </summary>
        /// <param name="createMetric"></param>
        public static void Report(Func<Metric> createMetric)
        {
            // The delegate runs only when metrics are enabled, so building the metric is skipped
            // otherwise; MetricsEnabled is checked again inside Report(Metric).
            if (MetricsEnabled) Report(createMetric());
        }

        /// <summary>
        /// Reports a metric to the supplied <see cref="IMetricsListener"/>.
        /// </summary>
        /// <param name="metric">The metric.</param>
        /// <param name="provider">The provider.</param>
        public static void Report(Metric metric, IMetricsProvider provider)
        {
            if (!MetricsEnabled) return;

            // The given provider is used instead of the one named in configuration.
            using (IMetricsLogger logger = Create(provider))
            {
                logger.Report(metric);
            }
        }

        /// <summary>
        /// Creates the default <see cref="IMetricsLogger"/> instance.
        /// </summary>
        /// <returns>The logger.</returns>
        public static IMetricsLogger Create()
        {
            return new MetricsLogger();
        }

        /// <summary>
        /// Creates an <see cref="IMetricsLogger"/> instance using the specified <see cref="IMetricsProvider"/>.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <returns>The logger.</returns>
        public static IMetricsLogger Create(IMetricsProvider provider)
        {
            return new MetricsLogger(provider);
        }

        public static bool MetricsEnabled
        {
            get
            {
                // A new Configuration is read on every check; the result is true only when the
                // MetricsListeners list exists and has at least one entry.
                Configuration config = new Configuration();
                if (config.MetricsListeners == null) return false;

                return config.MetricsListeners.Any();
            }
        }
    }
}
