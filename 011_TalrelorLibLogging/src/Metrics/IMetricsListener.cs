/*
 * Contract for a receiver of Metric values, given one per Receive call.
 */
namespace Talrelor.Lib.Logging.Metrics
{
    public interface IMetricsListener
    {
        void Receive(Metric metric);
    }
}
