/*
 * Represents one measured result: a name, an area and sub-area, a success flag, a value, an
 * elapsed time and a comment. Named extra values and attached files are kept in two dictionaries,
 * keyed by name and by path. Constructing a Metric fills AutoProperties with details of the
 * current machine: OS version, machine name, an IP address, UI language, creation time and domain.
 * The OS version is looked up once and cached in a static field, while the IP address and domain
 * are looked up again for each new Metric. Both dictionaries keep the first entry for a key and
 * quietly ignore later duplicates.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Talrelor.Lib.Logging.Metrics
{
	/// <summary>A metric/result for the Talrelor SOA.</summary>
	public class Metric
    {
        /// <summary>
        /// Keyed by the path passed to AddAttachment, so a path attached twice keeps only the first
        /// Attachment and its comment.
        /// </summary>
        internal Dictionary<string, Attachment> Attachments;

        /// <summary>
        /// Keyed by datum name; the first value added under a name wins.
        /// </summary>
        internal Dictionary<string, Datum> Data;

        /// <summary>Stores the OS Version so it only has to be worked out once.</summary>
        private static string _osVersion;

        /// <summary>Backing store.</summary>
        private string comment;

        /// <summary>Backing store.</summary>
        private long elapsedTime;

        /// <summary>Backing store.</summary>
        private string logArea;

        /// <summary>Backing store.</summary>
        private string name;

        /// <summary>Backing store.</summary>
        private string subArea;

        /// <summary>Backing store.</summary>
        private bool success;

        /// <summary>Backing store.</summary>
        private string value;

        /// <summary>Backing store.</summary>
        private int metricId;

        /// <summary>
        /// Created along with the instance and never replaced, so AutoProperties always returns
        /// this same object for callers to adjust.
        /// </summary>
        private readonly AutomaticMetricProperties _internalProperties = new AutomaticMetricProperties();

        /// <summary>
        /// Network and registry lookups run on every construction, so creating a Metric does I/O
        /// even if it is never reported.
        /// </summary>
        public Metric()
        {
            Data = new Dictionary<string, Datum>();
            Attachments = new Dictionary<string, Attachment>();

            AutoProperties.OsVersion = GetFriendlyOsVersion();
            AutoProperties.MachineName = System.Environment.MachineName;
            AutoProperties.IpAddress = GetIp();
            AutoProperties.Language = CultureInfo.InstalledUICulture.Name;
            // DateTime.Now converts implicitly to DateTimeOffset using the local offset.
            AutoProperties.CreatedDttm = System.DateTime.Now;
            AutoProperties.DomainName = GetDomain();
        }

        /// <summary>
        /// Gets the automatic properties assigned by default.
        /// </summary>
        /// <value>The auto properties.</value>
        public AutomaticMetricProperties AutoProperties
        {
            get
            {
                return _internalProperties;
            }
        }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>The comment.</value>
        public string Comment { get => comment; set => comment = value; }

        /// <summary>
        /// Gets or sets the elapsed time.
        /// </summary>
        /// <value>The elapsed time.</value>
        public long ElapsedTime { get => elapsedTime; set => elapsedTime = value; }

        /// <summary>
        /// Gets or sets the log area.
        /// </summary>
        /// <value>The log area.</value>
        public string LogArea { get => logArea; set => logArea = value; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get => name; set => name = value; }

        /// <summary>
        /// Gets or sets the sub area.
        /// </summary>
        /// <value>The sub area.</value>
        public string SubArea { get => subArea; set => subArea = value; }

        /// <summary>
        /// Gets or sets the success.
        /// </summary>
        /// <value>The success.</value>
        public bool Success { get => success; set => success = value; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get => value; set => this.value = value; }

        /// <summary>
        /// Gets or sets the metric.
        /// </summary>
        /// <value>The metric.</value>
        internal int MetricId { get => metricId; set => metricId = value; }

        /// <summary>Attaches an attachment.</summary>
        /// <param name="filename">The Filename of the attachment to add.</param>
        /// <param name="comment">A comment about the attachment.</param>
        public void AddAttachment(string filename, string comment = null)
        {
            // A missing file adds no entry at all.
            if (!System.IO.File.Exists(filename)) return;

            // The copy to a temporary file happens inside this constructor, before the duplicate
            // check below.
            Attachment attachment = new Attachment(filename)
            {
                Comment = comment
            };

            if (!Attachments.ContainsKey(filename)) Attachments.Add(filename, attachment);
        }

        public void AddDatum(string name, System.DateTime value)
        {
            Datum attachment = new Datum(name, value);

            // A second value under an existing name is dropped without error.
            if (!Data.ContainsKey(name)) Data.Add(name, attachment);
        }

        public void AddDatum(string name, double value)
        {
            Datum attachment = new Datum(name, value);

            if (!Data.ContainsKey(name)) Data.Add(name, attachment);
        }

        public void AddDatum(string name, int value)
        {
            Datum attachment = new Datum(name, value);

            if (!Data.ContainsKey(name)) Data.Add(name, attachment);
        }

        public void AddDatum(string name, string value)
        {
            Datum attachment = new Datum(name, value);

            if (!Data.ContainsKey(name)) Data.Add(name, attachment);
        }

        public void AddDatum(Datum datum)
        {
            // Returns early on a duplicate name.
            if (Data.ContainsKey(datum.Name)) return;

            // Builds a fresh Datum from the typed value instead of storing the one passed in; a
            // DataType that matches none of the four cases adds nothing.
            switch (datum.DataType)
            {
                case MetricDateType.DateTime:
                    AddDatum(datum.Name, datum.ValueAsDateTime);
                    break;
                case MetricDateType.Double:
                    AddDatum(datum.Name, datum.ValueAsDouble);
                    break;
                case MetricDateType.Int:
                    AddDatum(datum.Name, datum.ValueAsInteger);
                    break;
                case MetricDateType.String:
                    AddDatum(datum.Name, datum.ValueAsString);
                    break;
            }
        }

        /// <summary>
        /// Picks one address for the machine: the first IPv4 address of the first interface that is
        /// up, is neither tunnel nor loopback, and has both sent and received bytes. If that
        /// interface has no IPv4 address, the last unicast address it lists is returned. With no
        /// network, or no such interface, the result is an empty string.
        /// </summary>
        private static string GetIp()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return string.Empty;

            // Get all network interfaces.
            System.Net.NetworkInformation.NetworkInterface[] networkInterfaceArray =
                NetworkInterface.GetAllNetworkInterfaces();

            // Find an active interface, which is not a loopback or a tunnel.
            foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in networkInterfaceArray)
            {
                if (networkInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;

                // Ignore Loopback and Tunnel devices
                if (networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel ||
                    networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;

                // Ignore active interfaces that do not have any bytes with values.  (This implies that the interface can't be used.)
                IPv4InterfaceStatistics stats = networkInterface.GetIPv4Statistics();
                // An interface with no traffic in either direction is treated as unusable and
                // skipped.
                if (stats.BytesReceived <= 0 || stats.BytesSent <= 0)
                    continue;

                // Found an eligible interface, so return its ip address.
                IPInterfaceProperties props = networkInterface.GetIPProperties();

                string ip = string.Empty;

                foreach (UnicastIPAddressInformation addr in props.UnicastAddresses)
                {
                    // Returns on the first IPv4 address, so a list holding an IPv6 address and
                    // then an IPv4 one yields the IPv4 one.
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork) return addr.Address.ToString();

                    // Store for later
                    ip = addr.Address.ToString();
                }

                // Could not find an ipv4 address, so will return an ipv6 one
                return ip;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the IP domain name and falls back to the user's logon domain when that is empty;
        /// any exception gives an empty string.
        /// </summary>
        private string GetDomain()
        {
            try
            {
                string domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;

                if (string.IsNullOrEmpty(domainName)) domainName = System.Environment.UserDomainName;

                return domainName;
            }
            catch (System.Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a readable OS string from the registry's product name and service pack,
        /// shortening the pack, so "Service Pack 2" becomes "SP2" and is appended after a space.
        /// The result is cached in a static field, so the registry is read once per process unless
        /// the result was empty.
        /// </summary>
        private string GetFriendlyOsVersion()
        {
            if (!string.IsNullOrEmpty(_osVersion)) return _osVersion;
            string productName;
            string currentServicePack;


            try
            {
                productName = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "");
                currentServicePack = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion", "");
                currentServicePack = currentServicePack.Replace("Service Pack ", "SP");
            }
            catch (System.Exception)
            {
                // Any failure in the registry reads, the casts or the Replace call falls back to
                // the runtime's OS version string, with no service pack suffix.
                productName = System.Environment.OSVersion.VersionString;
                currentServicePack = string.Empty;
            }

            _osVersion = productName;
            if (!string.IsNullOrEmpty(currentServicePack)) _osVersion += " " + currentServicePack;

            return _osVersion;
        }

        /// <summary>
        /// Row specific data that can be captured automatically rather than pushed in by the calling code.
        /// </summary>
        public class AutomaticMetricProperties
        {
            /// <summary>Backing store.</summary>
            private System.DateTimeOffset createdDttm;

            /// <summary>Backing store.</summary>
            private string domainName;

            /// <summary>Backing store.</summary>
            private string ipAddress;

            /// <summary>Backing store.</summary>
            private string language;

            /// <summary>Backing store.</summary>
            private string machineName;

            /// <summary>Backing store.</summary>
            private string osVersion;

            /// <summary>Backing store.</summary>
            private string productInstallType;

            /// <summary>Backing store.</summary>
            private string productName;

            /// <summary>Backing store.</summary>
            private string productVersion;

            /// <summary>
            /// Holds both the date and its offset; the Metric constructor fills it from local time.
            /// </summary>
            public System.DateTimeOffset CreatedDttm { get => createdDttm; set => createdDttm = value; }

            public string DomainName { get => domainName; set => domainName = value; }

            public string IpAddress { get => ipAddress; set => ipAddress = value; }

            public string Language { get => language; set => language = value; }

            public string MachineName { get => machineName; set => machineName = value; }

            public string OsVersion { get => osVersion; set => osVersion = value; }

            /// <summary>
            /// ProductInstallType, ProductName and ProductVersion are not filled by the Metric
            /// constructor and stay null unless assigned elsewhere.
            /// </summary>
            public string ProductInstallType { get => productInstallType; set => productInstallType = value; }

            public string ProductName { get => productName; set => productName = value; }

            public string ProductVersion { get => productVersion; set => productVersion = value; }
        }
    }
}
