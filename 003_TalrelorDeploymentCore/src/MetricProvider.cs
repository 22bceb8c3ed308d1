/*
 * Stamps each metric with UNIFI as the product name plus the registered version and install type.
 * These values are read on the first Populate and kept in static fields shared by every instance.
 */
using System;
using Talrelor.Lib.Logging;
using Talrelor.Lib.Logging.Metrics;

namespace Talrelor.Deployment.Core
{
    public class MetricProvider : IMetricsProvider
    {
        private static bool _initialized;
        private static string _productInstallType;
        private static string _productName;
        private static string _productVersion;

        /// <summary>
        /// On failure the warning is logged and _initialized stays false, so the next Populate
        /// tries again; until then metrics get whatever the static fields already hold, which
        /// starts as null.
        /// </summary>
        private static void InitializeProvider()
        {
            try
            {
                var installationRegistrar = new InstallationRegistrar();
                _productVersion = installationRegistrar.Version;
                _productName = "UNIFI";
                _productInstallType = DeploymentHelper.GetInstallTypeFromBase(installationRegistrar.BaseType).ToString("G");
                _initialized = true;
            }
            catch (Exception ex)
            {
                Logger.Write(LogLevel.Warn, "Failed to initialize metric provider: " + ex.Message);
            }
        }

        public void Populate(Metric metric)
        {
            if(!_initialized)
                InitializeProvider();

            metric.AutoProperties.ProductName = _productName;
            metric.AutoProperties.ProductVersion = _productVersion;
            metric.AutoProperties.ProductInstallType = _productInstallType;
        }
    }
}
