/*
 * Reads a service-host .config file on a pool task and returns the value of the appSettings entry
 * keyed configUri, or null when no such entry exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LndDiagnostic.Config
{
    public class ConfigCollector : IDiagnosticCollector<string>
    {
        public Task<string> Invoke(CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                var unifiServerConfigPath = Path.Combine(Util.GetUnifiPath(), @"Server\Bin\Contoso.ServiceHost.exe.config");

                // Only the first matching add element counts; a missing or malformed file makes
                // Load throw, which faults the returned task.
                return (from e in XDocument.Load(unifiServerConfigPath).Elements("configuration").Elements("appSettings").Elements("add")
                        where (string) e.Attribute("key") == "configUri"
                        select (string) e.Attribute("value")).FirstOrDefault();
            }, cancellationToken);
        }

        public string Name
        {
            get { return "Configuration"; }
        }
    }
}
