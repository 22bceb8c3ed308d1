/*
 * Stand-in for the .NET Framework's System.ServiceProcess.ServiceController (the Windows service
 * control manager), built in its place off Windows. It holds only the members the parts call. A
 * service exists when its key exists under HKLM\SYSTEM\CurrentControlSet\Services\<name> in the
 * managed registry, where Windows keeps it; DisplayName, Start (2 automatic, 3 manual, 4
 * disabled), DependOnService and Type are read from that key (services whose Type marks a driver
 * are not listed by GetServices). Mono's emulated registry gives key names back lower-cased, so a
 * service's name is taken from the key's optional string value "StandInName" when it has one. The
 * run state is the DWORD value "StandInState" in the same key (a ServiceControllerStatus number;
 * absent means Stopped), which the WMI stand-in reads too. Start and Stop change that state at
 * once and fail as on Windows: InvalidOperationException for a missing service, a disabled one,
 * one already running or one not started. Start starts the services it depends on first, Stop
 * stops the running services that depend on it first.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace System.ServiceProcess
{
    /// <summary>Run states of a service; the numbers are those of the service control manager.</summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    /// <summary>Start modes of a service, the values of the Start registry value.</summary>
    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    /// <summary>Thrown by WaitForStatus when the wait ends before the service reaches the state.</summary>
    public class TimeoutException : SystemException
    {
        /// <summary>Creates the exception with its message.</summary>
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>A service on the local machine, found by its key under the Services registry key.</summary>
    public class ServiceController : Component
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        internal const string StateValue = "StandInState";
        internal const string NameValue = "StandInName";

        private readonly string name;
        private ServiceControllerStatus? status;

        /// <summary>Names a service by its service name or display name; it is looked up when used.</summary>
        public ServiceController(string name)
        {
            this.name = name;
        }

        /// <summary>The name given, or for a display name the service's: its StandInName value, else its key name.</summary>
        public string ServiceName
        {
            get
            {
                string keyName = FindKeyName();
                if (keyName == null || string.Equals(keyName, name, StringComparison.OrdinalIgnoreCase))
                    return name;
                return (string)ReadValue(NameValue) ?? keyName;
            }
        }

        /// <summary>The DisplayName value of the service's key, or its service name when the value is absent.</summary>
        public string DisplayName
        {
            get { return (string)ReadValue("DisplayName") ?? ServiceName; }
        }

        /// <summary>The Start value of the service's key.</summary>
        public ServiceStartMode StartType
        {
            get { return (ServiceStartMode)Convert.ToInt32(ReadValue("Start") ?? (int)ServiceStartMode.Manual); }
        }

        /// <summary>The state read at the last Refresh (read on first use).</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                    status = (ServiceControllerStatus)Convert.ToInt32(ReadValue(StateValue) ?? (int)ServiceControllerStatus.Stopped);
                return status.Value;
            }
        }

        /// <summary>A handle for native service calls; the stand-in has no native handle, so it is invalid.</summary>
        public SafeHandle ServiceHandle
        {
            get
            {
                OpenKey(false).Dispose();
                return new SafeWaitHandle(IntPtr.Zero, false);
            }
        }

        /// <summary>Lists the services (not the drivers) that have a key under the Services key.</summary>
        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (services == null)
                    return new ServiceController[0];
                var list = new List<ServiceController>();
                foreach (string keyName in services.GetSubKeyNames())
                {
                    using (RegistryKey key = services.OpenSubKey(keyName))
                    {
                        int type = Convert.ToInt32(key?.GetValue("Type") ?? 0x10);
                        if ((type & 0x0B) == 0 || (type & 0x30) != 0)
                            list.Add(new ServiceController(key.GetValue(NameValue) as string ?? keyName));
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>Forgets the state read, so the next Status reads it again.</summary>
        public void Refresh()
        {
            status = null;
        }

        /// <summary>Starts the service, after the services it depends on.</summary>
        public void Start()
        {
            using (RegistryKey key = OpenKey(true))
            {
                Refresh();
                if (StartType == ServiceStartMode.Disabled)
                    throw Failure("Cannot start service {0} on computer '.'.", 1058);
                if (Status != ServiceControllerStatus.Stopped)
                    throw Failure("Cannot start service {0} on computer '.'.", 1056);
                foreach (string dependency in (key.GetValue("DependOnService") as string[]) ?? new string[0])
                {
                    using (var other = new ServiceController(dependency))
                    {
                        if (other.FindKeyName() != null && other.Status == ServiceControllerStatus.Stopped)
                            other.Start();
                    }
                }
                key.SetValue(StateValue, (int)ServiceControllerStatus.Running, RegistryValueKind.DWord);
                Refresh();
            }
        }

        /// <summary>Stops the service, after the running services that depend on it.</summary>
        public void Stop()
        {
            using (RegistryKey key = OpenKey(true))
            {
                Refresh();
                foreach (ServiceController dependent in GetServices())
                {
                    string[] dependsOn = (dependent.ReadValue("DependOnService") as string[]) ?? new string[0];
                    if (dependsOn.Contains(ServiceName, StringComparer.OrdinalIgnoreCase) && dependent.Status != ServiceControllerStatus.Stopped)
                        dependent.Stop();
                }
                if (Status == ServiceControllerStatus.Stopped)
                    throw Failure("Cannot stop {0} service on computer '.'.", 1062);
                key.SetValue(StateValue, (int)ServiceControllerStatus.Stopped, RegistryValueKind.DWord);
                Refresh();
            }
        }

        /// <summary>Reads the state again until it is the one asked for; throws TimeoutException when the time is up.</summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
                Refresh();
            }
        }

        /// <summary>Finds the service's key name: the key of that name, or the key whose DisplayName is the name given.</summary>
        private string FindKeyName()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (services == null)
                    return null;
                string[] keyNames = services.GetSubKeyNames();
                string found = keyNames.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                if (found != null)
                    return found;
                foreach (string keyName in keyNames)
                {
                    using (RegistryKey key = services.OpenSubKey(keyName))
                    {
                        if (string.Equals(key?.GetValue("DisplayName") as string, name, StringComparison.OrdinalIgnoreCase))
                            return keyName;
                    }
                }
                return null;
            }
        }

        private RegistryKey OpenKey(bool writable)
        {
            string keyName = FindKeyName();
            RegistryKey key = keyName == null ? null : Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + keyName, writable);
            if (key == null)
                throw Failure("Cannot open {0} service on computer '.'.", 1060);
            return key;
        }

        private object ReadValue(string valueName)
        {
            using (RegistryKey key = OpenKey(false))
            {
                return key.GetValue(valueName);
            }
        }

        private InvalidOperationException Failure(string format, int win32Error)
        {
            return new InvalidOperationException(string.Format(format, name), new Win32Exception(win32Error));
        }
    }
}
