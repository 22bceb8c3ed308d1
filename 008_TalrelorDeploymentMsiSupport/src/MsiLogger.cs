/*
 * Sends Logger output into the installer log through an MsiWrapper. Constructing it also makes
 * that wrapper the progress and status target of InsulatedAction. Level and category are ignored:
 * every message is censored and written as is, with no format arguments.
 */
using JetBrains.Annotations;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.MsiSupport
{
    // For a reference: http://msdn.microsoft.com/en-us/library/aa370759(v=VS.85).aspx
    internal class MsiLogger : IDeploymentLogger
    {
        private readonly MsiWrapper _msiInstall;

        public MsiLogger(MsiWrapper msiRuntime)
        {
            _msiInstall = msiRuntime;
            InsulatedAction.InstallationFeedback = _msiInstall;
        }

        [StringFormatMethod("message")]
        private void Write(string message, params object[] args)
        {
            _msiInstall.LogMessage(LogCensor.ApplyCensor(message), args);
        }

        public LogLevel Level  { get; set; }
        
        public void Log(LogLevel level, string category, string message)
        {
            Write(message);
        }

        public void WriteText(string message)
        {
            Write(message);
        }
    }
}
