/*
 * Wraps one custom-action session and answers the install questions the actions need.
 * GenerateMsiWrapper picks InstallShieldRuntime for an int handle and WixRuntime for anything
 * else. The constructor then installs an MsiLogger over the new wrapper as the global Logger, so
 * each new wrapper redirects logging and InsulatedAction feedback to itself. Property reads try
 * the session first and fall back to PropertyBag when the session value is empty or the runtime is
 * gone. IsUninstall stores its answer in PropertyBag, so later calls reuse the first result.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.MsiSupport
{
    public class MsiWrapper : IDisposable, IInstallationFeedback
    {
        private ICustomActionRuntime _msiRuntime;

        private MsiWrapper(ICustomActionRuntime msi)
        {
            _msiRuntime = msi;
            Logger.Initialize(new MsiLogger(this));
        }

        public static MsiWrapper GenerateMsiWrapper(object msiHandle)
        {
            ICustomActionRuntime customActionHandle;
            // Any boxed int selects InstallShieldRuntime; every other handle, null included, goes
            // to WixRuntime.
            if (msiHandle is int)
            {
                customActionHandle = new InstallShieldRuntime(msiHandle);
            }
            else
            {
                customActionHandle = new WixRuntime(msiHandle);
            }
            return new MsiWrapper(customActionHandle);
        }

        /// <summary>
        /// Determines what language to use for an install or uninstall operation.
        /// When checking the setup FSM to localize data in the setup UI,
        /// the Property Table in the MSI database or cached in the session (normal install operation)
        /// will not work because the UI is launched before the session has the data.
        /// </summary>
        /// <returns>language ex: 'en', 'zh-Hans'</returns>
        public string GetLanguageName()
        {
            var productLanguageID = ReadPropertyWithFallback("ProductLanguage");

            Logger.Debug("ProductLanguage={0}", productLanguageID);

            //Convert LangId into something reasonable (Chinese Simplified or english)
            //This way all of our custom actions have a consistent value to work with (instead
            //of a language ID)
            var cultureName = LanguageIdConverter.LanguageIdToCultureName(productLanguageID);

            // Check for Pseudo Translation
            var isPseudo = IsPseudoEnabled();
            // Pseudo translation overrides the mapped language. For example, ProductLanguage
            // "2052" with PSEUDO_TRANS "true" returns "en-US", not "zh-Hans".
            if (isPseudo)
                cultureName = "en-US";

            return cultureName;
        }

        public string GetProperty(string propname)
        {
            return _msiRuntime.GetProperty(propname);
        }

        public string GetTargetPath(string name)
        {
            return _msiRuntime.GetTargetPath(name);
        }

        public void InitializeSummaryLog(Func<String> printMachineInfo = null)
        {
            var initialized = PropertyBag.GetProperty("SummaryLogInitialized");
            // The SummaryLogInitialized flag in PropertyBag limits this to one run. Later calls do
            // nothing while the flag reads "True" (ignoring case), whatever printMachineInfo is.
            if (initialized == null || !initialized.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
            {
                var actionText = IsUninstall() ? "Starting uninstall..." : "Starting install...";
                InstallationSummaryLog.StartInstallation(ReadPropertyWithFallback("ProductName"),
                                                            ReadPropertyWithFallback("BUILD_NUMBER"),
                                                            actionText, printMachineInfo);
                PropertyBag.SetProperty("SummaryLogInitialized", bool.TrueString);
            }
        }

        public bool IsFirstInstall()
        {
            var installed = ReadPropertyWithFallback("Installed");
            // A non-empty Installed, OLDERVERSION_BEINGUPGRADED or NEWERVERSION_INSTALLED value
            // each rules out a first install, so only all three empty returns true.
            if (!string.IsNullOrEmpty(installed))
                return false;

            var olderVersionUpgrading = ReadPropertyWithFallback("OLDERVERSION_BEINGUPGRADED");
            if (!string.IsNullOrEmpty(olderVersionUpgrading))
                return false;

            var newerInstalled = ReadPropertyWithFallback("NEWERVERSION_INSTALLED");
            if (!string.IsNullOrEmpty(newerInstalled))
                return false;

            return true;
        }

        public bool IsInstrumentDriver()
        {
            var propValue = ReadPropertyWithFallback("INSTRUMENTDRIVER");
            // Only "True" ignoring case counts; values such as "1" or "yes" return false.
            if (!string.IsNullOrWhiteSpace(propValue) && propValue.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
                return true;

            return false;
        }

        public bool IsPseudoEnabled()
        {
            var pseudoRunning = false;
            var propValue = ReadPropertyWithFallback("PSEUDO_TRANS");
            // TryParse leaves false for null, empty or unparseable values.
            bool.TryParse(propValue, out pseudoRunning);
            return pseudoRunning;
        }

        public bool IsRemoveAll()
        {
            var isRemoveALL = false;
            var removeVal = ReadPropertyWithFallback("REMOVE");
            // string.Compare ranks null below any string, so a missing REMOVE gives false.
            if ((string.Compare(removeVal, "ALL", StringComparison.OrdinalIgnoreCase) == 0)) isRemoveALL = true;
            Logger.Write(LogLevel.Info, "isRemoveALL=" + isRemoveALL);
            return isRemoveALL;
        }

        public bool IsSilent()
        {
            var uiLevel = PropertyBag.GetProperty("UILevel");
            // Reads only PropertyBag, never the session. UILevel "2" is the Windows Installer
            // no-UI level.
            if (uiLevel == "2")
                return true;
            return false;
        }

        public bool IsUninstall()
        {
            var isUninstall = false;

            var isUninstallCached = PropertyBag.GetProperty("Cached_IsUninstall");
            // A "True" or "False" cached by an earlier call wins over the live checks below.
            if (!string.IsNullOrEmpty(isUninstallCached))
            {
                isUninstall = isUninstallCached.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                var removeVal = ReadPropertyWithFallback("REMOVE");
                if ((string.Compare(removeVal, "ALL", StringComparison.OrdinalIgnoreCase) == 0))
                    isUninstall = true;

                bool runViaInstallUtil;
                var runViaInstallUtilPropVal = ReadPropertyWithFallback("RUN_VIA_INSTALLUTIL");
                bool.TryParse(runViaInstallUtilPropVal, out runViaInstallUtil);
                // Unless RUN_VIA_INSTALLUTIL parses as true, a ProductCode that is already
                // installed is also treated as an uninstall. Guid.Parse throws here if ProductCode
                // is missing or malformed.
                if (!runViaInstallUtil && !isUninstall) //No need for this check when doing setup locally
                {
                    var productCode = Guid.Parse(ReadPropertyWithFallback("ProductCode"));
                    if (MsiUtil.IsProductInstalled(productCode))
                        isUninstall = true;
                }

                //Cache so we don't do this again
                PropertyBag.SetProperty("Cached_IsUninstall", isUninstall.ToString());
            }

            Logger.Write(LogLevel.Info, "isUninstall=" + isUninstall);
            return isUninstall;
        }

        public void LogMessage(string message, object[] args)
        {
            // After Dispose this wrapper is still the global Logger's target; its lines are dropped then.
            if (_msiRuntime != null) _msiRuntime.LogMessage(message, args);
        }

        public string ReadPropertyWithFallback(string propName)
        {
            // Starting from string.Empty means a null runtime, as after Dispose, falls straight
            // through to PropertyBag.
            string propVal = string.Empty;
            
            //During UI launch, the _msiRuntime will be NULL
            if(_msiRuntime != null)
                propVal = _msiRuntime.GetProperty(propName);

            // An empty session value is treated like a missing one, and the PropertyBag value is
            // returned as it is.
            if (string.IsNullOrEmpty(propVal))
                propVal = PropertyBag.GetProperty(propName);

            return propVal;
        }

        public void SetProperty(string propname, string supportDir)
        {
            // The supportDir argument is simply the property value, stored unchanged.
            _msiRuntime.SetProperty(propname, supportDir);
        }

        public void SetTargetPath(string directory, string newPath)
        {
            _msiRuntime.SetTargetPath(directory, newPath);
        }

        public void WriteEnvironmentInfo()
        {
            Logger.Write(LogLevel.Info, "InstallActionBase Environment details: ");
            Logger.Write(LogLevel.Info, "  Version         = " + Environment.Version);
            Logger.Write(LogLevel.Info, "  Username        = " + Environment.UserName);
            Logger.Write(LogLevel.Info, "  Is64BitProcess  = " + Environment.Is64BitProcess);
            Logger.Write(LogLevel.Info, "  CurrentDirectory= " + Environment.CurrentDirectory);
            Logger.Write(LogLevel.Info, "  AppDomain       = " + AppDomain.CurrentDomain.FriendlyName);
            // Requires a wrapper that is not yet disposed, since it asks the runtime for the
            // deferred mode.
            Logger.Write(LogLevel.Info, "  Deferred Mode   = " + _msiRuntime.IsSessionDeferred());
        }

        #region IDisposable Members

        public void Dispose()
        {
            // A second call finds the field null and does nothing further.
            if (_msiRuntime != null) _msiRuntime.Dispose();
            _msiRuntime = null;
        }

        #endregion

        #region IInstallationFeedback Members

        public void IncrementProgressBar(int ticks)
        {
            // Progress and status calls pass straight to the runtime; they let the wrapper serve
            // as InsulatedAction's feedback target, which it stays after Dispose: then they are dropped.
            if (_msiRuntime != null) _msiRuntime.IncrementProgressBar(ticks);
        }

        public void ResetProgressBar(int totalTicks, bool fillForward, bool executionPhase)
        {
            if (_msiRuntime != null) _msiRuntime.ResetProgressBar(totalTicks, fillForward, executionPhase);
        }

        public void SetStatusText(string message, params object[] args)
        {
            if (_msiRuntime != null) _msiRuntime.SetStatusText(message, args);
        }

        #endregion
    }
}
