/*
 * Supplies the steps an installer custom action runs while setting up and removing the suite.
 * Removal helpers stop the suite's services, processes and MSDTC, and refuse to continue while
 * instrument drivers remain. They also delete server files, the instruments folder, and bundled
 * fonts with their registry entries, and remove the DHCP service. Network helpers pick a local
 * IPv4 address, resolve a host name and its domain, validate dotted addresses and append entries
 * to a hosts file. Message boxes run on a new STA thread that the caller blocks on, and most
 * failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using Talrelor.Deployment.Lib;
using Talrelor.Lib;

namespace Talrelor.Deployment.Core.MsiSupport
{
    public static class CustomActionUtils
    {
        #region EnsureAdobeFontResourceRemoved
        /// <summary>
        /// GDI returns zero when the font could not be removed and nonzero otherwise, which
        /// RemoveFonts logs.
        /// </summary>
        [DllImport("gdi32", EntryPoint="RemoveFontResource")]
        public static extern int RemoveFontResource(string lpFileName);
        [DllImport("gdi32", EntryPoint="RemoveFontResourceEx")]
        public static extern int RemoveFontResourceEx(string lpFileName);
        #endregion

        /// <summary>
        /// True when the exact suite printer key exists, or when the Printers key has a subkey
        /// named exactly Talrelor or UNIFI. Array Contains compares whole names case-sensitively,
        /// so a printer named Talrelor Plotter does not count. Each opened key is disposed before
        /// returning.
        /// </summary>
        public static bool IsUNIFIPrinterInstalled
        {
            get
            {
                var printerKey = SelralinRegistry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\Talrelor UNIFI Printer");
                if (printerKey != null)
                {
                    printerKey.Dispose();
                    return true;
                }
                else
                {
                    printerKey = SelralinRegistry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers");
                    if (printerKey != null)
                    {
                        var subKeys = printerKey.GetSubKeyNames();
                        if (subKeys.Contains("Talrelor") || subKeys.Contains("UNIFI"))
                        {
                            printerKey.Dispose();
                            return true;
                        }
                        printerKey.Dispose();
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Copies each line of VSPreReqs.txt from the suite's program data folder into the summary
        /// log and then deletes the file, so a second call finds nothing to copy. Any error is
        /// logged and swallowed.
        /// </summary>
        public static void Add2LogVSPreReqsInstalled()
        {
            InstallationSummaryLog.WriteSmallDivider("Installation Prerequisites");

            try
            {
                var vsFile = Path.Combine(DeploymentHelper.ProgramDataDirUNIFI, "VSPreReqs.txt");
                if (File.Exists(vsFile))
                {
                    using (var sr = File.OpenText(vsFile))
                    {
                        var s = "";
                        while ((s = sr.ReadLine()) != null)
                        {
                            InstallationSummaryLog.WriteLog(s);
                        }
                    }
                    // File.Delete throws on a read-only file, so attributes are reset first.
                    File.SetAttributes(vsFile, FileAttributes.Normal);
                    File.Delete(vsFile);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                // Note: Since it's not critical if this fails so we won't throw an exception
            }
        }

        public static void CleanupAppISSInstalledFiles(bool isAppServer, string serverBinDir)
        {
            // Defaults to the system drive root, such as C:\; a server bin folder of D:\Server\bin
            // switches it to D:\, so the server folders are looked up on that drive.
            var rootDrive = Path.GetPathRoot(System.Environment.SystemDirectory);
            if (!string.IsNullOrWhiteSpace(serverBinDir))
                rootDrive = Path.GetPathRoot(serverBinDir);
            var dirs = DeploymentHelper.GetServerInstalledDirs(rootDrive, isAppServer);
            FileUtils.DeleteFiles(dirs);
        }

        /// <summary>
        /// A failure to delete the DHCP service is only logged as a warning, so removal carries on.
        /// </summary>
        public static void CleanupWDHCPService()
        {
            try
            {
                ServiceUtil.DeleteService("Talrelor DHCP Server", false);
            }
            catch (Exception)
            {
                InstallationSummaryLog.WriteLog("Warning: failed to remove Talrelor DHCP Server service");
            }
        }

        /// <summary>
        /// Counts non-overlapping matches, because each search resumes past the token just found:
        /// "aaaa" with token "aa" gives 2, not 3. The IndexOf overload used here compares with the
        /// current culture.
        /// </summary>
        public static int CountOccurrences(this string text, string token)
        {
            int count = 0, index = 0;
            while ((index = text.IndexOf(token, index)) != -1)
            {
                index += token.Length;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Shows the message on a new STA thread, as WPF windows need a single-threaded apartment,
        /// and Join blocks the caller until the box is closed.
        /// </summary>
        public static void FailedUpdatHost(string message)
        {
            Thread thread;
            thread = new Thread(() => DisplayMessage(message));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        /// <summary>
        /// Scans adapters that are up, are neither tunnel nor loopback, and have both sent and
        /// received bytes. Every IPv4 address seen overwrites output, while realOutput takes the
        /// address only when its adapter has a gateway other than 0.0.0.0. The result is the last
        /// gateway-backed address, else the last IPv4 address found, else an empty string, which is
        /// also returned when no network is available.
        /// </summary>
        public static string GetIPv4Address()
        {
            string output = string.Empty;
            string realOutput = string.Empty;
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in interfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        if ((ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel) && (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                        {
                            var v4stat = ni.GetIPv4Statistics();
                            if ((v4stat.BytesReceived > 0) && (v4stat.BytesSent > 0))
                            {
                                IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                                foreach (IPAddressInformation addressInfo in adapterProperties.UnicastAddresses)
                                {
                                    if (addressInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        output = addressInfo.Address.ToString();
                                        foreach (GatewayIPAddressInformation gatewayInfo in adapterProperties.GatewayAddresses)
                                        {
                                            if (!gatewayInfo.Address.ToString().Equals("0.0.0.0", StringComparison.InvariantCultureIgnoreCase))
                                                realOutput = output;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(realOutput))
                return output;
            else
                return realOutput;
        }

        /// <summary>
        /// The forward lookup keeps the last address in the returned array, whatever its family,
        /// and a reverse lookup on it fills domain with the host name. An empty name or exactly
        /// "localhost" skips both steps, and lookup failures are swallowed, leaving empty results.
        /// </summary>
        public static string GetIPv4AddressByName(string hostName, out string domain)
        {
            var ip = string.Empty;
            domain = string.Empty;

            // Resolve Host to IP Address
            if (!hostName.Equals(string.Empty) && !hostName.Equals("localhost"))
            {
                try
                {
                    var addresses = Dns.GetHostAddresses(hostName);
                    foreach (var address in addresses)
                    {
                        ip = address.ToString();
                    }
                }
                catch { }

                // Resolve IP to Host Domain
                try
                {
                    if (!ip.Equals(string.Empty))
                    {
                        var ipAddress = IPAddress.Parse(ip);
                        var hostEntry = Dns.GetHostEntry(ipAddress);
                        domain = hostEntry.HostName;
                    }
                }
                catch { }
            }
            return ip;
        }

        public static bool IsValidIP(string ip)
        {
            bool result = false;
            Regex r = new Regex(@"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");
            var matches = r.Matches(ip);
            if (matches.Count > 0)
                result = true;
            return result;
        }

        /// <summary>
        /// The fixed C: folder is removed only when empty, since DirectoryInfo.Delete without
        /// arguments throws on a folder with contents; the same folder on the system drive is then
        /// deleted recursively with everything in it.
        /// </summary>
        public static void RemoveInstallationFiles()
        {
            System.IO.DirectoryInfo di = new DirectoryInfo(@"C:\Program Files\talrelor instruments");
            if (di.Exists)
            {
                if ((di.GetFiles().Length == 0) && (di.GetDirectories().Length == 0))
                {
                    di.Delete();
                }
            }

            // Clean out the Program Files\Talrelor Instruments folder on the system drive
            var rootDrive = Path.GetPathRoot(System.Environment.SystemDirectory);
            var instrumentsFolder = Path.Combine(rootDrive, "Program Files\\talrelor instruments");
            if (Directory.Exists(instrumentsFolder))
                Directory.Delete(instrumentsFolder, true);
        }

        /// <summary>
        /// Walks the Adobe\Resource\Font folder under installDir. Only .otf and .ttf files are
        /// unloaded from GDI and have their registry entries cleared, but every file in the folder
        /// is deleted, with files that fail to delete passed to DeleteLockedFile. Errors are logged
        /// at debug level and not thrown.
        /// </summary>
        public static void RemoveFonts(string installDir)
        {
            try
            {
                var fontDir = Path.Combine(installDir, "Adobe", "Resource", "Font");
                if (Directory.Exists(fontDir))
                {
                    var diAdobeResourceFont = new DirectoryInfo(fontDir);
                    var fonts = diAdobeResourceFont.GetFiles();
                    foreach (var file in fonts)
                    {
                        // The extension comparison is exact and case-sensitive, so Foo.OTF is
                        // deleted without being unloaded.
                        if (file.Extension.Equals(".otf") || file.Extension.Equals(".ttf"))
                        {
                            if (RemoveFontResource(file.FullName) == 0)
                            {
                                Logger.Debug("RemoveFontResource: Delete {0} failed.", file.FullName);
                            }
                            else
                            {
                                Logger.Debug("RemoveFontResource: Delete {0} succeed.", file.FullName);
                            }
                            CleanFontRegistryValue(file.Name);
                        }

                        try
                        {
                            File.Delete(file.FullName);
                        }
                        catch (Exception)
                        {
                            FileUtils.DeleteLockedFile(file.FullName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Error: removing fonts failed. {0}", e);
            }
        }

        /// <summary>
        /// Scans every value under the machine Fonts key and deletes each one whose data contains
        /// the file name as a substring, so Foo.ttf also removes an entry for MyFoo.ttf.
        /// </summary>
        private static void CleanFontRegistryValue(string fontName)
        {
            string Key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(Key);
            if (rk != null)
            {
                var valueNames = rk.GetValueNames();
                foreach (var valueName in valueNames)
                {
                    // Values whose data is not a string become null through the as cast and are
                    // left alone.
                    var valueData = RegistryUtil.ReadValue(RegistryHive.LocalMachine, Key, valueName) as string;
                    if (valueData != null && valueData.Contains(fontName))
                    {
                        RegistryUtil.DeleteValue(RegistryHive.LocalMachine, Key, valueName);
                        Logger.Debug("Delete locked font {0} registry key.", fontName);
                    }
                }
                rk.Dispose();
            }
        }

        public static void ReplaceStringInFile(string path, string token, string value)
        {
            if (File.Exists(path))
            {
                // Attributes are reset before reading so a read-only file can be rewritten; this
                // happens even when the token then turns out to be absent.
                File.SetAttributes(path, FileAttributes.Normal);

                string text = File.ReadAllText(path);
                var tokenCount = text.CountOccurrences(token);
                if (tokenCount == 0)
                {
                    Logger.Debug("Token not found: '{0}' in {1}", token, path);
                }
                else
                {
                    File.WriteAllText(path, text.Replace(token, value));
                    Logger.Debug("Replaced {0} occurances of '{1}' with '{2}' in {3}", tokenCount, token, value, path);
                }
            }
            else
            {
                Logger.Debug("File {0} doesn't exist", path);
            }
        }

        /// <summary>
        /// Returns false when MSDTC is not installed; otherwise returns whether it was running
        /// before this call, waiting up to 60 seconds for the stop.
        /// </summary>
        public static bool StopMsDtcService()
        {
            if (!ServiceUtil.ServiceExists("MSDTC"))
                return false;

            var wasStarted = ServiceUtil.IsServiceStarted("MSDTC");
            if (wasStarted)
                ServiceUtil.StopService("MSDTC", TimeSpan.FromSeconds(60), ServiceUtil.TerminationOptions.Normal, true);
            
            return wasStarted;
        }

        /// <summary>
        /// Stops each service with a 180-second wait, then terminates processes by name. The file
        /// service name is in both lists, so a process still alive after its service stops is
        /// killed too. Workstations add the two print capture processes.
        /// </summary>
        public static void StopServices(bool isWorkstation)
        {
            var uniServices = new List<string>
            {
                "SelralinServiceHost", 
                "Talrelor DHCP Server", 
                "Talrelor.Acquisition.FileService"
            };
            foreach (var service in uniServices)
            {
                Logger.Info("Stop service: " + service);
                ServiceUtil.StopService(service, TimeSpan.FromSeconds(180), ServiceUtil.TerminationOptions.Normal, true);
            }

            var uniProcesses = new List<string>
            {
                "Talrelor.Acquisition.FirmwareLoaderHost", 
                "Talrelor.Acquisition.FileService"
            };

            if (isWorkstation)
            {
                uniProcesses.Add("Talrelor.PrintCapture.Security");
                uniProcesses.Add("TalrelorPrintCaptureProxy");
            }

            foreach (var process in uniProcesses)
                ProcessUtils.TerminateProcess(process);
        }

        /// <summary>
        /// msi is dynamic, so IsSilent is bound at run time. When any driver is installed, the
        /// warning box appears only in a non-silent run, and the method always logs and throws so
        /// the caller's removal stops; with no drivers it only logs.
        /// </summary>
        public static void VerifyInstrumentsHasBeenRemoved(dynamic msi, string title, string message)
        {
            Thread thread;
            if (InstallationRegistrar.AnyDriversInstalledOnCurrentSystem())
            {
                if (!msi.IsSilent())
                {
                    thread = new Thread(() => DisplayInstrumentsWarningMessage(title, message));
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    thread.Join();
                }

                InstallationSummaryLog.WriteLog("Warning: The Talrelor UNIFI instruments are currently installed");
                throw new Exception("ERROR: Instruments verification failed");
            }
            else
            {
                InstallationSummaryLog.WriteLog("Talrelor UNIFI instruments not currently installed.");
            }
        }

        /// <summary>
        /// Returns true when content already appears anywhere in the file or was appended, and
        /// false when the file is missing or the write throws; a missing file is never created.
        /// </summary>
        public static bool WriteToHosts(string file, string content)
        {
            // File.Exists is tested first so the short-circuit skips ReadAllText on a missing
            // file.
            bool found = (!File.Exists(file) || File.ReadAllText(file).CountOccurrences(content) == 0) ? false : true;
            if (!found)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(file, true))
                        {
                            // The blank line keeps the new entry from joining a last line that
                            // lacks a line break.
                            sw.WriteLine(string.Empty);
                            sw.WriteLine(content);
                        }
                        found = true;
                    }
                    catch
                    {
                        found = false;
                    }
                }
            }
            return found;
        }

        #region DisplayMessages
        /// <summary>
        /// The apartment comes from the thread the caller creates and sets to STA before starting
        /// it.
        /// </summary>
        [STAThread]
        private static void DisplayInstrumentsWarningMessage(string title, string message)
        {
            MessageBoxCustom.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        [STAThread]
        private static void DisplayMessage(string msg)
        {
            MessageBoxCustom.Show(msg);
        }
        #endregion
    }
}
