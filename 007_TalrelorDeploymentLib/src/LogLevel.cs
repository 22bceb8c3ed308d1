/*
 * Log severity levels in ascending order, with None above Fatal.
 */
namespace Talrelor.Deployment.Lib
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3,
        Fatal = 4,
        None = 5
    }
}
