/*
 * Holds fixed lists of the suite's Windows services and process names, and runs actions over them.
 * The actions start or stop every listed service that exists, kill the listed processes, do a full
 * shutdown that also deletes the application's message queues, or unregister the services. The
 * constructor fills both lists, and every action walks them in insertion order. Failures are
 * caught and logged per item, so one bad service or process never ends the loop early. A static
 * test flag, read only in the constructor, swaps the lists for a minimal set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    public class ApplicationController
    {

        /// <summary>
        /// Static, so it affects every instance; it must be set before construction because only
        /// the constructor reads it.
        /// </summary>
        private static bool isUnitTest = false;

        /// <summary>
        /// Unit test mode flag.
        /// </summary>
        internal static bool Is4UnitTest
        {
            get { return isUnitTest; }
            set { isUnitTest = value; }
        }


        /// <summary>
        /// Startup timeout for services.
        /// </summary>
        private readonly TimeSpan _serviceStartTimeout = TimeSpan.FromSeconds(120.0);

        /// <summary>
        /// Stop timeout for services.
        /// </summary>
        private readonly TimeSpan _serviceStopTimeout = TimeSpan.FromSeconds(60.0);

        // SELRALIN named processes to terminate
        readonly List<string> knownSelralinProcesses = new List<string>();
        internal List<string> KnownSelralinProcesses
        {
            get { return knownSelralinProcesses; }
        }

        // SELRALIN named services  
        readonly List<SelralinService> knownSelralinServices = new List<SelralinService>();
        internal List<SelralinService> KnownSelralinServices
        {
            get { return knownSelralinServices; }
        }

        /// <summary>
        /// Name is the service-control name used to check, start, stop and delete the service.
        /// Assembly is the file name joined to the bin directory when unregistering. Force32 is
        /// passed through to the unregister call.
        /// </summary>
        internal class SelralinService
        {
            public string Assembly {get; set; }
            public bool Force32 { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Services are started, stopped and unregistered in this list order; process names are
        /// handed as given to the terminate call.
        /// </summary>
        public ApplicationController()
        {
            // internal known constructs definitions
                knownSelralinServices.Add(new SelralinService 
                { 
                    Name = "SelralinServiceHost", 
                    Assembly = "Talrelor.ServiceHost.exe", 
                    Force32 = false 
                });
                knownSelralinServices.Add(new SelralinService 
                { 
                    Name = "Talrelor Metrics Publisher", 
                    Assembly = "Talrelor.Metrics.Publisher.Server.exe", 
                    Force32 = false 
                });
            knownSelralinServices.Add(new SelralinService
            {
                Name = "Talrelor DHCP Server",
                Assembly = "WDHCPServerSvc.exe",
                Force32 = false
            });
            knownSelralinServices.Add(new SelralinService
                {
                    Name = "Talrelor.Acquisition.FileService",
                    Assembly = "Talrelor.Acquisition.FileService.exe",
                    Force32 = false
                });
            knownSelralinServices.Add(new SelralinService 
                { 
                    Name = "SelralinClientServiceHost", 
                    Assembly = "Talrelor.Deployment.Client.exe", 
                    Force32 = false 
                });
            knownSelralinServices.Add(new SelralinService
            {
                Name = "Talrelor.DatabaseManager.Listener",
                Assembly = "Talrelor.DatabaseManager.Listener.exe",
                Force32 = false
            });
            knownSelralinProcesses.Add("Talrelor.ServiceHost");
            knownSelralinProcesses.Add("Talrelor.Portal");
            knownSelralinProcesses.Add("Talrelor.Acquisition.FileService");
            knownSelralinProcesses.Add("Talrelor.Acquisition.IDDKConsole");
            knownSelralinProcesses.Add("InstrumentServer");
            knownSelralinProcesses.Add("Talrelor.Scheduler.JobProcess");
            knownSelralinProcesses.Add("Talrelor.PrintCapture.Security");
            knownSelralinProcesses.Add("TalrelorPrintCaptureProxy");
            knownSelralinProcesses.Add("WDHCPServerSvc");
            knownSelralinProcesses.Add("Talrelor.Acquisition.FirmwareLoaderHost.exe");
            knownSelralinProcesses.Add("Talrelor.DatabaseManager.Listener");
            knownSelralinProcesses.Add("AcquitySMServer");
            knownSelralinProcesses.Add("AcquityBSMServer");
            knownSelralinProcesses.Add("AcquityTUVServer");
            knownSelralinProcesses.Add("AcquityPDAServer");
            knownSelralinProcesses.Add("AcquityCMServer");
            knownSelralinProcesses.Add("AcquityFLRServer");


            // With the test flag set, both lists are replaced right after being filled, leaving
            // one client service and process plus the DHCP entry.
            if (Is4UnitTest)
                UnitTest("SelralinClientServiceHost", "Talrelor.Deployment.Client.exe");
        }

        /// <summary>
        /// Tries every listed name in turn; a failure is logged and the loop moves to the next
        /// name, so the terminate call never escapes this method.
        /// </summary>
        public void KillProcesses()
        {
            foreach (string selralinProcess in knownSelralinProcesses)
            {
                try
                {
                    ProcessUtils.TerminateProcess(selralinProcess);
                }
                catch(Exception ex)
                {
                    Logger.ReportException("Failed to terminate process: " + selralinProcess, ex);
                }
            }
        }

        /// <summary>
        /// Runs in a fixed order: services are stopped through the service manager first, leftover
        /// processes are killed next, and the message queues are deleted last. Each step logs its
        /// own errors, so later steps still run.
        /// </summary>
        public void NukeApplication()
        {
            using (LogFun f = new LogFun())
            {
                StopServices();          // firstly stop services
                KillProcesses();         // kill other processes
                try
                {
                    MsmqAdministration msmq = new MsmqAdministration();
                    msmq.DeleteAllAppQueues();
                }
                catch (Exception ex)
                {
                    Logger.ReportException("Failed to delete message queues", ex);
                }
            }
        }


        /// <summary>
        /// This may be called by installers to fully startup the application.
        /// </summary>
        public bool StartServices()
        {
            return StartServices(_serviceStartTimeout);
        }

        /// <summary>
        /// Services that do not exist are skipped and are not errors. A false result or an
        /// exception counts as a failure, but a null result does not, and the loop still tries the
        /// remaining services. Example: if the third of six services throws, the other five are
        /// still started and the method returns false.
        /// </summary>
        public bool StartServices(TimeSpan serviceStartTimeout)
        {
            bool anyErrorsToReport = false;
            bool? success;

            using (new LogFun())
            {
                foreach (SelralinService selralin in knownSelralinServices)
                {
                    if (ServiceUtil.ServiceExists(selralin.Name))
                    {
                        try
                        {
                            success = ServiceUtil.StartService(selralin.Name, serviceStartTimeout);
                            if (success.HasValue && !(bool)success)
                                anyErrorsToReport = true;
                        }
                        catch
                        {
                            anyErrorsToReport = true;
                            Logger.Error("Failed to start service: " + selralin.Name);
                        }
                    }
                }
            }

            return !anyErrorsToReport;
        }


        /// <summary>
        /// Each existing service is stopped with the fixed stop timeout and the Normal option;
        /// ServiceController.Stop stops its dependent services first. Errors are only logged and
        /// nothing is returned, so the shutdown in
        /// NukeApplication always continues.
        /// </summary>
        public void StopServices()
        {
            foreach (SelralinService selralin in knownSelralinServices)
            {
                if (ServiceUtil.ServiceExists(selralin.Name))
                {
                    try
                    {
                        ServiceUtil.StopService(selralin.Name, _serviceStopTimeout, ServiceUtil.TerminationOptions.Normal);
                    }
                    catch (Exception ex)
                    {
                        Logger.ReportException("Failed to stop service: " + selralin.Name, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Each existing service is stopped, unregistered through its executable in the bin
        /// directory, and deleted from the service manager. The DHCP service is the exception and
        /// is only disabled and stopped. An error for one service is logged and the next is tried.
        /// </summary>
        internal void UnRegisterSelralinServices()
        {
            Logger.Info("Executing: UnRegister Talrelor Services");
            InstallationRegistrar ir = new InstallationRegistrar();
            var type = DeploymentHelper.GetInstallTypeFromBase(ir.BaseType);

            // Any install type other than client uses the server bin directory.
            string dir = type == SelralinInstallType.Eclient ? ir.ClientBinDir : ir.ServerBinDir;
            // Saved so the finally block can restore it, because the working directory is
            // process-wide and may be changed below.
            string currDir = Directory.GetCurrentDirectory();
            try
            {
                // Switches only when the directory is set and exists; otherwise the current
                // directory stays as it was.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    Directory.SetCurrentDirectory(dir);
                InstallationRegistrarAdmin irAdmin = new InstallationRegistrarAdmin();

                foreach (var selralin in KnownSelralinServices)
                {

                    try
                    {
                        TimeSpan timeout = TimeSpan.FromSeconds(60);

                        string assembly;
                        if (selralin.Assembly.Equals("WDHCPServerSvc.exe"))
                        {
                            // The DHCP service is only disabled and stopped here, not unregistered.
                            if (ServiceUtil.ServiceExists(selralin.Name))
                            {
                                ServiceUtil.SetStartMode(selralin.Name, "Disabled");
                                ServiceUtil.StopService(selralin.Name, timeout, ServiceUtil.TerminationOptions.Normal);
                            }
                        }
                        else
                        {
                            if (ServiceUtil.ServiceExists(selralin.Name))
                            {
                                ServiceUtil.StopService(selralin.Name, timeout, ServiceUtil.TerminationOptions.Normal);

                                // The path is built from the chosen bin directory, not from the
                                // current directory.
                                assembly = Path.Combine(dir, selralin.Assembly);
                                irAdmin.UnregisterService(assembly, selralin.Force32);
                                ServiceUtil.DeleteService(selralin.Name);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ReportException("Failed to unregister service: " + selralin.Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ReportException("Error while unregistering services.", ex);
            }
            finally
            {
                // Runs even after an error, so the rest of the process resolves relative paths as
                // before.
                Directory.SetCurrentDirectory(currDir);
            }
        }

        /// <summary>
        /// Clears both lists, then adds the given name as both a process and a service, plus the
        /// DHCP service, so both branches in UnRegisterSelralinServices have an entry.
        /// </summary>
        private void UnitTest(String knownName, String assembly)
        {
            knownSelralinProcesses.Clear();
            knownSelralinServices.Clear();
            KnownSelralinProcesses.Add(knownName);
            knownSelralinServices.Add(new SelralinService
            {
                Name = knownName,
                Assembly = assembly, 
                Force32 = false
            });
            knownSelralinServices.Add(new SelralinService
            {
                Name = "Talrelor DHCP Server",
                Assembly = "WDHCPServerSvc.exe",
                Force32 = false
            });
        }
    }
}
