/*
 * Acts as the base class for InstallShield custom-action classes, whose public methods each take
 * an MSI handle and wrap it in an MsiWrapper for the duration of the call. State that must survive
 * between separate actions is kept in PropertyBag: recorded MSI properties, the
 * "SummaryLogInitialized" flag and the "ResourcesCopied" flag. OnBegin opens the installation
 * summary log once, and SetCurrentCulture copies resource assemblies into a culture folder and
 * switches the thread culture. OnEnd only runs when the summary log was started: it deletes that
 * culture folder, writes the completion line, purges the bag and, on a full uninstall, deletes
 * shared data folders. PrepCustomActions has to run first, because later actions read the language
 * and REMOVE values it records in the bag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using JetBrains.Annotations;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.MsiSupport
{
    public abstract class InstallShieldCustomActionBase
    {
        private enum OnEndStatus
        {
            Success,
            Error
        }

        /// <summary>
        /// Always recorded by PrepCustomActions, in addition to whatever a subclass asks for; OnEnd
        /// and PurgeResources later read REMOVE and ProductLanguage back from the bag.
        /// </summary>
        private readonly string[] requiredProps = new string[]
        {
            "BUILD_NUMBER", "DEBUG_BREAKS", "Installed", "NEWERVERSION_INSTALLED", "OLDERVERSION_BEINGUPGRADED", "ProductCode", "ProductLanguage", "ProductName", "ProductVersion", "REMOVE",
            "SETUPEXEDIR", "SUPPORTDIR", "UILevel", "INSTRUMENTDRIVER", "METRICS_LOGGING_ENABLED"
        };

        public abstract void OnMoved(int msiHandle);
        public abstract void OnMovedRollback(int msiHandle);
        public abstract void OnMoving(int msiHandle);
        public abstract void PrepCustomActions(int msiHandle);

        /// <summary>
        /// Virtual with no work beyond opening and disposing the wrapper and the LogFun scope.
        /// </summary>
        public virtual void DoPrerequisiteCheck(int msiHandle)
        {
            using (MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
            }
        }

        public virtual void OnBegin(int msiHandle)
        {
            using (var msi = MsiWrapper.GenerateMsiWrapper(msiHandle))
            {
                using (new LogFun())
                {
                    var operationName = msi.IsUninstall() ? "Starting uninstall..." : "Starting install...";

                    var initialized = PropertyBag.GetProperty("SummaryLogInitialized");
                    // The bag flag makes the header be written once across repeated OnBegin calls;
                    // the comparison ignores case and treats a missing value as not yet started.
                    if (initialized == null || !initialized.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var productVersion = msi.ReadPropertyWithFallback("BUILD_NUMBER");
                        // For an instrument driver the logged version is ProductVersion rather
                        // than BUILD_NUMBER; OnEnd makes the same choice, so the start and end
                        // entries show the same version.
                        if (msi.IsInstrumentDriver())
                        {
                            productVersion = msi.ReadPropertyWithFallback("ProductVersion");
                        }

                        InstallationSummaryLog.StartInstallation(msi.ReadPropertyWithFallback("ProductName"), productVersion, operationName, null);
                        PropertyBag.SetProperty("SummaryLogInitialized", bool.TrueString);
                    }

                    Telemetry.ReportEnvironmentVariables();
                }
            }
        }

        public virtual void OnEndError(int msiHandle)
        {
            OnEnd(msiHandle, OnEndStatus.Error);
        }

        public virtual void OnEndSuccess(int msiHandle)
        {
            OnEnd(msiHandle, OnEndStatus.Success);
        }

        /// <summary>
        /// Writes an error footer with an invariant-culture timestamp and then purges the bag,
        /// which also clears SummaryLogInitialized, so a later OnBegin starts a new log section.
        /// </summary>
        protected static void StoppedInstalling()
        {
            InstallationSummaryLog.WriteSmallDivider();
            InstallationSummaryLog.WriteLog("Stopped installing - Error - {0}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
            InstallationSummaryLog.WriteLargeDivider();
            PropertyBag.PurgeProperties();
        }

        protected static void StoppedUninstalling()
        {
            InstallationSummaryLog.WriteSmallDivider();
            InstallationSummaryLog.WriteLog("Stopped uninstalling - Error - {0}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
            InstallationSummaryLog.WriteLargeDivider();
            PropertyBag.PurgeProperties();
        }

        protected string GetLanguageName([NotNull] MsiWrapper msi, bool preferPropertyBagValue = false)
        {
            using (new LogFun())
            {
                // The live MSI property wins unless it is empty or the caller asks for the bag
                // value; the bag value is what PrepCustomActions recorded earlier.
                var langId = msi.GetProperty("ProductLanguage");
                if (string.IsNullOrEmpty(langId) || preferPropertyBagValue)
                    langId = PropertyBag.GetProperty("ProductLanguage");

                Logger.Debug("ProductLanguage={0}", langId);
                var languageName = LanguageIdConverter.LanguageIdToCultureName(langId);

                var pseudoEnabled = msi.IsPseudoEnabled();
                // Pseudo mode forces en-US no matter which language id was found.
                if (pseudoEnabled)
                    languageName = @"en-US";

                return languageName;
            }
        }

        protected void PrepCustomActions(string[] propsRequested, MsiWrapper msi)
        {
            using (new LogFun())
            {
                var customActionsProps = new Dictionary<string, string>();
                foreach (var prop in requiredProps)
                    customActionsProps[prop] = GetMsiProperty(msi, prop);

                // Requested names are written after the required ones, so a duplicate name simply
                // overwrites its entry with the same lookup.
                foreach (var prop in propsRequested)
                    customActionsProps[prop] = GetMsiProperty(msi, prop);

                PropertyBag.RecordProperties(customActionsProps);

                var relativePath = msi.GetProperty("SUPPORTDIR");

                //expose all the functions of this class to MSI using MSI properties e.g. InstallShieldCustomActionBase.OnMove
                //NB this should be performed as a deferred custom action, and the caller of the actions needs to ensure
                //it happens before the custom action.
                var methodsInfo = GetType().GetMethods();
                foreach (var methodInfo in methodsInfo)
                {
                    if (!methodInfo.IsPublic)
                        continue;
                    // Every public method, including inherited ones such as ToString, gets an MSI
                    // property named "TypeName.MethodName" whose value is SUPPORTDIR.
                    msi.SetProperty(GetType().Name + "." + methodInfo.Name, relativePath);
                }
            }
        }

        protected void PurgeResources(MsiWrapper msi)
        {
            using (new LogFun())
            {
                // Reads the language from the bag, so it must run before
                // PropertyBag.PurgeProperties; the folder it deletes is the one SetCurrentCulture
                // filled.
                var languageName = GetLanguageName(msi, true);
                var strResDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var resourceDir = Path.Combine(strResDir, languageName);

                Logger.Write(LogLevel.Debug, "ResourceDir: " + resourceDir);
                FileUtils.DeleteFolderNative(resourceDir);
            }
        }

        protected void SetCurrentCulture(MsiWrapper msi)
        {
            using (new LogFun())
            {
                //Start with the "base" lib directory that has the current assembly
                var languageName = GetLanguageName(msi);

                var strBaseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The flag limits the copy to once per run across actions; once the copy pass
                // finishes it is set even if some files failed to copy.
                var resourcesAlreadyCopied = PropertyBag.GetProperty("ResourcesCopied").Equals("true");
                if (!resourcesAlreadyCopied)
                {
                    if (!string.IsNullOrEmpty(strBaseDir))
                    {
                        var resourceDir = Path.Combine(strBaseDir, languageName);
                        if (!Directory.Exists(resourceDir))
                        {
                            Directory.CreateDirectory(resourceDir);
                        }

                        try // HV3694003
                        {
                            // Every "*.Resources.dll" next to this assembly is copied, overwriting
                            // earlier copies, into the culture subfolder. A single file's failure
                            // is only logged, so the loop continues.
                            string[] resFiles = Directory.GetFiles(strBaseDir, "*.Resources.dll");

                            foreach (string resFile in resFiles)
                            {
                                try
                                {
                                    string fileName = Path.GetFileName(resFile);
                                    File.Copy(resFile, Path.Combine(resourceDir, fileName), true);
                                    Logger.Debug("Copied SELRALIN resource: " + fileName);
                                }
                                catch (Exception ex) // HV3694003
                                {
                                    Logger.Debug("WARNING: Failed to copy resource file: {0} - {1} ", resFile, ex.Message);
                                }
                            }
                        }
                        catch (Exception ex) // HV3694003
                        {
                            Logger.ReportException("WARNING: Cannot find resource files", ex);
                        }

                        PropertyBag.SetProperty("ResourcesCopied", @"true");
                    }
                    else
                        Logger.Write(LogLevel.Debug, "WARNING: Failed to copy resource file: SETUPEXEDIR is empty");
                }

                // The CultureInfo constructor throws for a name it does not recognise, so the
                // culture switch fails when the language name is unknown.
                var ci = new CultureInfo(languageName);
                Thread.CurrentThread.CurrentUICulture = ci;
                Thread.CurrentThread.CurrentCulture = ci;

                Logger.Write(LogLevel.Debug, "Culture set to:" + languageName);
            }
        }

        private string GetMsiProperty(MsiWrapper install, string name)
        {
            
	        // Tries the name as a property first and falls back to it as a directory name,
	        // resolving that through GetTargetPath.
	        var value = install.GetProperty(name);

            //check names not properties, see http://msdn.microsoft.com/en-us/library/windows/desktop/aa370899(v=vs.85).aspx
    	    if ( string.IsNullOrEmpty (value))
	        {
		        try
                {
			        // Any GetTargetPath error is ignored, so an unknown name ends up as the empty
			        // or null property value, and only a debug line is logged.
			        value = install.GetTargetPath( name );
                }
                catch (Exception)
                {
                }

		        if ( string.IsNullOrEmpty (value))
                {
                    Logger.Debug("MSI Property not found: '{0}'", name);
                }
		        else
                {
                    Logger.Debug("MSI Directory {0}={1}", name, value);
                }
	        }
            return value;
        }
  
        private void OnEnd(int msiHandle, OnEndStatus status)
        {
            // Returns without doing anything when OnBegin never started the summary log, so an end
            // action never writes an unmatched footer.
            var summaryLogInit = PropertyBag.GetProperty("SummaryLogInitialized");
            if (summaryLogInit == null || !summaryLogInit.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            using (var msi = MsiWrapper.GenerateMsiWrapper(msiHandle))
            using (new LogFun())
            {
                try
                {
                    // A failure to delete resources is logged and does not stop the completion
                    // entry from being written.
                    PurgeResources(msi);
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                }

                var message = msi.IsUninstall() ? "Completed uninstall - " : "Completed install - ";
                switch (status)
                {
                    case OnEndStatus.Success:
                        message += "Success";
                        break;

                    case OnEndStatus.Error:
                        message += "Error";
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("status");
                }

                var removeProperty = PropertyBag.GetProperty("REMOVE");

                var isInstrumentDriver = msi.IsInstrumentDriver();
                var productVersion = isInstrumentDriver
                    ? msi.ReadPropertyWithFallback("ProductVersion")
                    : msi.ReadPropertyWithFallback("BUILD_NUMBER");

                InstallationSummaryLog.EndInstallation(
                    msi.ReadPropertyWithFallback("ProductName"),
                    productVersion,
                    message);

                //remove all recorded properties
                PropertyBag.PurgeProperties();

                // Shared data folders under CommonApplicationData are deleted only on a full
                // uninstall (REMOVE=ALL), and never for an instrument driver.
                if (removeProperty.Equals("ALL") && !isInstrumentDriver)
                {
                    var dirCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    var directories = new List<string>
                    {
                        Path.Combine(dirCommon, "Talrelor\\UNIFI"),
                        Path.Combine(dirCommon, "Talrelor\\UNIFIPrinter"),
                        Path.Combine(dirCommon, "Talrelor\\ApplicationProcessing"),
                        Path.Combine(dirCommon, "Talrelor\\Metrics"),
                        Path.Combine(dirCommon, "Talrelor\\Acquisition"),
                        Path.Combine(dirCommon, "Talrelor\\Capture"),
                        Path.Combine(dirCommon, "Talrelor\\Logs"),
                        Path.Combine(dirCommon, "Talrelor\\Processing")
                    };
                    FileUtils.DeleteFiles(directories);
                }
            }
        }
    }
}
