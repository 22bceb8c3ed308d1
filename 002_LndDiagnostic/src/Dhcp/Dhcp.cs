/*
 * Asks a COM DHCP server object for its database as an XML string, then maps that XML into a
 * DhcpInfo: configuration values from DHCP/Configuration, two MAC-prefix-to-company lists, logged
 * errors, and the current leases from DHCP/Leases. Elements absent from the XML leave the matching
 * scalar null and the matching list empty, so a partial database still yields a result. The COM
 * object is created, used and released inside one pool task, so it is touched on one thread only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using WDHCPServerSvcLib;

namespace LndDiagnostic.Dhcp
{
    /// <summary>
    /// Scalars may be null; DhcpCollector always sets the four lists, possibly empty.
    /// </summary>
    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/dhcp", Name = "info")]
    public class DhcpInfo
    {
        [DataMember(Name = "start")]
        public string StartAddress { get; set; }

        [DataMember(Name = "end")]
        public string EndAddress { get; set; }

        [DataMember(Name = "mac-map")]
        public List<MacMapping> MacMap { get; set; }

        [DataMember(Name = "leases")]
        public List<Lease> Leases { get; set; }

        [DataMember(Name = "errors")]
        public List<ErrorRecord> Errors { get; set; }

        [DataMember(Name = "mac-map-discoverable")]
        public List<MacMapping> MacMapDiscoverable { get; set; }

        [DataMember(Name = "subnet")]
        public string SubnetMask { get; set; }

        /// <summary>
        /// Taken from the LeaseDurration element and null when that element is absent.
        /// </summary>
        [DataMember(Name = "duration")]
        public int? LeaseDuration { get; set; }

        [DataMember(Name = "address")]
        public string ServerAddress { get; set; }
    }

    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/dhcp", Name = "error")]
    public class ErrorRecord
    {
        [DataMember(Name = "time")]
        public DateTime? Time { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/dhcp", Name = "mac-map")]
    public class MacMapping
    {
        [DataMember(Name = "prefix")]
        public string Prefix { get; set; }

        [DataMember(Name = "company")]
        public string Company { get; set; }
    }

    [DataContract(Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic/dhcp", Name = "lease")]
    public class Lease
    {
        [DataMember(Name = "ip")]
        public string Ip { get; set; }

        [DataMember(Name = "mac")]
        public string Mac { get; set; }

        /// <summary>
        /// Filled from the lease's Name element.
        /// </summary>
        [DataMember(Name = "serial")]
        public string Serial { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "expiration")]
        public DateTime? Expiration { get; set; }
    }

    public class DhcpCollector : IDiagnosticCollector<DhcpInfo>
    {
        /// <summary>
        /// The token only keeps the task from starting; nothing inside checks it, so a read that
        /// has started runs to the end.
        /// </summary>
        public Task<DhcpInfo> Invoke(CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                var info = new DhcpInfo();

                string content;

                // On Windows the server object is created from its class id, and the cast requires
                // that class to expose WDHCPServerSvcObj; a class that is not registered makes
                // CreateInstance throw and faults the task. Elsewhere there is no COM, so the
                // managed stand-in library's object is created directly.
                var dhcpServer = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? (WDHCPServerSvcObj)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("254C4CB8-1E80-4A47-92A4-B4CC1E533A43")))
                    : new WDHCPServerSvcObj();

                // ReleaseComObject runs in finally, so the reference is released even when
                // GetDatabase throws, and content is only used after the release.
                try
                {
                    dhcpServer.GetDatabase(out content);
                }
                finally
                {
                    if (Marshal.IsComObject(dhcpServer))
                        Marshal.ReleaseComObject(dhcpServer);
                }

                // Parse throws on malformed XML, faulting the task; in the scalar reads below a
                // missing element casts to null, while non-integer LeaseDurration text makes the
                // int? cast throw FormatException.
                var xd = XDocument.Parse(content);

                // DHCP.Configuration.ServerAddress::string
                info.ServerAddress = (string)(from e in xd.Elements("DHCP").Elements("Configuration").Elements("ServerAddress")
                                              select e).FirstOrDefault();

                // DHCP.Configuration.StartAddress::string
                info.StartAddress = (string)(from e in xd.Elements("DHCP").Elements("Configuration").Elements("StartAddress")
                                             select e).FirstOrDefault();

                // DHCP.Configuration.EndAddress::string
                info.EndAddress = (string)(from e in xd.Elements("DHCP").Elements("Configuration").Elements("EndAddress")
                                           select e).FirstOrDefault();

                // DHCP.Configuration.LeaseDurration::int?
                info.LeaseDuration = (int?)(from e in xd.Elements("DHCP").Elements("Configuration").Elements("LeaseDurration")
                                            select e).FirstOrDefault();
                
                // DHCP.Configuration.SubnetMask::string
                info.SubnetMask = (string)(from e in xd.Elements("DHCP").Elements("Configuration").Elements("SubnetMask")
                                           select e).FirstOrDefault();

                // DHCP.Configuration.MACAddresses.MACAddress::simple-array<MacMapping>
                info.MacMap = (from m in xd.Elements("DHCP").Elements("Configuration").Elements("MACAddresses").Elements("MACAddress")
                                                select new MacMapping
                                                {
                                                    // A missing MAC or Company child becomes null,
                                                    // because the explicit string cast of a null
                                                    // XElement returns null.
                                                    Prefix = (string)m.Element("MAC"),
                                                    Company = (string)m.Element("Company")
                                                }).ToList();

                // DHCP.Configuration.MACAddressesDiscoverable.MACAddress::simple-array<MacMapping>
                info.MacMapDiscoverable = (from m in xd.Elements("DHCP").Elements("Configuration").Elements("MACAddressesDiscoverable").Elements("MACAddress")
                                                          select new MacMapping
                                                          {
                                                              // Same mapping as the main MAC list, read from
                                                              // MACAddressesDiscoverable instead.
                                                              Prefix = (string)m.Element("MAC"),
                                                              Company = (string)m.Element("Company")
                                                          }).ToList();

                // DHCP.Configuration.Errors.Error::simple-array<ErrorRecord>
                info.Errors = (from e in xd.Elements("DHCP").Elements("Configuration").Elements("Errors").Elements("Error")
                               select new ErrorRecord
                               {
                                   // The DateTime? cast parses the Time text as an XML Schema
                                   // dateTime; a missing Time gives null, but text in another
                                   // format throws FormatException and faults the task.
                                   Time = (DateTime?)e.Element("Time"),
                                   Message = (string)e.Element("Description")
                               }).ToList();

                // DHCP.Leases.Lease::simple-array<Lease>
                info.Leases = (from l in xd.Elements("DHCP").Elements("Leases").Elements("Lease")
                               select new Lease
                               {
                                   // Name goes to Serial, and LeaseExpiration uses the same
                                   // dateTime parsing and null handling as error times.
                                   Ip = (string)l.Element("IP"),
                                   Mac = (string)l.Element("MAC"),
                                   Serial = (string)l.Element("Name"),
                                   Type = (string)l.Element("Type"),
                                   Expiration = (DateTime?)l.Element("LeaseExpiration")
                               }).ToList();

                return info;
            }, cancellationToken);
        }

        public string Name
        {
            get { return "Dhcp"; }
        }
    }
}
