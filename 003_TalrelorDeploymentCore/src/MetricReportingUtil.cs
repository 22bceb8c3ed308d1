/*
 * Reports metrics either in process or through helper executables stored next to this assembly. In
 * a 64-bit process, ReportMetric hands the metric to MetricsLoggerFactory. From custom actions and
 * 32-bit processes, ReportMetricFromCustomAction runs Talrelor.Deployment.ReportMetric.exe with
 * the metric as command-line switches, gated by the METRICS_LOGGING_ENABLED property. Flushing
 * runs the publisher executable once behind a temporary outbound firewall rule, and
 * InitializeMsiInsulatedActionMetricReporting builds a default provider from MSI properties and
 * subscribes a handler that turns insulated-action exceptions into failure metrics.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.MsiSupport;
using Talrelor.Lib.Logging.Metrics;
using System;

namespace Talrelor.Deployment.Core
{
    public class MetricReportingUtil
    {
        /// <summary>
        /// Set after the first initialization attempt whether or not it succeeded, so setup runs at
        /// most once per process.
        /// </summary>
        static bool _InsulatedCustomActionsInitialized;
        /// <summary>
        /// Null until first read. After that the parsed value is cached, and later property changes
        /// are ignored.
        /// </summary>
        static bool? _metricsEnabled;

        static bool MetricsEnabled
        {
            get
            {
                // _metricsEnabled is initialized from a property CA since metrics logging is used in custom actions for which the MSI property manager is not initialized yet.
                if (!_metricsEnabled.HasValue)
                {
                    string metricsLogEnabledProperty = PropertyBag.GetProperty("METRICS_LOGGING_ENABLED");
                    if (string.IsNullOrEmpty(metricsLogEnabledProperty))
                    {
                        _metricsEnabled = false;
                    }
                    else
                    {
                        bool enabled;
                        
                        // bool.TryParse accepts true or false in any letter case. A value such as
                        // 1 or yes fails to parse and counts as disabled.
                        if(bool.TryParse(metricsLogEnabledProperty, out enabled))
                        {
                            _metricsEnabled = enabled;
                        }
                        else
                        {
                            _metricsEnabled = false;
                        }
                    }
                }

                return _metricsEnabled.Value;
            }
        }

        /// <summary>
        /// Shared by the custom-action path and ReportUnhandledException. It is created only while
        /// still null, so the product data of the first caller to create it wins.
        /// </summary>
        static IMetricsProvider _DefaultProvider { get; set; }

        /// <summary>
        /// Initializes metric reporting to be used with deployment custom actions.  If you are reporting metrics from MSI custom actions, it is recommended to call this method before any reports are written. We have seen issues where metrics updated in process times were incorrectly counted.
        /// </summary>
        public static void InitializeMsiInsulatedActionMetricReporting()
        {
            if (!_InsulatedCustomActionsInitialized)
            {
                try
                {
                    if (_DefaultProvider == null)
                    {
                        string productName = PropertyBag.GetProperty("ProductName");
                        string productVersion = PropertyBag.GetProperty("BUILD_NUMBER");
                        string installType = PropertyBag.GetProperty("INSTALL_TYPE");
                        string productInstallType = string.Empty;
                        if (!string.IsNullOrEmpty(installType))
                            productInstallType = DeploymentHelper.GetInstallTypeFromBase(installType).ToString("G");
                        _DefaultProvider = new GenericMetricProvider(productName, productVersion, productInstallType);
                    }
                    // If anything above throws, this subscription is skipped, and because the flag
                    // below is still set, it is never retried.
                    InsulatedAction.ContinueOnExceptionEvent += MsiInsulatedActionContinueOnExceptionHandler;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to initialize metrics reporting." + ex);
                }
                _InsulatedCustomActionsInitialized = true;
            }
        }

        /// <summary>
        /// Use this method when submitting metrics from MSI Custom Actions.
        /// </summary>
        /// <param name="m"></param>
        /// <param name="version">Should be CA data, </param>
        public static void ReportMetric(Metric m, string version, string productName)
        {
            ReportMetric(m, version, productName, false);
        }

        /// <summary>
        /// Same as ReportMetric, but also runs the publisher after a report that succeeds.
        /// </summary>
        public static void ReportMetricAndFlushCache(Metric m, string version, string productName)
        {
            ReportMetric(m, version, productName, true);
        }

        /// <summary>
        /// This method should be used when reporting metricts from deployment CLR CA or EXE
        /// that doesn't have the resources overhead to implement the UnifiConsole classes
        /// needed to write metrics directly.
        /// </summary>
        /// <param name="m"></param>
        public static void ReportMetricFromCustomAction(Metric m, bool flushCache, string attachment = null, string attachFolder = null)
        {
            // When disabled, the metric is dropped without logging and no process is started.
            if (!MetricsEnabled) return;

            using (new LogFun(m.Name, m.LogArea, m.SubArea, m.Success))
            {
                try
                {
                    // Populate runs before the argument string is built, and that string reads
                    // m.AutoProperties for the version and install type.
                    if (_DefaultProvider != null)
                        _DefaultProvider.Populate(m);

                    string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string metricReportingExe = Path.Combine(exeDir, "Talrelor.Deployment.ReportMetric.exe");

                    // ElapsedTime and Success are written unquoted, and every other value is
                    // quoted after escaping. ProductName is fixed rather than taken from the
                    // metric.
                    string metricArguments =
                        string.Format("/ElapsedTime={0} /LogArea=\"{1}\" /Name=\"{2}\" /ProductName=\"UNIFI\" /ProductVersion=\"{3}\" /ProductInstallType=\"{4}\" /SubArea=\"{5}\" /Success={6} /Value=\"{7}\" /Comment=\"{8}\"",
                        m.ElapsedTime,
                        EscapeArgument(m.LogArea),
                        EscapeArgument(m.Name),
                        EscapeArgument(m.AutoProperties.ProductVersion),
                        EscapeArgument(m.AutoProperties.ProductInstallType),
                        EscapeArgument(m.SubArea),
                        m.Success,
                        EscapeArgument(m.Value),
                        EscapeArgument(m.Comment));

                    // An attachment file takes precedence; the folder switch is added only when no
                    // file is given.
                    if (!string.IsNullOrEmpty(attachment))
                    {
                        metricArguments += " /attachment=\"" + EscapeArgument(attachment) + "\"";
                    }
                    else if (!string.IsNullOrEmpty(attachFolder))
                    {
                        metricArguments += " /AttachmentFolder=\"" + EscapeArgument(attachFolder) + "\"";
                    }

                    int exitCode = ProcessUtils.LaunchAppAndWait(metricReportingExe, metricArguments);

                    // A non-zero exit code becomes an exception that is caught below, so the cache
                    // is not flushed after a failed report.
                    if (exitCode != 0) throw new Exception("LaunchAppAndWait returned: " + exitCode);


                    if (flushCache) FlushMetricCache();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to write Metric: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Currently writing metrics will call MetricsLoggerFactory.Report. And, it is not allowed to call this method from a 32 bit process.
        /// </summary>
        /// <param name="m"></param>
        /// <param name="version"></param>
        /// <param name="productName"></param>
        /// <param name="flushCache"></param>
        private static void ReportMetric(Metric m, string version, string productName, bool flushCache)
        {
            // A 4-byte pointer means a 32-bit process. This throws before the try block, so the
            // caller receives the exception.
            if (IntPtr.Size == 4)
                throw new Exception("Report metric is not permitted from a 32bit process.  Call ReportMetricFromCustomAction().");

            try
            {
                // A provider is built only when both values are set; otherwise the factory's
                // default provider is used.
                if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(productName))
                {
                    GenericMetricProvider provider = new GenericMetricProvider("UNIFI", version, productName);
                    MetricsLoggerFactory.Report(m, provider);
                }
                else
                {
                    // Use default when not set
                    MetricsLoggerFactory.Report(m);
                }

                if (flushCache) FlushMetricCache();
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to write Metric: " + ex.Message);
            }
        }

        /// <summary>
        /// Never throws: any failure while building or sending the metric is swallowed.
        /// </summary>
        public static void ReportUnhandledException(Exception ex, string version = null, string productName = null)
        {
            try
            {
                Metric m = new Metric();
                m.Name = "UnhandledException";
                m.Value = "";
                // ToString includes the message and the stack trace, so the comment can be long.
                m.Comment = ex.ToString();
                m.SubArea = ex.GetType().ToString();
                m.Success = false;
                m.LogArea = Process.GetCurrentProcess().ProcessName;
                
                // Sends 32-bit processes to the helper executable because the in-process path
                // throws there. That route also requires metrics to be enabled.
                if(IntPtr.Size == 4)
                {
                    // Seeds the default provider, with an empty install type, only if no provider
                    // exists yet.
                    if (_DefaultProvider == null && !string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(productName))
                        _DefaultProvider = new GenericMetricProvider(productName, version, string.Empty);
                    
                    ReportMetricFromCustomAction(m, true);
                }
                else
                    ReportMetricAndFlushCache(m, version, productName);
            }
            catch (Exception)
            {
                // Shouldn't need to log here.
            }
        }

        #region Private Helper methods

        /// <summary>
        /// Applies Windows command-line quoting rules to values that are placed inside double
        /// quotes. Backslashes before a quote are doubled and the quote is escaped, so a\"b becomes
        /// a\\\"b. Trailing backslashes are doubled, so C:\logs\ becomes C:\logs\\ and the closing
        /// quote added by the caller still acts as a delimiter. Null and empty values are returned
        /// without escaping.
        /// </summary>
        private static string EscapeArgument(object value)
        {
            string text = Convert.ToString(value);
            if (string.IsNullOrEmpty(text)) return text;
            text = Regex.Replace(text, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(text, @"(\\+)$", "$1$1");
        }

        private static void FlushMetricCache()
        {
            using(new LogFun())
            {
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Without a directory for the assembly there is nothing to launch, so the flush is
                // skipped.
                if (string.IsNullOrEmpty(exeDir)) return;

                string publisherExe = Path.Combine(exeDir, "Talrelor.Metrics.Publisher.Server.exe");

                // The flush is skipped silently when the publisher is not present, and the
                // publisher's exit code is not checked.
                if(File.Exists(publisherExe))
                {
                    // The rule is added only for this run and removed once the publisher exits.
                    FirewallUtil.AddProgramRule("UNIFI Temp Metrics Publisher Rule", publisherExe, FirewallUtil.FwDirection.Out);
                    ProcessUtils.LaunchAppAndWait(publisherExe, "/runonce");
                    FirewallUtil.RemoveRule("UNIFI Temp Metrics Publisher Rule");
                }
            }
        }

        /// <summary>
        /// Uses the helper-executable path without flushing, so these metrics also depend on
        /// METRICS_LOGGING_ENABLED.
        /// </summary>
        private static void MsiInsulatedActionContinueOnExceptionHandler(string message, Exception ex)
        {
            Metric m = new Metric()
            {
                Comment = ex.Message,
                LogArea = "Deployment",
                Name = "InsulatedActionContinueOnException",
                SubArea = ex.GetType().ToString(),
                Value = message,
                Success = false
            };
            ReportMetricFromCustomAction(m, false);
        }
        #endregion
    }
}
