/*
 * Starts the built CollectServiceInfo.exe as the README does (under Mono: mono <exe>, MONO_IOMAP=all)
 * from a folder holding only the exe and LndDiagnostic.dll, so every other assembly comes from the
 * exe's embedded resources. The install data is made up as in LndDiagnosticTests: INSTALLDIR in the
 * (emulated) registry, a service-host config and an installation-info file under it, and a job
 * status file under the program data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using Talrelor.Deployment.InstallUtil;
using Talrelor.Lib;
using Xunit;

namespace Talrelor.Tests
{
    [Collection("Registry")]
    public class CollectServiceInfoTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "CollectServiceInfoTests-" + Guid.NewGuid().ToString("N"));
        readonly string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public CollectServiceInfoTests()
        {
            Directory.CreateDirectory(temp);
            TestRegistry.Reset(Path.Combine(temp, "UNIFI"));
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        /// <summary>Runs the exe copied with LndDiagnostic.dll alone into a folder of its own; gives its console output.</summary>
        string Run(params string[] args)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory, app = Path.Combine(temp, "app");
            Directory.CreateDirectory(app);
            foreach (var file in new[] { "CollectServiceInfo.exe", "LndDiagnostic.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(app, file), true);
            string output;
            ProgramRun.Start(Path.Combine(app, "CollectServiceInfo.exe"), app, null, out output, args);
            return output;
        }

        void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void CollectInfo_WritesZipWithOneDiagnosticResultPerCollector_AndUsagePrintsLogsFolder()
        {
            string unifi = Path.Combine(temp, "UNIFI"), logs = Path.Combine(common, "Northwind", "Logs");
            Write(Path.Combine(unifi, "Server", "Bin", "Contoso.ServiceHost.exe.config"),
                "<configuration><appSettings><add key='configUri' value='net.tcp://acq:9000/config'/></appSettings></configuration>");
            Write(Path.Combine(unifi, "IQ", "Talrelor.InstallationInfo.xml"), Crypto.Encrypt(
                "<?xml version='1.0' encoding='utf-8'?><InstallationInfo version='1.2' xmlns='urn:www.talrelor.com/deployment'>" +
                "<deviceId>" + Guid.NewGuid() + "</deviceId><installedItems /></InstallationInfo>"));
            File.Copy(typeof(FakeJobStatus).Assembly.Location, Path.Combine(unifi, "Server", "Bin", Path.GetFileName(typeof(FakeJobStatus).Assembly.Location)));
            Guid line = Guid.NewGuid();
            string statusFile = Path.Combine(common, "Talrelor", "Acquisition", "Jobs", "jobStatus.status" + Guid.NewGuid().ToString("N") + ".status");
            Directory.CreateDirectory(Path.GetDirectoryName(statusFile));
            using (var stream = File.Create(statusFile))
                new BinaryFormatter().Serialize(stream, new System.Collections.Generic.Dictionary<Guid, FakeJobStatus> { { Guid.NewGuid(), new FakeJobStatus { line = line.ToString(), injectionNumber = 1 } } });
            Directory.CreateDirectory(logs);
            var before = Directory.GetFiles(logs, "*.zip");
            string zip = null;
            try
            {
                Assert.Contains("Northwind UNIFI Collect Service Information Utility", Run());

                zip = Assert.Single(Directory.GetFiles(logs, "*.zip").Except(before));
                new CompressionAdmin().Unpack("test", zip, Path.Combine(temp, "zip"));
                string xml = Assert.Single(Directory.GetFiles(Path.Combine(temp, "zip"), "LndDiagnostic.xml", SearchOption.AllDirectories));
                var names = XDocument.Load(xml).Root.Elements().Select(r => r.Elements().Single(e => e.Name.LocalName == "diagnostic").Value);
                Assert.Equal(new[] { "Configuration", "Data", "Dhcp", "InstalledItems", "Jobs", "Msmq" }, names.OrderBy(n => n));
                // The install data reached the collectors: the config value, and the job status read in the Jobs collector's child domain.
                Assert.Contains("net.tcp://acq:9000/config", File.ReadAllText(xml));
                Assert.Contains(line.ToString(), File.ReadAllText(xml));
            }
            finally
            {
                File.Delete(statusFile);
                if (zip != null) File.Delete(zip);
            }

            Assert.Contains("Output is written to:" + Environment.NewLine + "  " + Path.Combine(common, "Northwind\\Logs"), Run("/?"));
        }
    }
}
