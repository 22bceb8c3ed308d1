/*
 * Contract for code that is handed a Metric through Populate.
 */
namespace Talrelor.Lib.Logging.Metrics
{
    public interface IMetricsProvider
    {
        void Populate(Metric metric);
    }
}
