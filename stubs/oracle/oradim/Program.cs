/*
 * Stand-in for Oracle's oradim.exe, only what 004 OracleUtil.DeleteOracleInstance calls:
 *   oradim -delete -sid <SID>
 * It removes the instance's Windows service OracleService<SID>: the service's key under
 * HKLM\SYSTEM\CurrentControlSet\Services, where stubs/System.ServiceProcess reads services. Switches
 * are taken in any case. An instance without a service, or any other command, prints an error and
 * exits 1.
 */
using System;
using Microsoft.Win32;

namespace Oradim
{
    /// <summary>
    /// oradim's instance delete, over the registry's service keys.
    /// </summary>
    public static class Program
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public static int Main(string[] args)
        {
            if (args.Length != 3 || !args[0].Equals("-delete", StringComparison.OrdinalIgnoreCase) ||
                !args[1].Equals("-sid", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Invalid command: oradim {0}", string.Join(" ", args));
                return 1;
            }
            var service = "OracleService" + args[2];
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey, true))
            {
                if (services == null || Array.FindIndex(services.GetSubKeyNames(), n => n.Equals(service, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    Console.WriteLine("Unable to find the service {0} of instance {1}.", service, args[2]);
                    return 1;
                }
                services.DeleteSubKeyTree(service);
            }
            Console.WriteLine("Instance deleted.");
            return 0;
        }
    }
}
