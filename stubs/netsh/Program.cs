/*
 * Stand-in for Windows' netsh.exe, only its firewall rule commands as FirewallUtil (007) builds them:
 *   netsh advfirewall firewall add rule name=<n> dir=in|out action=allow (program=<path> | protocol=TCP localport|remoteport=<port>) enable=yes
 *   netsh advfirewall firewall delete rule name=<n>|all [program=<path>]
 * Rules are kept in an XML file, one <rule> element a rule with each key=value as an attribute: the file
 * named by the environment variable NETSH_FIREWALL_RULES, else netsh.rules.xml beside this exe.
 * Like netsh it prints "Ok." and exits 0, and for a delete that matches no rule prints
 * "No rules match the specified criteria." and exits 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Netsh
{
    /// <summary>
    /// netsh's "advfirewall firewall add rule" and "delete rule", over the rules file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var command = string.Join(" ", args.Take(4)).ToLowerInvariant();
            if (command != "advfirewall firewall add rule" && command != "advfirewall firewall delete rule")
            {
                Console.WriteLine("The following command was not found: {0}.", string.Join(" ", args));
                return 1;
            }
            // key=value tokens; netsh takes keys in any case.
            var criteria = args.Skip(4).Where(a => a.Contains("=")).Select(a => a.Split(new[] { '=' }, 2))
                .Select(kv => new XAttribute(kv[0].ToLowerInvariant(), kv[1])).ToList();
            var file = Environment.GetEnvironmentVariable("NETSH_FIREWALL_RULES");
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "netsh.rules.xml");
            var rules = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("rules"));

            if (args[2].Equals("add", StringComparison.OrdinalIgnoreCase))
            {
                rules.Root.Add(new XElement("rule", criteria));
            }
            else
            {
                // name=all matches every rule that the other criteria match.
                var matched = rules.Root.Elements("rule").Where(r => criteria.All(c =>
                    (c.Name == "name" && c.Value.Equals("all", StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals((string)r.Attribute(c.Name), c.Value, StringComparison.OrdinalIgnoreCase))).ToList();
                if (matched.Count == 0)
                {
                    Console.WriteLine("No rules match the specified criteria.");
                    return 1;
                }
                matched.ForEach(r => r.Remove());
                Console.WriteLine();
                Console.WriteLine("Deleted {0} rule(s).", matched.Count);
            }
            rules.Save(file);
            Console.WriteLine("Ok.");
            Console.WriteLine();
            return 0;
        }
    }
}
