/*
 * Stand-in for the WMI providers of the root\cimv2 Win32_* classes the parts query, answered from
 * this machine: Win32_OperatingSystem (/etc/os-release, Environment), Win32_ComputerSystem,
 * Win32_BIOS and Win32_SystemEnclosure (/sys/class/dmi/id), Win32_Processor (/proc/cpuinfo),
 * Win32_PhysicalMemory (/proc/meminfo, as one module), Win32_LogicalDisk (DriveInfo),
 * Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration (NetworkInterface), Win32_Process
 * (/proc/<pid>: comm, cmdline, exe) and Win32_Service (the service stand-in's keys under
 * HKLM\SYSTEM\CurrentControlSet\Services, named by their "StandInName" value when they have one,
 * their state in their "StandInState" value). Any other class has no instances. A query is "SELECT
 * ... FROM Class [WHERE a AND b ...]", each condition being Prop =, <>, !=, <, >, <=, >= or LIKE a
 * quoted string or a number; the selected list is not narrowed. An object path Class.Key='value'
 * is answered as a query on its keys.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    /// <summary>Answers queries and object paths from this machine.</summary>
    internal static class Win32Classes
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        private static readonly Regex SelectPattern = new Regex(
            @"^\s*select\s+.+?\s+from\s+(?<class>\w+)(?:\s+where\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex ConditionPattern = new Regex(
            @"\G\s*(?<prop>\w+)\s*(?<op><>|!=|<=|>=|=|<|>|like\b)\s*(?<val>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|[^\s,'""]+)\s*(?:and\b|,|$)",
            RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>> Classes =
            new Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_OperatingSystem", OperatingSystem },
                { "Win32_ComputerSystem", ComputerSystem },
                { "Win32_BIOS", () => new[] { Props("SerialNumber", Dmi("product_serial")) } },
                { "Win32_SystemEnclosure", () => new[] { Props("SerialNumber", Dmi("chassis_serial")) } },
                { "Win32_Processor", Processors },
                { "Win32_PhysicalMemory", PhysicalMemory },
                { "Win32_LogicalDisk", LogicalDisks },
                { "Win32_NetworkAdapter", () => NetworkAdapters(false) },
                { "Win32_NetworkAdapterConfiguration", () => NetworkAdapters(true) },
                { "Win32_Process", Processes },
                { "Win32_Service", Services }
            };

        /// <summary>Runs a SELECT query; throws ManagementException for a text it cannot read.</summary>
        internal static IEnumerable<ManagementObject> Query(string query)
        {
            Match select = SelectPattern.Match(query ?? "");
            if (!select.Success)
                throw new ManagementException("Invalid query");
            return Select(select.Groups["class"].Value, select.Groups["where"].Success ? select.Groups["where"].Value : null);
        }

        /// <summary>Finds the instance an object path (Class.Key='value',...) names, or null.</summary>
        internal static ManagementObject FindByPath(string path)
        {
            // Only paths of the form Class.keys are accepted, so a singleton path such as
            // Win32_OperatingSystem=@, which WMI resolves, fails here as an invalid object path.
            // The key list is handed to Select as if it were a WHERE text, which works because
            // ConditionPattern also takes commas between conditions.
            Match match = Regex.Match(path, @"^(?:.*:)?(?<class>\w+)\.(?<keys>.+)$");
            if (!match.Success)
                throw new ManagementException("Invalid object path");
            return Select(match.Groups["class"].Value, match.Groups["keys"].Value).FirstOrDefault();
        }

        /// <summary>Deletes an instance: a Win32_Service instance deletes the service's key.</summary>
        internal static void Delete(ManagementObject instance)
        {
            if (!string.Equals(instance.ClassName, "Win32_Service", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Provider is not capable of the attempted operation");
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + "\\" + instance["Name"]);
        }

        /// <summary>Runs Win32_Service.ChangeStartMode: 0 when the mode was set, 21 for an unknown mode.</summary>
        internal static object Invoke(ManagementObject instance, string methodName, object[] args)
        {
            if (!string.Equals(instance.ClassName, "Win32_Service", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(methodName, "ChangeStartMode", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Method not found");
            int start = Array.IndexOf(new[] { "Boot", "System", "Automatic", "Manual", "Disabled" }, args[0] as string);
            if (start < 0)
                return 21u;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + instance["Name"], true))
            {
                if (key == null)
                    throw new ManagementException("Not found");
                key.SetValue("Start", start, RegistryValueKind.DWord);
            }
            return 0u;
        }

        private static IEnumerable<ManagementObject> Select(string className, string where)
        {
            var conditions = new List<Match>();
            for (Match m = where == null ? null : ConditionPattern.Match(where); m != null && m.Success; m = m.NextMatch())
            {
                conditions.Add(m);
                if (m.Index + m.Length == where.Length)
                    break;
            }
            if (where != null && conditions.Sum(m => m.Length) != where.Length)
                throw new ManagementException("Invalid query");

            Func<IEnumerable<Dictionary<string, object>>> provider;
            // A class name that is not in the Classes table gives an empty result here, whereas
            // WMI fails the query with an invalid-class error.
            if (!Classes.TryGetValue(className, out provider))
                return new ManagementObject[0];
            return provider()
                .Where(values => conditions.All(c => Matches(values, c)))
                .Select(values => new ManagementObject { ClassName = className, Values = values })
                .ToList();
        }

        private static bool Matches(Dictionary<string, object> values, Match condition)
        {
            object actual;
            if (!values.TryGetValue(condition.Groups["prop"].Value, out actual))
                throw new ManagementException("Invalid query");
            if (actual == null)
                return false;
            string op = condition.Groups["op"].Value.ToLowerInvariant();
            string literal = condition.Groups["val"].Value;
            if (literal.StartsWith("'") || literal.StartsWith("\""))
                literal = Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
            string text = actual is bool ? actual.ToString() : Convert.ToString(actual, CultureInfo.InvariantCulture);
            if (op == "like")
            {
                // Only % and _ become wildcards, and Regex.Escape makes a bracket literal. WQL
                // LIKE, by contrast, also treats [ ] as a character set, so a pattern such as
                // '[ab]%' matches differently here.
                string pattern = "^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$";
                return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            decimal left, right;
            int order = !(actual is string) && decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out left)
                        && decimal.TryParse(literal, NumberStyles.Any, CultureInfo.InvariantCulture, out right)
                ? left.CompareTo(right)
                : string.Compare(text, literal, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return order == 0;
                case "<>":
                case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                default: return order >= 0;
            }
        }

        private static Dictionary<string, object> Props(params object[] nameValues)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < nameValues.Length; i += 2)
                values[(string)nameValues[i]] = nameValues[i + 1];
            return values;
        }

        private static string ReadText(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Dmi(string name)
        {
            return ReadText("/sys/class/dmi/id/" + name);
        }

        private static IEnumerable<Dictionary<string, object>> OperatingSystem()
        {
            string release = ReadText("/etc/os-release") ?? "";
            Match pretty = Regex.Match(release, "^PRETTY_NAME=\"?(?<name>[^\"\n]*)", RegexOptions.Multiline);
            yield return Props(
                "Caption", pretty.Success ? pretty.Groups["name"].Value : Environment.OSVersion.VersionString,
                "Version", Environment.OSVersion.Version.ToString(),
                "Description", "");
        }

        private static IEnumerable<Dictionary<string, object>> ComputerSystem()
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            yield return Props(
                "Name", Environment.MachineName,
                "Domain", string.IsNullOrEmpty(domain) || domain == "(none)" ? "WORKGROUP" : domain,
                "Manufacturer", Dmi("sys_vendor"),
                "Model", Dmi("product_name"));
        }

        private static IEnumerable<Dictionary<string, object>> Processors()
        {
            // One instance per physical package; a cpuinfo without "physical id" counts as one.
            var blocks = (ReadText("/proc/cpuinfo") ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Split('\n').Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim()))
                .Where(b => b.ContainsKey("processor"))
                .ToList();
            Func<Dictionary<string, string>, string, string> field = (b, k) => b.ContainsKey(k) ? b[k] : null;
            Architecture arch = RuntimeInformation.OSArchitecture;
            ushort architecture = (ushort)(arch == Architecture.X64 ? 9 : arch == Architecture.Arm ? 5 : arch == Architecture.Arm64 ? 12 : 0);
            int index = 0;
            foreach (var package in blocks.GroupBy(b => field(b, "physical id") ?? "0"))
            {
                var first = package.First();
                decimal mhz;
                if (!decimal.TryParse(field(first, "cpu MHz"), NumberStyles.Any, CultureInfo.InvariantCulture, out mhz))
                    mhz = Convert.ToDecimal(ReadText("/sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq") ?? "0", CultureInfo.InvariantCulture) / 1000;
                uint cores;
                if (!uint.TryParse(field(first, "cpu cores"), out cores))
                    cores = (uint)package.Count();
                yield return Props(
                    "DeviceID", "CPU" + index++,
                    "Name", field(first, "model name") ?? field(first, "Processor") ?? field(first, "Hardware") ?? "",
                    "Architecture", architecture,
                    "CurrentClockSpeed", (uint)mhz,
                    "NumberOfCores", cores);
            }
        }

        private static IEnumerable<Dictionary<string, object>> PhysicalMemory()
        {
            // Capacity is the kernel's MemTotal, the memory it can use, reported as one module.
            // WMI instead gives one instance per installed module, each with its own size, so the
            // total here can be below what WMI would report.
            Match total = Regex.Match(ReadText("/proc/meminfo") ?? "", @"^MemTotal:\s*(?<kb>\d+)", RegexOptions.Multiline);
            if (total.Success)
                yield return Props("Tag", "Physical Memory 0", "Capacity", ulong.Parse(total.Groups["kb"].Value) * 1024, "TypeDetail", (ushort)4);
        }

        private static IEnumerable<Dictionary<string, object>> LogicalDisks()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                uint type = drive.DriveType == DriveType.Removable ? 2u : drive.DriveType == DriveType.Fixed ? 3u
                    : drive.DriveType == DriveType.Network ? 4u : drive.DriveType == DriveType.CDRom ? 5u : drive.DriveType == DriveType.Ram ? 6u : 0u;
                // DeviceID is the mount point that DriveInfo reports (for example "/"), not a
                // drive letter with a colon as WMI gives. Any WHERE on DeviceID must therefore use
                // the mount path.
                yield return Props(
                    "DeviceID", drive.Name,
                    "DriveType", type,
                    "FileSystem", drive.DriveFormat,
                    "VolumeName", drive.VolumeLabel,
                    "Size", (ulong)drive.TotalSize,
                    "FreeSpace", (ulong)drive.AvailableFreeSpace);
            }
        }

        private static IEnumerable<Dictionary<string, object>> NetworkAdapters(bool configuration)
        {
            uint index = 0;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                string macAddress = mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2")));
                string[] addresses = nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToArray();
                bool up = nic.OperationalStatus == OperationalStatus.Up;
                yield return configuration
                    ? Props("Index", index++, "Description", nic.Description, "MACAddress", macAddress,
                        "IPEnabled", up && addresses.Length > 0, "IPAddress", addresses.Length > 0 ? addresses : null)
                    : Props("Index", index++, "DeviceID", (index - 1).ToString(), "Name", nic.Description, "NetConnectionID", nic.Name,
                        "MACAddress", macAddress, "NetEnabled", up);
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static IEnumerable<Dictionary<string, object>> Processes()
        {
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string cmdline = ReadText(dir + "/cmdline");
                string name = ReadText(dir + "/comm");
                if (name == null)
                    continue;
                string executable = null;
                try
                {
                    var buffer = new byte[4096];
                    int length = readlink(dir + "/exe", buffer, buffer.Length);
                    if (length > 0)
                        executable = Encoding.UTF8.GetString(buffer, 0, length);
                }
                catch (Exception)
                {
                }
                string[] args = (cmdline ?? "").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                // CommandLine is rebuilt from the NUL-separated argv in /proc, with any argument
                // containing a space put in double quotes. It is not the raw text WMI would
                // return, and an argument that itself contains quotes is not escaped. A process
                // with an empty cmdline, as kernel threads have, gets null.
                yield return Props(
                    "Handle", Path.GetFileName(dir),
                    "ProcessId", uint.Parse(Path.GetFileName(dir)),
                    "Name", name,
                    "ExecutablePath", executable,
                    "CommandLine", args.Length == 0 ? null : string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
            }
        }

        private static IEnumerable<Dictionary<string, object>> Services()
        {
            var list = new List<Dictionary<string, object>>();
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                foreach (string name in services == null ? new string[0] : services.GetSubKeyNames())
                {
                    using (RegistryKey key = services.OpenSubKey(name))
                    {
                        int type = Convert.ToInt32(key.GetValue("Type") ?? 0x10);
                        if ((type & 0x0B) != 0 && (type & 0x30) == 0)
                            continue;
                        int start = Convert.ToInt32(key.GetValue("Start") ?? 3);
                        int state = Convert.ToInt32(key.GetValue("StandInState") ?? 1);
                        list.Add(Props(
                            "Name", key.GetValue("StandInName") as string ?? name,
                            "DisplayName", key.GetValue("DisplayName") as string ?? key.GetValue("StandInName") as string ?? name,
                            "PathName", key.GetValue("ImagePath") as string,
                            "StartMode", new[] { "Boot", "System", "Auto", "Manual", "Disabled" }.ElementAtOrDefault(start) ?? "Unknown",
                            "State", new[] { "Stopped", "Start Pending", "Stop Pending", "Running", "Continue Pending", "Pause Pending", "Paused" }.ElementAtOrDefault(state - 1) ?? "Unknown",
                            "Started", state == 4,
                            "StartName", key.GetValue("ObjectName") as string));
                    }
                }
            }
            return list;
        }
    }
}
