/*
 * Severity levels in ascending order; SelralinLogger compares them by that order, so None ranks
 * highest. Performance (timing entries) ranks just above Debug.
 */
namespace Talrelor.Lib.Logging
{
    public enum LogLevel
    {
        Debug,
        Performance,
        Info,
        Warn,
        Error,
        Fatal,
        None
    }
}
