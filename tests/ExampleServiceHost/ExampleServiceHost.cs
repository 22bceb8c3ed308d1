/*
 * Test data: a service host as installutil and regasm take one: a service (SelralinServiceHost, one of the
 * services AppController starts), a performance counter category and a COM class, with the installer that
 * installutil runs.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ExampleServiceHost
{
    /// <summary>The service.</summary>
    public class HostService : ServiceBase
    {
        public HostService()
        {
            ServiceName = "SelralinServiceHost";
        }

        public static void Main()
        {
            Run(new HostService());
        }
    }

    /// <summary>The installers installutil runs: the service's account and settings, and the counter category.</summary>
    [RunInstaller(true)]
    public class HostInstaller : Installer
    {
        public HostInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = "SelralinServiceHost",
                DisplayName = "Example Service Host",
                Description = "Hosts the example services.",
                StartType = ServiceStartMode.Automatic
            });
            var counters = new PerformanceCounterInstaller { CategoryName = "Example Host Counters", CategoryHelp = "Counters of the example host." };
            counters.Counters.Add(new CounterCreationData("Requests", "Requests handled.", PerformanceCounterType.NumberOfItems32));
            counters.Counters.Add(new CounterCreationData("Requests/sec", "Requests handled a second.", PerformanceCounterType.RateOfCountsPerSecond32));
            Installers.Add(counters);
        }
    }

    /// <summary>The COM class regasm registers.</summary>
    [ComVisible(true)]
    [Guid("5C0F3A52-7D1E-4B8A-9E26-3F4D8B1C2A61")]
    [ProgId("Example.StatusClient")]
    public class StatusClient
    {
        public string Status()
        {
            return "Running";
        }
    }
}
