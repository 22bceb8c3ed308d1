/*
 * Windows Firewall rules through "netsh advfirewall firewall": allow a program or a port, and
 * remove rules by name or by program. Adding a rule that fails throws; removing a rule that is not
 * there is only logged. Without netsh (e.g. under Mono) the calls fail.
 */
using System;
using System.IO;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Adds and removes Windows Firewall rules.
    /// </summary>
    public static class FirewallUtil
    {
        /// <summary>
        /// Traffic direction of a rule.
        /// </summary>
        public enum FwDirection
        {
            In,
            Out
        }

        /// <summary>
        /// Protocol of a port rule.
        /// </summary>
        public enum FwProtocol
        {
            Tcp
        }

        /// <summary>
        /// Allows inbound traffic to the program (the firewall's "authorized application").
        /// </summary>
        public static void AddAuthorizedApplication(string path, string name)
        {
            AddProgramRule(name, path, FwDirection.In);
        }

        /// <summary>
        /// Removes every rule for the program.
        /// </summary>
        public static void RemoveAuthorizedApplication(string path)
        {
            Netsh(string.Format("advfirewall firewall delete rule name=all program=\"{0}\"", path), false);
        }

        /// <summary>
        /// Adds an allow rule for the program in the given direction.
        /// </summary>
        public static void AddProgramRule(string name, string exe, FwDirection direction)
        {
            Netsh(string.Format("advfirewall firewall add rule name=\"{0}\" dir={1} action=allow program=\"{2}\" enable=yes",
                                name, Dir(direction), exe), true);
        }

        /// <summary>
        /// Adds an allow rule for the port: the local port for inbound, the remote port for outbound.
        /// </summary>
        public static void AddPortRule(string name, int port, FwDirection direction, FwProtocol protocol)
        {
            Netsh(string.Format("advfirewall firewall add rule name=\"{0}\" dir={1} action=allow protocol={2} {3}={4} enable=yes",
                                name, Dir(direction), protocol.ToString().ToUpperInvariant(),
                                direction == FwDirection.In ? "localport" : "remoteport", port), true);
        }

        /// <summary>
        /// Removes the rules with the given name.
        /// </summary>
        public static void RemoveRule(string name)
        {
            Netsh(string.Format("advfirewall firewall delete rule name=\"{0}\"", name), false);
        }

        private static string Dir(FwDirection direction)
        {
            return direction == FwDirection.In ? "in" : "out";
        }

        private static void Netsh(string args, bool throwOnError)
        {
            string netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            string output;
            int rc = ProcessUtils.LaunchAppAndWait(netsh, args, out output);
            if (rc == 0)
                return;
            string message = string.Format("netsh {0} failed ({1}): {2}", args, rc, output);
            if (throwOnError)
                throw new Exception(message);
            Logger.Warn("{0}", message);
        }
    }
}
