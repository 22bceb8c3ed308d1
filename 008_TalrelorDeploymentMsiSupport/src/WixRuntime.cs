/*
 * Implements the custom action runtime on top of a Windows Installer DTF Session. Property reads
 * and writes go to the session during immediate execution, and to the file-backed PropertyBag when
 * the action runs deferred, in commit or in rollback, since the session's properties are not
 * available there. Progress and status updates are sent as installer message records through the
 * session.
 */
using System;
using JetBrains.Annotations;
using Microsoft.Deployment.WindowsInstaller;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.MsiSupport
{
    public class WixRuntime : ICustomActionRuntime
    {
        /// <summary>
        /// Static, so the mode is detected once per process and shared by every later instance,
        /// whichever session that instance wraps.
        /// </summary>
        private static bool? _deferred;
        private Session _session;

        public WixRuntime(object msi)
        {
            // The cast throws InvalidCastException if anything other than a DTF Session is passed
            // in.
            _session = (Session)msi;
        }

        #region ICustomActionRuntime Members

        /// <summary>
        /// The instance cannot be used after this call, because every member dereferences _session.
        /// </summary>
        public void Dispose()
        {
            _session.Dispose();
            _session = null;
        }

        public string this[string property]
        {
            get { return GetProperty(property); }
            set { SetProperty(property, value); }
        }

        public string GetProperty(string propname)
        {
            // When IsSessionDeferred = true, the session variables are not available
            // As a workaround, they are stored in the PropertyBag

            var propvalue = IsSessionDeferred()
                            ? PropertyBag.GetProperty(propname) // Deferred 
                            : TryGetSessionProperty(propname); // This is not deferred, has session access

            // The bag already returns an empty string for a missing key, and a failed session read
            // gives null, which is turned into an empty string here.
            return propvalue ?? string.Empty;
        }

        public void SetProperty(string propname, string value)
        {
            // Deferred writes go only to the bag file, where later steps that read the bag see
            // them.
            if (IsSessionDeferred())
                PropertyBag.SetProperty(propname, value);
            else
                _session[propname] = value;
        }

        public string GetTargetPath(string name)
        {
            try
            {
                return _session.GetTargetPath(name);
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into null rather than thrown.
                _session.Log("Session target path({0}) not available: {1}", name, ex.Message);

                return null;
            }
        }

        public void SetTargetPath(string directory, string newPath)
        {
            _session.SetTargetPath(directory, newPath);
        }

        public void ResetProgressBar(int totalTicks, bool fillForward, bool executionPhase)
        {
            using (Record record = new Record(4))
            {
                // Progress record: field 1 = 0 resets the progress bar, field 2 is the new total
                // tick count, field 3 = 0 means forward direction and 1 backward, and field 4 = 0
                // means execution is in progress and 1 means the script is being created.
                record[1] = 0;
                record[2] = totalTicks;
                record[3] = fillForward ? 0 : 1;
                record[4] = executionPhase ? 0 : 1;
                _session.Message(InstallMessage.Progress, record);
            }
        }

        public void IncrementProgressBar(int ticks)
        {
            using (Record record = new Record(3))
            {
                // Field 1 = 2 asks the installer to advance the bar by the number of ticks in
                // field 2.
                record[1] = 2;
                record[2] = ticks;
                record[3] = 0;
                _session.Message(InstallMessage.Progress, record);
            }
        }

        [StringFormatMethod("message")]
        public void SetStatusText(string message, params object[] args)
        {
            using (Record record = new Record(3))
            {
                record.SetString(1, "WATACTION");
                // string.Format applies, so literal braces in message must be doubled, and an
                // index beyond args throws FormatException.
                record.SetString(2, string.Format(message, args));
                record.SetString(3, "[1]");
                _session.Message(InstallMessage.ActionData, record);
            }
        }

        [StringFormatMethod("message")]
        public void LogMessage(string message, params object[] args)
        {
            _session.Log(message, args);
        }

        #endregion

        public bool IsSessionDeferred()
        {
            // http://stackoverflow.com/questions/452429/accessing-msi-properties-given-by-immediate-custom-actions-in-deferred-custom-a
            if (_deferred == null)
                _deferred =  _session.GetMode(InstallRunMode.Scheduled) ||
                       _session.GetMode(InstallRunMode.Commit) ||
                       _session.GetMode(InstallRunMode.Rollback);
            return _deferred.Value;
        }

        /// <summary>
        /// Returns null when the session read throws, after logging the reason through the session
        /// log.
        /// </summary>
        private string TryGetSessionProperty(string propname)
        {
            try
            {
                var retvalue = _session[propname];

                return retvalue;
            }
            catch (Exception ex)
            {
                _session.Log("Session property({0}) not available: {1}", propname, ex.Message);
                return null;
            }
        }
    }
}
