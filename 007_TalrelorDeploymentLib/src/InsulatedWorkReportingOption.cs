/*
 * Two reporting options: continue after an exception, or rethrow it.
 */
namespace Talrelor.Deployment.Lib
{
    public enum InsulatedWorkReportingOption
    {
        ContinueOnException = 0,
        RethrowExceptions = 1
    }
}
