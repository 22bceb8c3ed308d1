/*
 * Contract for a logger that takes levelled, categorised messages as well as raw text.
 */
namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// The basic static logging interface for TALRELOR deployment
    /// </summary>
    public interface IDeploymentLogger
    {
        /// <summary>
        /// Level can be read and set; WriteText skips the prefix formatting that messages written
        /// through Log receive.
        /// </summary>
        LogLevel Level { get; set; }

        void Log(LogLevel level, string category, string message);

        /// <summary>
        /// Writes the specified text to the log file without any additional prefix or other formatting.  This can be
        /// used to write multi-line text into the log file without formatting the text as multiple lines.
        /// </summary>
        /// <param name="message"></param>
        void WriteText(string message);
    }
}
