/*
 * Collects a description of the local machine into a DeviceMetaData object and formats it as
 * indented text lines. GetDeviceMetaData fills the object from a timezone string, WMI helpers,
 * environment values, drive space, a registry read of the IE version and the MSMQ check. It then
 * keeps the object in a static field that PrintMachineInfo and later callers reuse.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.Core
{
    public class MachineInfo
    {
        /// <summary>
        /// Cache shared by all callers. Once assigned it is returned as is, so later calls see the
        /// values gathered by the first call.
        /// </summary>
        static DeviceMetaData metaData;

        public static DeviceMetaData GetDeviceMetaData()
        {
            // The field is assigned before it is filled, so if a WMI helper throws, the partly
            // filled object stays cached and later calls return it.
            if (metaData != null)
                return metaData;

            metaData = new DeviceMetaData();
            metaData.TimeZone = Talrelor.Lib.SelralinDateTime.Now.FormatTZOnly(new Talrelor.Lib.SelralinDateTime.FormatPolicy(false, false, true, false));

            WmiHelper.GetMachineDetails(metaData, false);
            WmiHelper.GetCpuDetails(metaData);
            WmiHelper.GetOperatingSystemDetails(metaData);

            metaData.UserName = System.Environment.UserName;
            metaData.CLRVersion = System.Environment.Version.ToString(2);
            // Only the drive-space and IE-version reads are guarded. If the drive-space read
            // throws, the IE version is not read, and both keep their defaults.
            try
            {
                // Free space is measured in bytes on the root of the system directory's drive,
                // counting only the space available to the current user.
                metaData.SystemDriveFreeSpace = new DriveInfo(Path.GetPathRoot(System.Environment.SystemDirectory)).AvailableFreeSpace;
                metaData.IEVersion = GetIeVersion();
            }
            catch (System.Exception ex)
            {
                Talrelor.Lib.Logging.Logger.Write(Talrelor.Lib.Logging.LogLevel.Error, "Could not load some system information: " + ex.Message);
            }
            // This call is outside the try block, so any exception from the MSMQ check other than
            // SecurityException propagates to the caller.
            metaData.MSMQInstalled = IsMSMQInstalled();

            return metaData;
        }

        /// <summary>
        /// Prefers the svcVersion value and falls back to Version when svcVersion is absent.
        /// Exceptions are left to the caller.
        /// </summary>
        public static string GetIeVersion()
        {
            return Talrelor.Lib.SelralinRegistry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer").GetValue("svcVersion") == null ?
                Talrelor.Lib.SelralinRegistry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer").GetValue("Version").ToString() :
                Talrelor.Lib.SelralinRegistry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer").GetValue("svcVersion").ToString();
        }

        public static string PrintMachineInfo()
        {
            try
            {
                var sb = new StringBuilder();
                var deviceMetaData = GetDeviceMetaData();
                sb.AppendFormat("\tMachine Name: {0}", deviceMetaData.ComputerName);
                sb.AppendLine();
                sb.AppendFormat("\tWindows Edition: {0}", deviceMetaData.OSVersion);
                sb.AppendLine();
                sb.AppendFormat("\tOS Architecture: {0}", deviceMetaData.Architecture);
                sb.AppendLine();
                sb.AppendFormat("\tUser Name: {0}", deviceMetaData.UserName);
                sb.AppendLine();
                sb.AppendFormat("\tDomain Name: {0}", deviceMetaData.DomainName);
                sb.AppendLine();
                sb.AppendFormat("\tProcessor: {0}", deviceMetaData.Cpu);
                sb.AppendLine();
                sb.AppendFormat("\tProcessor Speed: {0} MHz", deviceMetaData.CpuClockSpeed);
                sb.AppendLine();
                // Divides by 1024 three times. If the property is an integer type, each division
                // truncates, so 1,500,000,000 bytes prints as 1 GB.
                sb.AppendFormat("\tTotal Physical Memory: {0} GB", deviceMetaData.PhysicalMemory / 1024 / 1024 / 1024);
                sb.AppendLine();
                sb.AppendFormat("\tSystem Drive Free Space: {0} GB", deviceMetaData.SystemDriveFreeSpace / 1024 / 1024 / 1024);
                sb.AppendLine();
                sb.AppendFormat("\tVersion of .NET CLR: {0}", deviceMetaData.CLRVersion);
                sb.AppendLine();
                sb.AppendFormat("\tVersion of Internet Explorer: {0}", deviceMetaData.IEVersion);
                sb.AppendLine();
                // The last entry has no trailing line break.
                sb.AppendFormat("\tMSMQ: {0}", (deviceMetaData.MSMQInstalled) ? "Installed" : "Not Installed");
                return sb.ToString();
            }
            catch (System.Exception ex)
            {
                // Any failure, including one from GetDeviceMetaData, yields an empty string
                // instead of an exception.
                Logger.Debug("Error loading system information: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true only when the MSMQ service key exists and the .NET Framework 3.5 setup key
        /// has an SP value of 1 or more. If either key or the value is missing, the result is
        /// false.
        /// </summary>
        static bool IsMSMQInstalled()
        {
            using (var hlm = Registry.LocalMachine)
            {
                try
                {
                    using (var msmqKey = hlm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MSMQ", false))
                    {
                        if (msmqKey != null)
                        {
                            using (var key = hlm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", false))
                            {
                                if (key == null)
                                {
                                    return false;
                                }
                                var value = key.GetValue("SP");

                                if (value != null)
                                {
                                    // Convert.ToInt32 throws for a non-numeric value, and only
                                    // SecurityException is caught here.
                                    return System.Convert.ToInt32(value) >= 1;
                                }

                                Logger.Write(LogLevel.Debug, Constants.LogArea,
                                    string.Format("Value {0}\\{1}\\{2} does not exist", hlm, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "SP"));
                                return false;
                            }
                        }

                        Logger.Error(string.Format("MSMQ is not installed (registry check  {0}\\{1})", hlm, @"SYSTEM\CurrentControlSet\Services\MSMQ"));
                        return false;
                    }
                }
                catch (System.Security.SecurityException)
                {
                    // A SecurityException from opening either key ends here with false.
                    Logger.Warn(string.Format("Key {0}\\{1} is not accessible. {1}", hlm, @"SYSTEM\CurrentControlSet\Services\MSMQ"));
                    return false;
                }
            }
        }
    }
}
