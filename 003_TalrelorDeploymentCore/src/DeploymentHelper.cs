/*
 * Provides static helpers for install and removal steps: finding the shared application-data
 * folder, converting between install-type enum values and short base and display codes, building
 * fixed lists of registry keys and program folders to remove, loading the instrument configuration
 * XML, and starting the client service. CleanupRegistry deletes the keys that GetRegistryEntries
 * lists. GetInstallTypeFromBase asks InstallationRegistrar for the installed base when it is given
 * the upgrade code. GetBaseFromInstallType throws for unsupported values, while the other lookups
 * return a fallback result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core
{
    /// <summary>
    /// Contains helper functions which are used in the Custom Actions. 
    /// </summary>
    public static class DeploymentHelper
    {
        public static string ProgramDataDirUNIFI
        {
            get
            {
                // The path is rebuilt on every read from the machine-wide application data folder,
                // for example C:\ProgramData, plus two fixed subfolders.
                string rootdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor", "UNIFI");
                if (!Directory.Exists(rootdir))
                {
                    // Creation failures are swallowed, so callers can receive a path that still
                    // does not exist.
                    try
                    {
                        Directory.CreateDirectory(rootdir);
                    }
                    catch { }
                }

                return rootdir;
            }
        }

        /// <summary>
        /// Removes the registry.
        /// </summary>
        /// <param name="isAppServer">if set to <c>true</c> [is application server].</param>
        public static void CleanupRegistry(bool isAppServer)
        {
            // The keys are relative to HKEY_LOCAL_MACHINE, and the list comes from
            // GetRegistryEntries, so adding a key there also adds it to this cleanup.
            List<string> lst = GetRegistryEntries(isAppServer);

            foreach (var entry in lst)
                RegistryUtil.DeleteKey(RegistryHive.LocalMachine, entry);

            // The Wow6432Node parent is checked only after the child keys above are deleted,
            // because until then it would still hold those subkeys.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Talrelor");

            if (key != null)
            {
                int count = key.SubKeyCount;
                key.Close();

                // The parent is deleted only when it has no subkeys left, and a missing parent
                // (null) is left alone.
                if (count == 0)
                    RegistryUtil.DeleteKey(RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Talrelor");
            }
        }

        /// <summary>
        /// Gets the base from install type.
        /// </summary>
        /// <param name="installType">Type of the install.</param>
        /// <returns></returns>
        public static string GetBaseFromInstallType(SelralinInstallType installType)
        {
            // Upgrade and CleanOSUpgrade share one code, so the reverse mapping cannot restore
            // them: GetInstallTypeFromBase turns "UPGRADE" into Workgroup or Iss.
            switch (installType)
            {
                case SelralinInstallType.Workstation:
                    return "WRK";

                case SelralinInstallType.Workgroup:
                    return "WKG";

                case SelralinInstallType.Iss:
                    return "ISS";

                case SelralinInstallType.Eclient:
                    return "ECLI";

                case SelralinInstallType.Upgrade:
                case SelralinInstallType.CleanOSUpgrade:
                    return "UPGRADE";

                // Any other value, including Undefined, is logged at debug level and then rejected
                // with an exception.
                default:
                    Logger.Debug("Unsupported value for installType {0}", installType);
                    throw new ArgumentOutOfRangeException("installType");
            }
        }

        /// <summary>
        /// Gets the type of the install from base.
        /// </summary>
        /// <param name="baseType">Type of the base.</param>
        /// <returns></returns>
        public static SelralinInstallType GetInstallTypeFromBase(string baseType)
        {
            // Unlike the forward mapping, unknown codes do not throw. Null or unrecognised strings
            // fall through to Undefined, and matching is case-sensitive, so "wrk" is also
            // Undefined.
            switch (baseType)
            {
                case "WRK":
                    return SelralinInstallType.Workstation;

                case "WKG":
                // "AS" is accepted as a second code for Workgroup, and "LND" below as a second
                // code for Iss. These are the codes GetInstallType_Display produces.
                case "AS":
                    return SelralinInstallType.Workgroup;

                case "ISS":
                case "LND":
                    return SelralinInstallType.Iss;

                case "ECLI":
                    return SelralinInstallType.Eclient;

                case "UPGRADE":
                    // For an upgrade, the base type comes from InstallationRegistrar: "WKG" gives
                    // Workgroup, and any other value, including null, gives Iss.
                    var reg = new InstallationRegistrar();
                    var ret = (reg.BaseType == "WKG") ? SelralinInstallType.Workgroup : SelralinInstallType.Iss;
                    return ret;
            }

            Logger.Debug("Unsupported value for baseType {0}", baseType);
            return SelralinInstallType.Undefined;
        }

        /// <summary>
        /// Gets the type of the installation to display in Add/Remove programs box
        /// </summary>
        /// <param name="installType">Type of the install.</param>
        /// <returns></returns>
        public static string GetInstallType_Display(string installType)
        {
            // Collapses base codes into three display codes: "WKG" or "AS" gives "AS", and "ISS"
            // or "LND" gives "LND". Everything else, including "WRK", "ECLI", "UPGRADE" and null,
            // gives "WORKSTATION".
            switch (installType)
            {
                case "WKG":
                case "AS":
                    return "AS";

                case "ISS":
                case "LND":
                    return "LND";

                default:
                    return "WORKSTATION";
            }
        }

        public static XDocument GetInstrumentBuilder(out string fileName)
        {
            // If the special folder resolves to an empty string, a fixed C:\ProgramData path is
            // used instead.
            string basedir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (String.IsNullOrEmpty(basedir))
                basedir = @"C:\ProgramData";

            // The out parameter is set before the existence check, so callers get the expected
            // path even when the method returns null.
            fileName = Path.Combine(basedir, @"Talrelor\Acquisition\InstrumentBuilder.config");

            if (!File.Exists(fileName))
            {
                Logger.Write(LogLevel.Debug, string.Format("UpdateProxyDescriptors: File not found '{0}'", fileName));
                return null;
            }

            // The whole file is read into memory and parsed. Malformed XML makes XDocument.Parse
            // throw, and that exception reaches the caller.
            string rdr = File.ReadAllText(fileName);
            return XDocument.Parse(rdr);
        }

        /// <summary>
        /// Gets the registry entries.
        /// </summary>
        /// <param name="isAppServer">if set to <c>true</c> [is application server].</param>
        /// <returns></returns>
        public static List<string> GetRegistryEntries(bool isAppServer)
        {
            // Every path is relative to HKEY_LOCAL_MACHINE, and service entries repeat for the
            // current control set and both numbered control sets. The first entry removes a whole
            // 64-bit key, while under Wow6432Node only selected children are listed, so
            // CleanupRegistry can remove their parent once it is empty. A new list is built on
            // each call.
            var lst = new List<string>
                      {
                          @"SOFTWARE\Talrelor",
                          @"SOFTWARE\Wow6432Node\Talrelor\UNIFI",
                          @"SOFTWARE\Wow6432Node\Talrelor\Instruments",
                          @"SYSTEM\CurrentControlSet\services\UNIFIDataTransfer",
                          @"SYSTEM\CurrentControlSet\services\SelralinServiceHost",
                          @"SYSTEM\CurrentControlSet\services\Talrelor.Acquisition.FileService",
                          @"SYSTEM\CurrentControlSet\services\Talrelor DHCP Server",
                          @"SYSTEM\CurrentControlSet\services\Talrelor Unifi AnalyticalFW.Client Cache Monitor",
                          @"SYSTEM\CurrentControlSet\services\Talrelor Unifi ProcessingService Performance Counters",
                          @"SYSTEM\CurrentControlSet\services\Talrelor.AnalyticalFramework",

                          @"SYSTEM\ControlSet002\services\UNIFIDataTransfer",
                          @"SYSTEM\ControlSet002\services\SelralinServiceHost",
                          @"SYSTEM\ControlSet002\services\Talrelor.Acquisition.FileService",
                          @"SYSTEM\ControlSet002\services\Talrelor DHCP Server",
                          @"SYSTEM\ControlSet002\services\Talrelor Unifi AnalyticalFW.Client Cache Monitor",
                          @"SYSTEM\ControlSet002\services\Talrelor Unifi ProcessingService Performance Counters",
                          @"SYSTEM\ControlSet002\services\Talrelor.AnalyticalFramework",
                          @"SYSTEM\ControlSet002\services\Talrelor Unifi AnalyticalFWClient Cache Monitor",
                          @"SYSTEM\ControlSet002\services\UNIFI Instrument",
                          @"SYSTEM\ControlSet002\services\UNIFI Instrument System",

                          @"SYSTEM\ControlSet001\services\UNIFIDataTransfer",
                          @"SYSTEM\ControlSet001\services\SelralinServiceHost",
                          @"SYSTEM\ControlSet001\services\Talrelor.Acquisition.FileService",
                          @"SYSTEM\ControlSet001\services\Talrelor DHCP Server",
                          @"SYSTEM\ControlSet001\services\Talrelor Unifi AnalyticalFW.Client.Cache Monitor",
                          @"SYSTEM\ControlSet001\services\Talrelor Unifi ProcessingService Performance Counters",
                          @"SYSTEM\ControlSet001\services\Talrelor.AnalyticalFramework",
                      };

            if (isAppServer)
            {
                lst.Add(@"SYSTEM\CurrentControlSet\services\Oracle12");
                lst.Add(@"SYSTEM\ControlSet002\services\Oracle12");
                lst.Add(@"SYSTEM\ControlSet002\services\OracleDBConsoleUNIFI");
                lst.Add(@"SYSTEM\ControlSet001\services\Oracle12");
            }

            return lst;
        }

        /// <summary>
        /// Lists the server installed directories.
        /// </summary>
        /// <param name="root">The root directory.</param>
        /// <param name="isAppServer">if set to <c>true</c> [is application server].</param>
        /// <returns></returns>
        public static List<string> GetServerInstalledDirs(string root, bool isAppServer)
        {
            // A null or empty root falls back to the system drive root. For example,
            // C:\Windows\System32 gives C:\, and Path.Combine then yields paths such as C:\Program
            // Files\... for each entry.
            if (String.IsNullOrEmpty(root))
                root = Path.GetPathRoot(Environment.SystemDirectory);

            var lst = new List<string>
                      {
                          // 64-bit
                          Path.Combine(root, @"Program Files\Talrelor"),
                          Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"Program Files\talrelor instruments"),

                          // 32-bit
                          Path.Combine(root, @"Program Files (x86)\Talrelor\UNIFI\Instruments\Bin"),
                          Path.Combine(root, @"Program Files (x86)\Talrelor\UNIFI\Instruments\Firmware"),
                          Path.Combine(root, @"Program Files (x86)\Talrelor\UNIFI\Instruments\HTML"),
                          Path.Combine(root, @"Program Files\Talrelor")
                      };

            if (isAppServer)
            {
                // Talrelor
                lst.Add(Path.Combine(root, "Talrelor"));
            }

            return lst;
        }

        /// <summary>
        /// Tries two routes in turn: first ServiceUtil, then a ServiceController directly if the
        /// first route did not report success. Every exception is swallowed, so the method returns
        /// false instead of throwing.
        /// </summary>
        public static bool StartSelralinClientService()
        {
            bool ret = false;
            try
            {
                if (ServiceUtil.ServiceExists(Constants.ClientServiceName))
                {
                    try
                    {
                        // A service that is already running ends the method with true before any
                        // start is attempted.
                        ret = ServiceUtil.IsServiceStarted(Constants.ClientServiceName);
                        if (ret)
                            return true;

                        // Waits up to three minutes. Only an explicit false counts as failure, so
                        // a null result is treated as started.
                        bool? isStarted = ServiceUtil.StartService(Constants.ClientServiceName, new TimeSpan(0, 3, 0), true);
                        if (isStarted.HasValue && !isStarted.Value)
                            ret = false;
                        else
                            ret = true;
                    }
                    catch { }
                }
                else
                    Logger.Debug("Talrelor Client service not found");


                // This fallback also runs when ServiceUtil reported the service missing or threw.
                // For a service that does not exist, reading Status throws, and the outer catch
                // turns that into false.
                if (!ret)
                {
                    // If the service is not Running within three minutes, WaitForStatus throws a
                    // timeout exception, which also ends as false; the finally block disposes the
                    // controller first.
                    ServiceController ctrl = new ServiceController(Constants.ClientServiceName);
                    try
                    {
                        // Already started
                        if (ctrl.Status == ServiceControllerStatus.Running)
                            return true;

                        // Start the service
                        ctrl.Start();

                        // Wait for the service to start
                        ctrl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 3, 0));

                        // Check for success
                        if (ctrl.Status == ServiceControllerStatus.Running)
                        {
                            ret = true;

                            // Notify anyone monitoring the log
                            Logger.Info("Started service: " + Constants.ClientServiceName);
                            InstallationSummaryLog.WriteLog("Started service: " + Constants.ClientServiceName);
                        }
                    }
                    finally
                    {
                        if (ctrl != null)
                            ctrl.Dispose();
                    }
                }
            }
            catch { }

            return ret;
        }
    }
}
