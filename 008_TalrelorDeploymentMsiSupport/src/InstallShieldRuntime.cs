/*
 * Adapts an InstallShield interop custom-action handle to ICustomActionRuntime; MsiWrapper uses it
 * when given an int handle. Property, target-path and progress calls pass straight through, while
 * status text and log lines are sent as MSI message records. After Dispose the handle field is
 * null, and SetStatusText and LogMessage then return without doing anything.
 */
using System.Reflection;
using System.Xml.Serialization;
using JetBrains.Annotations;
using Talrelor.Deployment.Lib;
using Msi = InstallShield.Interop.Msi;

namespace Talrelor.Deployment.MsiSupport
{
    public class InstallShieldRuntime : ICustomActionRuntime
    {
        private Msi.Install _msiInstall;
        private bool? _deferred;

        public InstallShieldRuntime(object msi)
        {
            // msi must be a boxed int; the cast throws InvalidCastException otherwise.
            _msiInstall = InstallShield.Interop.Msi.CustomActionHandle((int)msi);
        }

        public void Dispose()
        {
            LogMessage("*************************************** InstallShieldRuntime: Disposing ***************************************");
            _msiInstall.Dispose();
            _msiInstall = null;
        }

        public string this[string property]
        {
            get { return GetProperty(property); }
            set { SetProperty(property, value);}
        }

        public string GetProperty(string propname)
        {
            return _msiInstall.GetProperty(propname);
        }

        public void SetProperty(string propname, string value)
        {
            _msiInstall.SetProperty(propname, value);
        }

        public string GetTargetPath(string name)
        {
            return _msiInstall.GetTargetPath(name);
        }

        public void SetTargetPath(string directory, string newPath)
        {
            _msiInstall.SetTargetPath(directory, newPath);
        }

        public void ResetProgressBar(int totalTicks, bool fillForward, bool executionPhase)
        {
            _msiInstall.ResetProgressBar(totalTicks, fillForward, executionPhase);
        }

        public void IncrementProgressBar(int ticks)
        {
            _msiInstall.IncrementProgressBar(ticks);
        }

        [StringFormatMethod("message")]
        public void SetStatusText(string message, params object[] args)
        {
            if (_msiInstall == null)
                return;

            // ActionStart record layout: field 1 is the action name, field 2 the formatted
            // description shown as status text, and field 3 the template for progress detail.
            using (var record = new Msi.Record(100))
            {
                record.SetString(1, "WATACTION");
                record.SetString(2, string.Format(message, args));
                record.SetString(3, "[1]");
                _msiInstall.ProcessMessage(Msi.InstallMessage.ActionStart, record);
            }
        }

        [StringFormatMethod("message")]
        public void LogMessage(string message, params object[] args)
        {
            if (_msiInstall == null)
                return;

            using (var record = new Msi.Record(100))
            {
                // Field 0 is the format template, so the logged line reads "IUTL: " followed by
                // field 1. The message passes through LogCensor first.
                record.SetString(0, "IUTL: [1]");
                record.SetString(1, LogCensor.ApplyCensor(args != null && args.Length > 0 ? string.Format(message, args) : message));
                _msiInstall.ProcessMessage(Msi.InstallMessage.Info, record);
            }
        }

        public bool IsSessionDeferred()
        {
            // Worked out once and cached. Rollback, commit or scheduled mode each count as
            // deferred.
            if (_deferred == null)
            {
                var useFastExecProps = _msiInstall.GetMode(Msi.RunMode.Rollback) ||
                                       _msiInstall.GetMode(Msi.RunMode.Commit) ||
                                       _msiInstall.GetMode(Msi.RunMode.Scheduled);
                _deferred = useFastExecProps;
            }

            return _deferred.Value;
        }
    }
}
