/*
 * Runs LndDiagnostic's collectors on made-up install data: INSTALLDIR in the (emulated) registry,
 * a service-host config and an encrypted installation-info file under it, a job status file and
 * an empty raw-data folder under the program data folder, a DHCP database file for the DHCP
 * stand-in and a scheduler queue with a message for the MSMQ stand-in. Also reads an old-style XML
 * job through JobReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using LndDiagnostic;
using LndDiagnostic.DataFiles;
using LndDiagnostic.Dhcp;
using LndDiagnostic.InstalledItems;
using LndDiagnostic.Jobs;
using LndDiagnostic.Msmq;
using Talrelor.Lib;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// The value type of a job status file, with the public fields JobReader reads by name.
    /// </summary>
    [Serializable]
    public class FakeJobStatus
    {
        public string line;
        public int injectionNumber;
    }

    [Collection("Registry")]
    public class LndDiagnosticTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "LndDiagnosticTests-" + Guid.NewGuid().ToString("N"));
        readonly string jobs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor", "Acquisition", "Jobs");
        readonly string rawData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor", "Acquisition", "RawDataFiles");
        readonly List<string> created = new List<string>();

        public LndDiagnosticTests()
        {
            Directory.CreateDirectory(temp);
            TestRegistry.Reset(Path.Combine(temp, "UNIFI"));
            Directory.CreateDirectory(jobs);
            Directory.CreateDirectory(rawData);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WDHCPSERVERSVC_DATABASE", null);
            Environment.SetEnvironmentVariable("MSMQ_STANDIN_ROOT", null);
            foreach (var file in created) File.Delete(file);
            Directory.Delete(temp, true);
        }

        string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Diagnostics_GivesOneResultPerCollector_OnMadeUpInstallData()
        {
            string unifi = Path.Combine(temp, "UNIFI");
            Write(Path.Combine(unifi, "Server", "Bin", "Contoso.ServiceHost.exe.config"),
                "<configuration><appSettings><add key='configUri' value='net.tcp://acq:9000/config'/></appSettings></configuration>");

            // Written the way the installation registrar writes it: the whole XML through Crypto.Encrypt.
            Guid deviceId = Guid.NewGuid();
            Write(Path.Combine(unifi, "IQ", "Talrelor.InstallationInfo.xml"), Crypto.Encrypt(
                "<?xml version='1.0' encoding='utf-8'?><InstallationInfo version='1.2' xmlns='urn:www.talrelor.com/deployment'>" +
                "<deviceId>" + deviceId + "</deviceId><installedItems><InstalledItem><DisplayName>Workstation</DisplayName>" +
                "<InstallName>WORKSTATION</InstallName><InstallPaths><Bin>C:\\UNIFI\\bin</Bin></InstallPaths></InstalledItem></installedItems></InstallationInfo>"));

            // The child domain reading the status file loads this assembly from the server's bin folder.
            File.Copy(typeof(FakeJobStatus).Assembly.Location, Path.Combine(unifi, "Server", "Bin", Path.GetFileName(typeof(FakeJobStatus).Assembly.Location)));
            Guid jobId = Guid.NewGuid(), taskId = Guid.NewGuid(), line = Guid.NewGuid();
            string statusFile = Path.Combine(jobs, "jobStatus.status" + jobId.ToString("N") + ".status");
            using (var stream = File.Create(statusFile))
                new BinaryFormatter().Serialize(stream, new Dictionary<Guid, FakeJobStatus> { { taskId, new FakeJobStatus { line = line.ToString(), injectionNumber = 3 } } });
            created.Add(statusFile);

            Environment.SetEnvironmentVariable("WDHCPSERVERSVC_DATABASE", Write(Path.Combine(temp, "dhcp.xml"),
                "<DHCP><Configuration><ServerAddress>10.0.0.1</ServerAddress><LeaseDurration>3600</LeaseDurration></Configuration>" +
                "<Leases><Lease><IP>10.0.0.20</IP><MAC>00-11-22-33-44-55</MAC><Name>SN123</Name></Lease></Leases></DHCP>"));

            // One acquisition scheduler queue holding one message, under the MSMQ stand-in's root.
            Environment.SetEnvironmentVariable("MSMQ_STANDIN_ROOT", Directory.CreateDirectory(Path.Combine(temp, "msmq")).FullName);
            using (var mq = MessageQueue.Create(@".\private$\acquisitionschedulerqueue" + jobId.ToString("N")))
                mq.Send(new Message { Label = "Job 42" });

            DiagnosticResult[] results = Diagnostics.StartNew(CancellationToken.None).Result;

            Assert.Equal(new[] { "Configuration", "Data", "Dhcp", "InstalledItems", "Jobs", "Msmq" }, results.Select(r => r.DiagnosticName).OrderBy(n => n));
            Func<string, object> data = name => Assert.IsType<SuccessDiagnosticResult>(results.Single(r => r.DiagnosticName == name)).Data;

            Assert.Equal("net.tcp://acq:9000/config", data("Configuration"));
            Assert.IsType<Dictionary<Guid, DataInfo>>(data("Data"));
            var dhcp = Assert.IsType<DhcpInfo>(data("Dhcp"));
            Assert.Equal(3600, dhcp.LeaseDuration);
            Assert.Equal("SN123", dhcp.Leases.Single().Serial);
            var device = Assert.IsType<DeviceInfo>(data("InstalledItems"));
            Assert.Equal(deviceId, device.DeviceId);
            Assert.Equal("C:\\UNIFI\\bin", device.InstalledItems.Single().InstallPaths["Bin"]);
            var status = Assert.IsType<JobInfo>(data("Jobs")).Status[jobId][taskId];
            Assert.Equal(line, status.Line);
            Assert.Equal(3, status.InjectionNumber);
            var scheduler = Assert.IsType<AcquisitionQueue>(Assert.Single(Assert.IsType<List<Queue>>(data("Msmq"))));
            Assert.Equal("Job 42", Assert.Single(scheduler.Jobs).Label);

            // The whole set serializes as CollectServiceInfo writes it.
            var text = new StringWriter();
            var observer = new DataContractObserver(text);
            foreach (var result in results) observer.OnNext(result);
            observer.OnCompleted();
            Assert.Equal(6, XDocument.Parse(text.ToString()).Root.Elements().Count());
        }

        [Fact]
        public void DataContractObserver_Completes_WhenOneResultFailsToSerialize()
        {
            // A control character is no valid XML text, so writing the first result fails.
            var text = new StringWriter();
            var observer = new DataContractObserver(text);
            observer.OnNext(DiagnosticResult.FromTask(Task.FromResult<object>("Job\u0001 42"), typeof(object), "Msmq"));
            observer.OnNext(DiagnosticResult.FromTask(Task.FromResult<object>("net.tcp://acq:9000/config"), typeof(object), "Configuration"));
            observer.OnCompleted();
            observer.WaitForCompletion();
            Assert.Contains("<diagnostic>Msmq</diagnostic>", text.ToString());
        }

        [Fact]
        public void ReadJob_ParsesOldXmlTasklist_ThroughStaticParser()
        {
            string job = Write(Path.Combine(temp, Guid.NewGuid() + ".job"), "<tasklist><userName>analyst</userName></tasklist>");
            ResolveEventHandler resolve = (s, e) => e.Name.StartsWith("Talrelor.Acquisition.Lib,") ? typeof(Talrelor.Acquisition.TasklistParser).Assembly : null;
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            try
            {
                Assert.Equal("analyst", new JobReader().ReadJob(job).UserName);
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolve;
            }
        }
    }
}

namespace Talrelor.Acquisition
{
    /// <summary>
    /// Test double of the acquisition library's old-style tasklist parser, which JobReader finds by
    /// name: a non-public static ParseTasklist(XmlReader).
    /// </summary>
    class TasklistParser
    {
        public string UserName;

        static TasklistParser ParseTasklist(XmlReader reader)
        {
            return new TasklistParser { UserName = XElement.Load(reader).Element("userName").Value };
        }
    }
}
