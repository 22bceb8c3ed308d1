/*
 * Base class for installer custom action classes. The constructor wraps the installer session,
 * sets the thread culture to the installer's language and writes environment information.
 * PrepCustomActions copies a fixed set of installer properties, plus the ones a subclass asks for,
 * into PropertyBag, where later deferred steps can read them. OnBegin and OnEnd bracket the
 * installation summary log. A "SummaryLogInitialized" flag, kept in PropertyBag so it persists in
 * the file, makes only the first OnBegin start the log and only one OnEnd close it. OnEnd then
 * purges the bag, so it must come after every step that still reads stored properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.MsiSupport
{
    public abstract class WixCustomActionBase : IDisposable
    {
        /// <summary>
        /// Set once in the constructor and cleared on Dispose, so members that use it must not run
        /// after disposal.
        /// </summary>
        protected MsiWrapper Msi { get; private set; }
        /// <summary>
        /// Always copied into PropertyBag by PrepCustomActions, whatever the subclass requests.
        /// </summary>
        private readonly string[] requiredProps =
            {
                "BUILD_NUMBER", "Installed", "ProductCode", "ProductLanguage",
                "ProductName", "ProductVersion", "REMOVE", "UILevel", "INSTRUMENTDRIVER", "PSEUDO_TRANS"
            };

        /// <summary>
        /// The wrapper is created first because both InitCurrentCulture and WriteEnvironmentInfo go
        /// through Msi. The culture is set before environment information is written.
        /// </summary>
        protected WixCustomActionBase(object session)
        {
            Msi = MsiWrapper.GenerateMsiWrapper(session);

            using (new LogFun(session))
            {
                InitCurrentCulture();

                Msi.WriteEnvironmentInfo();
            }
        }

        [NonStaticCustomAction]
        public virtual void DoPrerequisiteCheck()
        {
            //By default there are no prereqs defined. Override in derived class.
        }

        [NonStaticCustomAction]
        public abstract void OnMoved();

        [NonStaticCustomAction]
        public abstract void OnMovedRollback();

        [NonStaticCustomAction]
        public abstract void OnMoving();

        [NonStaticCustomAction]
        public abstract void PrepCustomActions();

        [NonStaticCustomAction]
        public virtual void OnBegin()
        {
            using (new LogFun())
            {
                bool isUninstall = Msi.IsUninstall();
                string startMessage = (isUninstall) ? "Starting uninstall..." : "Starting install...";


                // There are 2 CAs that call OnBegin (TopBegin and BuildBegin)
                //  but we only want to log 1 (in case features are selected)
                // CA's can run in wrong order when uninstalling, so we use the OnDone CA to kill the summary and keep that in-the-know internal flag 
                //  so subsequent OnBegin CAs don't fire. Problem is that flag is gone when both OnBegin CAs are called (after 1 uninstall)
                //  so we need to write the flag to the PropertyBag (as it survives reboot during install)
                var loggingStarted = PropertyBag.GetProperty("SummaryLogInitialized");
                // The comparison ignores case, so only "True" in any casing counts as already
                // started. An empty string returned for a missing key takes the first branch.
                if (string.IsNullOrEmpty(loggingStarted) ||
                    !loggingStarted.Equals(Boolean.TrueString, StringComparison.InvariantCultureIgnoreCase))
                {
                    string productVersion = GetVersion();
                    InstallationSummaryLog.StartInstallation(
                                                             Msi.ReadPropertyWithFallback("ProductName"),
                                                             productVersion,
                                                             startMessage);

                    // true.ToString() yields Boolean.TrueString, which is the value the checks
                    // here and in OnEnd compare against.
                    PropertyBag.SetProperty("SummaryLogInitialized", true.ToString());
                }

                // Runs on every OnBegin call, even when the summary log was already started.
                Telemetry.ReportEnvironmentVariables();
            }
        }

        /// <summary>
        /// Uses BUILD_NUMBER unless it is empty or the package is an instrument driver, in which
        /// case ProductVersion is used. For example, BUILD_NUMBER empty and ProductVersion "2.1.0"
        /// gives "2.1.0".
        /// </summary>
        private string GetVersion()
        {
            string productVersion = Msi.ReadPropertyWithFallback("BUILD_NUMBER");
            if (string.IsNullOrEmpty(productVersion) || Msi.IsInstrumentDriver())
            {
                productVersion = Msi.ReadPropertyWithFallback("ProductVersion");    //WFSII uses ProductVersion to indicate the version
            }

            return productVersion;
        }

        [NonStaticCustomAction]
        public virtual void OnEndFailure()
        {
            OnEnd(false);
        }

        [NonStaticCustomAction]
        public virtual void OnEndSuccess()
        {
            OnEnd(true);
        }

        /// <summary>
        /// Only the disposing path frees anything, and setting Msi to null makes a second Dispose
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Msi != null)
                {
                    Msi.Dispose();
                    Msi = null;
                }
            }
        }

        // The custom props are added to the PropertyBag together with the required props
        protected void PrepCustomActions(string[] propsRequested)
        {
            // propsRequested must not be null. Required properties are collected first, so a
            // requested name that repeats one of them just stores the same value again.
            using (new LogFun())
            {

                // first grab all the necessary properties from current MSI so the customactions don't need to and transfer them
                var propDictionary = new Dictionary<string, string>();
                foreach (string prop in requiredProps)
                    propDictionary[prop] = GetMsiProperty(prop);

                foreach (string prop in propsRequested)
                    propDictionary[prop] = GetMsiProperty(prop);

                // Merges into the existing bag rather than replacing it, so values stored by
                // earlier steps remain unless the same key is read again here.
                PropertyBag.RecordProperties(propDictionary);


                // Because current WiX CA model does not allow for a "thread context" to be created
                //  and referenced, we are at the mercy of storing the SourceDir in a property so 
                //  all CAs can reference it without running the CAs twice (once deferred)

                string sourceDir = Msi.GetProperty("SUPPORTDIR");

                // GetMethods returns every public method, inherited ones from object included. So
                // for a subclass Foo, properties such as "Foo.OnMoved" and "Foo.ToString" are each
                // set to the SUPPORTDIR value. Overloads map to the same name and just set it
                // again.
                MethodInfo[] classMethods =
                    ((this.GetType().GetMethods()));
                //transfer all the 'library' methods to based on concrete class so they're callable
                foreach (MethodInfo method in classMethods.Where(method => method.IsPublic))
                    Msi.SetProperty(GetType().Name + "." + method.Name, sourceDir);
            }

        }

        /// <summary>
        /// Falls back to the target path when the plain property is empty, so directory names such
        /// as INSTALLDIR resolve to a path. Any exception from that lookup is ignored, and whatever
        /// value results is returned as is.
        /// </summary>
        private string GetMsiProperty(string name)
        {
            string value = Msi.GetProperty(name);

            if (string.IsNullOrEmpty(value))
            {
                try
                {
                    value = Msi.GetTargetPath(name);
                }
                catch (Exception) { }

                if (string.IsNullOrEmpty(value))
                {
                    Logger.Debug("MSI Property not found: '{0}'", name);
                }
                else
                {
                    Logger.Debug("MSI Property {0}={1}", name, value);
                }
            }

            return value;
        }

        /// <summary>
        /// new CultureInfo throws CultureNotFoundException for a name it does not recognise.
        /// Because this runs in the constructor, that exception stops the custom action object from
        /// being built.
        /// </summary>
        private void InitCurrentCulture()
        {
            using(new LogFun())
            {
                string lang = Msi.GetLanguageName();
                CultureInfo culture = new CultureInfo(lang);
                Thread.CurrentThread.CurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = culture;
                Logger.Write(LogLevel.Info, "Culture set to:" + lang);
            }
        }

        private void OnEnd(bool success)
        {
            //Startup puts the 'IsSummaryLogInitialized' value into the PropertyBag
            // that way, if any of the other uninstallation CAs (there were 3 identical)
            //  it fires 3 times.
            //Need to guard against that because it crashes the MSI (WFS).

            var loggingStarted = PropertyBag.GetProperty("SummaryLogInitialized");
            // The flag is cleared by the purge below, so only the first OnEnd after a started log
            // writes the end entry. For example, with three end actions, the second and third
            // return here.
            if (null==loggingStarted || !loggingStarted.Equals(Boolean.TrueString, StringComparison.InvariantCultureIgnoreCase))
                return;

            using (new LogFun())
            {
                bool isUninstall = Msi.IsUninstall();
                string endMessage = (isUninstall) ? "Completed uninstall - " : "Completed install - ";
                if (success)
                    endMessage += "Success";
                else
                    endMessage += "Error";

                bool isInstrumentDriver = Msi.IsInstrumentDriver();

                string productVersion = GetVersion();

                InstallationSummaryLog.EndInstallation(
                                                       Msi.ReadPropertyWithFallback("ProductName"),
                                                       productVersion,
                                                       endMessage);
                // Deletes the bag file and clears the cache, so it also drops the
                // SummaryLogInitialized flag and any values copied by PrepCustomActions.
                PropertyBag.PurgeProperties();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
