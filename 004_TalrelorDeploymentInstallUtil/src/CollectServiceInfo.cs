/*
 * Gathers service information for CollectServiceInfo.exe into one zip in the Logs folder that the
 * program's usage text prints (<CommonApplicationData>\Northwind\Logs): the LndDiagnostic results
 * as XML, the machine information, and the database usage reports run with the given Oracle user
 * and password (empty ones give the OS-authenticated "/ as sysdba" login the report code builds).
 * Each part is written into a working folder on its own, so a part that fails is logged and the
 * others still reach the zip; the working folder is removed after packing.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    public class CollectServiceInfo
    {
        /// <summary>
        /// The folder the zip is written to, the same one the program's usage text prints.
        /// </summary>
        public string OutputFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind\\Logs"); }
        }

        /// <summary>
        /// Collects every part into a working folder and packs it into a new zip in OutputFolder;
        /// returns the zip's path.
        /// </summary>
        public string CollectInfo(string userName, string password)
        {
            using (new LogFun(userName))
            {
                Directory.CreateDirectory(OutputFolder);
                var archiveFile = Path.Combine(OutputFolder, FileUtils.GetTimestampedFileName("ServiceInfo_" + Environment.MachineName, "zip"));
                var workFolder = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(archiveFile));
                Directory.CreateDirectory(workFolder);
                try
                {
                    Step("diagnostics", () => CollectDiagnostics(workFolder));
                    Step("machine information", () => File.WriteAllText(Path.Combine(workFolder, "MachineInfo.txt"), MachineInfo.PrintMachineInfo()));
                    Step("disk usage report", () => DiskUsageUtils.DoAnalysis(userName, password, workFolder));
                    Step("stream reference report", () => OSMUtils.DoAnalysis(userName, password, workFolder));
                    Step("database usage numbers", () => new DepMonitor().GatherUsageNumbers(workFolder, userName, password));

                    new CompressionAdmin().Pack("Launched via CollectServiceInfo", archiveFile, workFolder);
                }
                finally
                {
                    Directory.Delete(workFolder, true);
                }
                Logger.Info("Service information written to {0}", archiveFile);
                return archiveFile;
            }
        }

        /// <summary>
        /// Runs every LndDiagnostic collector and writes the results through DataContractObserver
        /// to LndDiagnostic.xml. The results are fed to the observer here rather than waited for
        /// through a subscription.
        /// </summary>
        void CollectDiagnostics(string folder)
        {
            var results = LndDiagnostic.Diagnostics.StartNew(CancellationToken.None).Result;
            using (var writer = new StreamWriter(Path.Combine(folder, "LndDiagnostic.xml"), false, new UTF8Encoding(false)))
            {
                var observer = new LndDiagnostic.DataContractObserver(writer);
                foreach (var result in results)
                {
                    observer.OnNext(result);
                }
                observer.OnCompleted();
            }
        }

        /// <summary>
        /// Runs one collecting step; a failure is logged as a warning and does not stop the others.
        /// </summary>
        static void Step(string name, Action action)
        {
            try
            {
                Logger.Info("Collecting {0}", name);
                action();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not collect {0}: {1}", name, ex.Message);
            }
        }
    }
}
