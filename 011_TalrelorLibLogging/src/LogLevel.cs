/*
 * Severity levels in ascending order; SelralinLogger compares them by that order, so None ranks
 * highest.
 */
namespace Talrelor.Lib.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        None
    }
}
