/*
 * Internal enumeration of four value kinds: date-time, double, integer and string.
 */
namespace Talrelor.Lib.Logging.Metrics
{
    internal enum MetricDateType
    {
        DateTime,
        Double,
        Int,
        String
    }
}
