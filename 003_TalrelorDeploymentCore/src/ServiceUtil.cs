/*
 * Controls Windows services for the installer in three ways: ServiceController for lookup, start
 * and stop; WMI Win32_Service for deletion and start-mode changes; and advapi32 P/Invoke for
 * changing the logon account and reading a service's process ID. Every operation first finds the
 * service by name through GetService, a case-insensitive scan of installed services. A missing
 * service is logged and skipped, except that IsServiceStarted throws and ServiceExists reports it.
 * StopService moves from a normal stop to killing processes when asked, using GetServiceProcessId
 * and the nested SERVICE_STATUS_PROCESS layout. SetSelralinServiceHostCredentials stops the service,
 * changes its account, then starts it again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Talrelor.Deployment.Lib;
using Talrelor.Lib;

namespace Talrelor.Deployment.Core
{
    /// <summary>
    /// All members are static, so the class holds no handles or caches between calls.
    /// </summary>
    public class ServiceUtil
    {
        #region Constants

        /// <summary>
        /// QueryServiceStatusEx fails with this Win32 error when the buffer is too small.
        /// GetServiceProcessId depends on it to learn the needed size from a first, zero-length
        /// call.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// This info level asks QueryServiceStatusEx for a SERVICE_STATUS_PROCESS record, which
        /// GetServiceProcessId then marshals.
        /// </summary>
        internal const int SC_STATUS_PROCESS_INFO = 0;

        /// <summary>
        /// SetServiceCredentials requests full access to the service control manager before it
        /// opens the service.
        /// </summary>
        private const int SC_MANAGER_ALL_ACCESS = 983103;

        private const uint SERVICE_ALL_ACCESS = 983550;

        private const uint SERVICE_CHANGE_CONFIG = 2;

        private const uint SERVICE_ENUMERATE_DEPENDENTS = 8;

        private const uint SERVICE_INTERROGATE = 128;

        /// <summary>
        /// This equals uint.MaxValue (0xFFFFFFFF). Passed to ChangeServiceConfig for type, start
        /// type and error control, it leaves those settings as they are, so only the account and
        /// password change.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 4294967295;

        private const uint SERVICE_PAUSE_CONTINUE = 64;

        private const uint SERVICE_QUERY_CONFIG = 1;

        private const uint SERVICE_QUERY_STATUS = 4;

        private const uint SERVICE_START = 16;

        private const uint SERVICE_STOP = 32;

        private const uint SERVICE_USER_DEFINED_CONTROL = 256;

        private const uint STANDARD_RIGHTS_REQUIRED = 983040;

        #endregion Constants

        #region Methods

        /// <summary>
        /// Strings are marshalled as UTF-16. Null strings and a null dependency array tell the API
        /// to keep the current value, and SetServiceCredentials relies on that for everything
        /// except the account name and password. Returns false on failure; because SetLastError is
        /// true, the error code can be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ChangeServiceConfig(
            IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            IntPtr lpdwTagId,
            [In] char[] lpDependencies,
            string lpServiceStartName,
            string lpPassword,
            string lpDisplayName);

        /// <summary>
        /// Binds directly to the Unicode OpenSCManagerW export. Null machine and database names
        /// select the local machine and its active database. Returns IntPtr.Zero on failure.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        /// <summary>
        /// Takes the ServiceController's SafeHandle, so the handle stays valid for the call. When
        /// the buffer is too small the call fails with ERROR_INSUFFICIENT_BUFFER and writes the
        /// required size to pcbBytesNeeded.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool QueryServiceStatusEx(SafeHandle hService, int infoLevel, IntPtr lpBuffer, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// Deletes a service
        /// </summary>
        /// <param name="svcName"></param>
        public static void DeleteService(string svcName)
        {
            // By default each deletion is logged.
            DeleteService(svcName, true);
        }


        /// <summary>
        /// Deletes a service
        /// </summary>
        /// <param name="svcName"></param>
        public static void DeleteService(string svcName, bool writeInfo2Log)
        {
            try
            {
                // EscapeWql keeps any quote or backslash in the name inside the WQL string
                // literal. The query returns zero or one instance, so an unknown name deletes
                // nothing and logs nothing.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + EscapeWql(svcName) + "'"))
                {
                    ManagementObjectCollection collection = searcher.Get();
                    foreach (ManagementObject service in collection)
                    {
                        service.Delete();
                        if (writeInfo2Log)
                            Logger.Info("Deleted service: " + svcName);
                        service.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, WMI errors included, is logged and swallowed here, so the caller
                // gets no exception.
                Logger.ReportException("Failed to delete service: " + svcName, ex);
            }
        }

        /// <summary>
        /// return true if the service is currently running
        /// Throws ArgumentException if the service does not exist
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsServiceStarted(string name)
        {
            // GetService returns a controller that must be disposed; the using block covers both
            // the null check and the status read.
            using (ServiceController c = GetService(name))
            {
                if (c == null)
                {
                    throw new ArgumentException("Service not found: " + name);
                }
                // StartPending, Paused and every other non-Running state all yield false.
                return c.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        ///   return true if the service is installed
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool ServiceExists(string name)
        {
            // The match is the same case-insensitive one GetService uses, so a name that differs
            // only in case still counts as installed.
            return GetService(name) != null;
        }

        /// <summary>
        /// Set Windows 10 Service Credentials
        /// </summary>
        public static void SetServiceCredentials(string cred1, string cred2Encrypted, string serviceName)
        {
            // LogFun receives the service and account names only; the password is decrypted only
            // after this point.
            using (var l = new LogFun(serviceName, cred1))
            {
                // Only these rights are requested on the service handle, and they are enough for
                // ChangeServiceConfig.
                const uint keyAccessMask = 3; //SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG

                string cred2 = Crypto.Decrypt(cred2Encrypted);

                // If this fails, for example because the process lacks administrator rights, the
                // method throws before the service is touched.
                IntPtr scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (scmHandle == IntPtr.Zero)
                {
                    throw new ExternalException("Open Service Manager Error");
                }

                IntPtr serviceHandle = OpenService(scmHandle, serviceName, keyAccessMask);
                if (serviceHandle == IntPtr.Zero)
                {
                    CloseServiceHandle(scmHandle);
                    throw new ExternalException("Open Service Error");
                }

                // Only lpServiceStartName and lpPassword carry values; SERVICE_NO_CHANGE and the
                // nulls keep every other setting. The new account takes effect the next time the
                // service starts, which is why SetSelralinServiceHostCredentials stops and restarts it.
                bool bResult = ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, cred1, cred2, null);
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scmHandle);

                if (bResult == false)
                {
                    // The error code is read right after the failing call, before any logging can
                    // overwrite the thread's last-error value.
                    int nError = Marshal.GetLastWin32Error();
                    Win32Exception win32Exception = new Win32Exception(nError);

                    InstallationSummaryLog.WriteLog("Change Service Configuration failed for {0}.", serviceName);
                    Logger.AddUIWarning("Change Service Configuration failed for {0}.", serviceName);

                    // The failure goes to both the summary log and the UI before the throw, and
                    // the logon right below is then not granted.
                    throw new ExternalException("Could not change password : " + win32Exception.Message);
                }

                Logger.Info("Granting privilege {0} to username {1}.", "SeServiceLogonRight", cred1);

                // A service account needs the logon-as-a-service right before the service can
                // start under it. The right is granted only after ChangeServiceConfig succeeds, so
                // an account that was rejected does not receive it.
                LsaUtility.AddPrivilege(cred1, "SeServiceLogonRight");

                Logger.Info("Privileges granted.");
            }

        }

        /// <summary>
        /// Update the SelralinServiceHost service to use named user account.
        /// </summary>
        public static void SetSelralinServiceHostCredentials(string cred1, string cred2)
        {
            // Set when either the stop or the restart fails. The user is then told to restart the
            // system, and the installer does not fail.
            bool addUIWarning = false;

            try
            {
                // With throwError, a stop that fails or times out reaches this catch.
                StopService("SelralinServiceHost", TimeSpan.FromSeconds(60), throwError: true);
                Logger.Info("Stopped SelralinServiceHost for setting service credentials.");
            }
            catch (Exception ex)
            {
                addUIWarning = true;
                Logger.Warn("Could not stop service: SelralinServiceHost: " + ex);
            }

            // This call is not wrapped in a try: a failure to change the account reaches the
            // caller and leaves the service stopped.
            SetServiceCredentials(cred1, cred2, "SelralinServiceHost");

            try
            {
                // With throwException, a start that fails or times out reaches this catch.
                StartService("SelralinServiceHost", TimeSpan.FromSeconds(120), throwException: true);
                Logger.Info("Restarted SelralinServiceHost after setting service credentials.");
            }
            catch (Exception ex)
            {
                addUIWarning = true;
                Logger.Warn("Could not start service: SelralinServiceHost: " + ex);
            }

            if (addUIWarning == true)
            {
                InstallationSummaryLog.WriteLog(
                    "In order for UNIFI software to run as a named user, you must restart the UNIFI system.");
                Logger.AddUIWarning(
                    "In order for UNIFI software to run as a named user, you must restart the UNIFI system.");
            }

            // Written whether or not the restart worked, because the account has already been
            // changed by this point.
            InstallationSummaryLog.WriteLog("Talrelor.ServiceHost.exe service user credentials configured.");
        }

        /// <summary>
        /// Sets the service start mode
        /// </summary>
        /// <param name="svcName"></param>
        /// <param name="startMode"></param>
        public static void SetStartMode(string svcName, string startMode)
        {
            // The comparison is case-sensitive, so "automatic" is rejected. These are three of the
            // mode strings Win32_Service.ChangeStartMode accepts.
            if (startMode != "Automatic" && startMode != "Manual" && startMode != "Disabled")
                throw new ArgumentException("The valid values are Automatic, Manual or Disabled", "startupValue");

            var svc = GetService(svcName);
            if (svc == null)
            {
                Logger.Debug("Service not found: " + svcName);
                return;
            }

            // The WMI path uses the controller's own ServiceName, so it carries the installed
            // casing even when svcName differs in case.
            string serviceName = "Win32_Service.Name='" + svc.ServiceName + "'";
            var classInstance = new ManagementPath(serviceName);
            using (var wmiService = new ManagementObject(classInstance))
            {
                // ChangeStartMode takes the mode string as its only input parameter.
                wmiService.InvokeMethod("ChangeStartMode", new object[] { startMode });
            }
        }

        /// <summary>
        /// start service
        /// throws if the service cannot start within timeout
        /// </summary>
        /// <param name="svcName"></param>
        public static bool? StartService(string svcName, TimeSpan timeout)
        {
            // With this overload, failures are logged and returned as false.
            return StartService(svcName, timeout, false);
        }

        /// <summary>
        /// start service
        /// throws if the service cannot start within timeout
        /// </summary>
        /// <param name="svcName"></param>
        public static bool? StartService(string svcName, TimeSpan timeout, bool throwException)
        {
            // There are three outcomes. True means this call started the service. Null means the
            // service is missing or was already running. False means the start failed and
            // throwException is false.
            try
            {
                using (ServiceController sc = GetService(svcName))
                {
                    if (sc == null)
                    {
                        Logger.Debug("Service not found: " + svcName);
                        return null;
                    }
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        // WaitForStatus throws System.ServiceProcess.TimeoutException if the
                        // timeout passes before Running is reached; the catch below then returns
                        // false or rethrows.
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        if (sc.Status != ServiceControllerStatus.Running)
                            throw new System.TimeoutException($"Service did not start within timeout: {timeout.TotalSeconds}s");
                        Logger.Info("Started service: " + svcName);
                        InstallationSummaryLog.WriteLog("Started service: " + svcName);
                        return true;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original exception and stack trace for callers that pass
                // true.
                if (throwException) throw;
                Logger.ReportException("Failed to start service: " + svcName, ex);
                return false;
            }
        }

        /// <summary>
        ///   Stops the service and waits for it to enter stopped state.
        /// If the service is not installed, logs and returns successfully.
        /// If there is an error or the service does not stop within the timeout, the failure is logged.
        /// </summary>
        /// <param name="svcName">The name of the service to be stopped.</param>
        /// <param name="timeout">The maximum amount of time to wait for the service to stop.</param>
        /// <param name="options">Termination options - see TerminationOptions.</param>
        /// <param name="logAnyExceptions">Not used; exceptions are always logged.</param>
        /// <param name="throwError">Rethrows the logged failure to the caller when true.</param>
        /// Passing Normal will terminate the service 'normally'. The service can then run a callback or other code to gracefully close its application processes
        /// WithExtremePrejudice will ensure that the service's process is killed.
        public static void StopService(string svcName, TimeSpan timeout,
            TerminationOptions options = TerminationOptions.Normal, bool logAnyExceptions = true, bool throwError = false)
        {
            using (var _ = new LogFun(svcName, timeout, options, logAnyExceptions))
            {
                try
                {
                    using (ServiceController sc = GetService(svcName))
                    {
                        if (sc == null)
                        {
                            Logger.Debug("Service not found: " + svcName);
                            return; // Service isn't installed, so we're done.
                        }
                        // Any state other than Stopped, StopPending included, goes through Stop.
                        // Stop throws InvalidOperationException when the service cannot accept a
                        // stop, and the outer catch logs that.
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            try
                            {
                                //Attempt to stop the service normally.
                                sc.Stop();
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            }
                            catch (System.ServiceProcess.TimeoutException)
                            {
                                // Only a wait that timed out reaches this point; other errors from
                                // Stop go straight to the outer catch.
                                Logger.Debug("Timeout stopping {0}", svcName);
                                // With Normal, the timeout is rethrown and only logged by the
                                // outer catch, leaving the service running or still stopping.
                                if (options != TerminationOptions.WithExtremePrejudice)
                                {
                                    // Caller doesn't want us to forcibly terminate.
                                    throw;
                                }

                                string serviceName = sc.ServiceName;
                                Logger.Debug("Forcibly terminating {0}", serviceName);
                                // The PID is read through QueryServiceStatusEx. A value of 0 (no
                                // process attached) or -1 (query failed) takes the else branch and
                                // rethrows the timeout.
                                int id = GetServiceProcessId(sc);
                                if (id > 0)
                                {
                                    Process proc = Process.GetProcessById(id);
                                    // Only the service's own process is killed; other processes
                                    // with the same image name are left running.
                                    Process[] procs = { proc };
                                    Logger.Debug("Found {0} processes for service {1}", procs.Length, serviceName);
                                    foreach (var process in procs)
                                    {
                                        //Forcibly terminate the service.
                                        Logger.Debug("Killing service {0} pid {1}", process.ProcessName, process.Id);
                                        process.Kill();
                                        // The process gets the full timeout to exit.
                                        process.WaitForExit((int) timeout.TotalMilliseconds);
                                        if (!process.HasExited)
                                        {
                                            // A process that survives the kill stops here, and
                                            // the outer catch logs the failure.
                                            throw new Exception(string.Format(
                                                "Unable to forcibly terminate service {0}. Process {1}/{2} did not exit in {3} ms",
                                                serviceName, process.ProcessName, process.Id, timeout.TotalMilliseconds));
                                        }
                                    }

                                    // The status is read only for the debug log; nothing checks
                                    // that it reached Stopped.
                                    ServiceControllerStatus status = sc.Status;
                                    Logger.Debug("{0} status is {1}", sc.ServiceName, status);
                                }
                                else
                                {
                                    Logger.Debug("Unable to get PID of service {0}", svcName);
                                    throw;
                                }

                                // Logged only on the forced path; a normal stop that finishes
                                // within the timeout writes no info message.
                                Logger.Info("Stopped service: " + svcName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure ends here and is logged whatever logAnyExceptions holds; it
                    // reaches the caller only with throwError.
                    Logger.ReportException("Failed to stop service: " + svcName, ex);
                    if (throwError) throw;
                }
            }
        }

        /// <summary>
        /// Stop the service with logAnyExceptions set to false.
        /// </summary>
        /// <param name="svcName">The service to stop</param>
        /// <param name="timeout">Timeout for stopping the service</param>
        /// <param name="options">Termination options - see StopService</param>
        public static void StopServiceNoLog(string svcName, TimeSpan timeout, TerminationOptions options = TerminationOptions.Normal)
        {
            StopService(svcName, timeout, options, logAnyExceptions: false);
        }

        /// <summary>
        /// Gets the <see cref="ServiceController"/> for the specified service.
        /// </summary>
        /// <param name="serviceName">A <see cref="String"/> that contains the name of a service.</param>
        /// <returns>A <see cref="ServiceController"/> that located the specified service; or <i>null</i> if no service was
        ///   found</returns>
        private static ServiceController GetService(string serviceName)
        {
            // Enumerates every installed service on each call, so each lookup is a full scan.
            // Device driver services are not returned by GetServices and so are never found.
            var services = ServiceController.GetServices();
            // Matches the short service name, not the display name, ignoring case; the first match
            // wins.
            return services.FirstOrDefault(x => x.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase));
        } 

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled first, so the backslash added before each quote is not
            // doubled again: a'b\c becomes a\'b\\c. Null stays null.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static int GetServiceProcessId(ServiceController sc)
        {
            // Locals
            IntPtr infoBuf = IntPtr.Zero;

            if (sc == null) throw new ArgumentNullException(nameof(sc));

            try
            {
                // Setup locals
                uint bytesNeeded;

                // Get service process information size
                if (!QueryServiceStatusEx(sc.ServiceHandle, SC_STATUS_PROCESS_INFO,
                                         IntPtr.Zero, 0, out bytesNeeded))
                {
                    // The first call passes a zero-length buffer on purpose. It is expected to
                    // fail with ERROR_INSUFFICIENT_BUFFER and to set bytesNeeded to the size of
                    // the record.
                    int err = Marshal.GetLastWin32Error();

                    // We expect buffer insufficient; but that will cause us to get needed info
                    if (err == ERROR_INSUFFICIENT_BUFFER)
                    {
                        // Allocate a buffer to hold the process information
                        infoBuf = Marshal.AllocHGlobal((int)bytesNeeded);

                        // This buffer is the right size (probably)
                        if (!QueryServiceStatusEx(sc.ServiceHandle, SC_STATUS_PROCESS_INFO,
                                                  infoBuf, bytesNeeded, out bytesNeeded))
                        {
                            // Failed to open buffer of right size, error
                            err = Marshal.GetLastWin32Error();
                            Logger.Debug("Unable to QueryServiceStatusEx (2), error: {0}", err);
                            // -1 signals failure; StopService treats any value of 0 or less as
                            // having no usable PID.
                            return -1;
                        }
                    }
                    else
                    {
                        Logger.Debug("Unable to QueryServiceStatusEx, error: {0}", err);
                        // Error case
                        return -1;
                    }
                }
                // Marshal the info into object form
                SERVICE_STATUS_PROCESS info = new SERVICE_STATUS_PROCESS();
                // Copies the unmanaged bytes into the instance field by field in declared order,
                // so the field order of SERVICE_STATUS_PROCESS must match the native record.
                Marshal.PtrToStructure(infoBuf, info);

                // Return the process ID
                return (int)info.dwProcessId;
            }
            finally
            {
                // If buffer valid
                if (infoBuf != IntPtr.Zero)
                {
                    // Free buffer
                    Marshal.FreeHGlobal(infoBuf);
                }
            }
        }

        /// <summary>
        /// CharSet.Auto resolves to the Unicode OpenServiceW export on Windows, matching the handle
        /// from OpenSCManagerW that it is used with.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        #endregion Methods

        #region Nested Types

        /// <summary>
        /// Termination options for the StopService family of method calls.
        /// </summary>
        public enum TerminationOptions
        {
            /// <summary>
            /// <c>Normal</c> terminates the service 'normally'. The service can then run a callback or other code to gracefully close its application processes
            /// </summary>
            Normal = 0,

            /// <summary>
            /// <c>WithExtremePrejudice</c> ensures that the service's process is killed.
            /// </summary>
            WithExtremePrejudice = 1
        }

        /// <summary>
        /// Nine sequential 32-bit fields mirror the native SERVICE_STATUS_PROCESS record, 36 bytes
        /// in all. Because it is a class, PtrToStructure fills the passed instance in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal sealed class SERVICE_STATUS_PROCESS
        {
            #region Fields

            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceType;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwCurrentState;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwControlsAccepted;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwWin32ExitCode;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceSpecificExitCode;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwCheckPoint;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwWaitHint;

            /// <summary>
            /// This is the only field read: the ID of the process hosting the service, or 0 when
            /// none is running.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public uint dwProcessId;

            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceFlags;

            #endregion Fields
        }

        #endregion Nested Types
    }
}
