/*
 * How an insulated step reports itself and its failure: RethrowExceptions rethrows a failure,
 * every other option reports it and continues. None and Undefined show nothing on the installer
 * UI, WithProgress and ShowPercentage set its status text and tick its progress bar, and
 * PrintLogItem writes the step into the installation summary log.
 */
namespace Talrelor.Deployment.Lib
{
    public enum InsulatedWorkReportingOption
    {
        ContinueOnException = 0,
        RethrowExceptions = 1,
        None = 2,
        Undefined = 3,
        WithProgress = 4,
        ShowPercentage = 5,
        PrintLogItem = 6
    }
}
