/*
 * Stand-in for Oracle's lsnrctl.exe, only the listener parameters that 004 LsnrctlUtils uses:
 *   lsnrctl show trc_directory | log_directory | log_status
 *   lsnrctl set log_status ON|OFF
 * The home is the folder above this exe's bin folder. The listener keeps its trace log
 * (listener.log) in <home>/diag/tnslsnr/<host>/listener/trace and its alert log (log.xml) in
 * .../listener/alert, as the listener's diagnostic layout does; a show creates the folder it names,
 * as a running listener has. log_status is kept in <home>/network/admin/lsnrctl.status (ON when
 * absent). Like lsnrctl it answers with a banner, a line LISTENER parameter "<name>" set to <value>,
 * and "The command completed successfully" (exit 0); an unknown command or value prints an error
 * and exits 1.
 */
using System;
using System.IO;

namespace Lsnrctl
{
    /// <summary>
    /// lsnrctl's show and set of the listener's log parameters.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Started as <home>\bin\lsnrctl.exe, Mono gives the path with that backslash kept.
            var home = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', Path.DirectorySeparatorChar)));
            var listenerDir = Path.Combine(home, "diag", "tnslsnr", Environment.MachineName.ToLowerInvariant(), "listener");
            var statusFile = Path.Combine(home, "network", "admin", "lsnrctl.status");

            Console.WriteLine();
            Console.WriteLine("LSNRCTL for {0}: stand-in on {1:dd-MMM-yyyy HH:mm:ss}", Environment.OSVersion.Platform, DateTime.Now);
            Console.WriteLine();
            var command = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
            var name = args.Length > 1 ? args[1].ToLowerInvariant() : string.Empty;
            string value;
            if (command == "show" && args.Length == 2 && (name == "trc_directory" || name == "log_directory"))
            {
                value = Path.Combine(listenerDir, name == "trc_directory" ? "trace" : "alert");
                Directory.CreateDirectory(value);
            }
            else if (command == "show" && args.Length == 2 && name == "log_status")
            {
                value = File.Exists(statusFile) ? File.ReadAllText(statusFile).Trim() : "ON";
            }
            else if (command == "set" && args.Length == 3 && name == "log_status" &&
                     (args[2].Equals("ON", StringComparison.OrdinalIgnoreCase) || args[2].Equals("OFF", StringComparison.OrdinalIgnoreCase)))
            {
                value = args[2].ToUpperInvariant();
                Directory.CreateDirectory(Path.GetDirectoryName(statusFile));
                File.WriteAllText(statusFile, value);
            }
            else
            {
                Console.WriteLine("NL-00853: undefined command \"{0}\".  Try \"help\"", string.Join(" ", args));
                return 1;
            }
            Console.WriteLine("Connecting to (ADDRESS=(PROTOCOL=tcp)(HOST={0})(PORT=1521))", Environment.MachineName);
            Console.WriteLine("LISTENER parameter \"{0}\" set to {1}", name, value);
            Console.WriteLine("The command completed successfully");
            return 0;
        }
    }
}
