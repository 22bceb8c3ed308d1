/*
 * Stand-in for WDHCPServerSvcLib.WDHCPServerSvcObj, the DHCP server service's COM object, of which
 * LndDiagnostic's Dhcp collector calls GetDatabase only. Instead of asking the running service,
 * it returns the DHCP database XML (DHCP/Configuration and DHCP/Leases) held in a file:
 *
 *   environment variable WDHCPSERVERSVC_DATABASE = path of that XML file
 *
 * Without the setting or the file, GetDatabase throws as the real object does when the service is
 * not there. The collector creates this class directly where there is no COM (Mono); on Windows it
 * activates the COM class, which needs the real interop library in place of this one.
 */
using System;
using System.IO;

namespace WDHCPServerSvcLib
{
    public class WDHCPServerSvcObj
    {
        /// <summary>
        /// Returns the whole content of the database file as the database XML.
        /// </summary>
        public void GetDatabase(out string xml)
        {
            string path = Environment.GetEnvironmentVariable("WDHCPSERVERSVC_DATABASE");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("No DHCP database: WDHCPSERVERSVC_DATABASE is not set");
            xml = File.ReadAllText(path);
        }
    }
}
