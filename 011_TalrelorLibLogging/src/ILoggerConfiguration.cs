/*
 * The logger configuration as sinks see it: ILoggerSink.EqualsConfiguration receives it so that
 * a sink can tell whether it already matches the configuration. The implementation is the
 * internal Configuration class, to which the sinks cast it.
 */
namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// Logging configuration handed to sinks.
    /// </summary>
    public interface ILoggerConfiguration
    {
    }
}
