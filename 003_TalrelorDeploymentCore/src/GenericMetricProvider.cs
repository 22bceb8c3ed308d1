/*
 * Stamps each metric with a product name, version and install type given once to the constructor,
 * without any registry or installer lookups.
 */
using Talrelor.Lib.Logging.Metrics;

namespace Talrelor.Deployment.Core
{
    public class GenericMetricProvider : IMetricsProvider
    {
        private readonly string _installType;
        private readonly string _productName;
        private readonly string _productVersion;

        /// <summary>
        /// Arguments come in the order name, version, install type, and Populate copies them
        /// unchanged onto every metric.
        /// </summary>
        public GenericMetricProvider(string name, string version, string installType)
        {
            _productName = name;
            _productVersion = version;
            _installType = installType;
        }

        public void Populate(Metric metric)
        {
            metric.AutoProperties.ProductName = _productName;
            metric.AutoProperties.ProductInstallType = _installType;
            metric.AutoProperties.ProductVersion = _productVersion;
        }
    }
}
