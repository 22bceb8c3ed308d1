/*
 * Reads the local machine's inventory through WMI and either writes it into a DeviceMetaData or
 * returns it. GetMachineDetails fills the name, domain, manufacturer and model, takes the memory
 * total from GetTotalMemoryInBytes, and can also add the BIOS serial from GetBIOSSerialNumber. The
 * CPU, network and operating system methods each fill their own fields of the same object. When
 * there are several processors or adapters, their values are joined into one string per field.
 * Most methods catch WMI errors and log them, so callers get partial data instead of an exception,
 * and the Windows update list is returned even when reading it fails.
 */
namespace Talrelor.Deployment.Core
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;

	using System.Management;

	using Talrelor.Deployment.Lib;
	using Talrelor.Deployment.Models;
	using Talrelor.Lib;

	/// <summary>
	/// Helper functions for interacting with WMI
	/// </summary>
	public static class WmiHelper
	{
		/// <summary>
		/// Returns the BIOS serial number of the current machine
		/// </summary>
		/// <returns>Serial Number</returns>
		public static string GetBIOSSerialNumber()
		{
            // Stays empty if every instance throws; for example, a null SerialNumber makes
            // ToString throw, and the empty catch moves on to the next instance.
            string serialNumber = String.Empty;
			ManagementObjectSearcher query = new ManagementObjectSearcher("Select * FROM Win32_BIOS");
			ManagementObjectCollection queryCollection = query.Get();

			foreach (ManagementObject bios in queryCollection)
			{
				try
				{
					serialNumber = bios["SerialNumber"].ToString();
					bios.Dispose();
					// The first readable serial wins, and any later BIOS instances are not
					// examined.
					break;
				}
				catch
				{
                    // ignore
				}
			}

            queryCollection.Dispose();
			query.Dispose();

			// Check if we got the serial number, otherwise try alternative
			if (string.IsNullOrEmpty(serialNumber))
			{
				// The second attempt names the root\CIMV2 namespace explicitly. Unlike the first
				// loop it does not break, so the last readable value is the one kept.
				query = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_BIOS");
				var data = query.Get();

				foreach (var currentProperty in data)
				{
					try
					{
						serialNumber = currentProperty.GetPropertyValue("SerialNumber").ToString();
						currentProperty.Dispose();
					}
					catch
					{
                        // ignore
					}
				}

				query.Dispose();
			}

			return serialNumber;

		}

		/// <summary>
		/// Updates the given device with the CPU information
		/// </summary>
        /// <param name="device">Device whose CPU information should be updated</param>
		public static void GetCpuDetails(DeviceMetaData device)
		{
			try
			{
				var mc = new ManagementClass("Win32_Processor");

				using (var instances = mc.GetInstances())
				{
					foreach (ManagementBaseObject mbo in instances)
					{
						string architecture;

						// Only the codes 0, 6 and 9 are mapped, and every other value becomes
						// "unknown". If the value does not unbox to ushort, the cast throws and
						// the outer catch logs it.
						switch ((ushort)mbo["Architecture"])
						{
							case 0:
								architecture = "x86";
								break;
							case 6:
								architecture = "Itanium";
								break;
							case 9:
								architecture = "x64";
								break;
							default:
								architecture = "unknown";
								break;
						}

						// The property list is searched by name so that mbo["NumberOfCores"] is
						// read only when the instance exposes that property; otherwise
						// CpuCoreCount keeps its previous value.
						var propertyArray = new PropertyData[mbo.Properties.Count];
						mbo.Properties.CopyTo(propertyArray, 0);
						var containsCoreInformation = propertyArray.Where(
							p => p.Name.Equals("NumberOfCores", StringComparison.InvariantCultureIgnoreCase));

						// An empty Cpu marks the first processor, and each later processor is
						// appended after a ";". For example, two sockets named X at 2400 MHz give
						// Cpu "X;X" and CpuClockSpeed "2400;2400". These fields are not cleared
						// first, so a second call on the same device appends the processors again.
						if (string.IsNullOrEmpty(device.Cpu))
						{
							device.Cpu = (string)mbo["Name"];
							device.CpuClockSpeed = mbo["CurrentClockSpeed"].ToString();
							if (containsCoreInformation.Any()) device.CpuCoreCount = mbo["NumberOfCores"].ToString();
							// Added Architecture check per Addreess architecture as well as CPU architecture
							device.Architecture = architecture;
						}
						else
						{
							device.Cpu = string.Format("{0};{1}", device.Cpu, mbo["Name"]);
							device.CpuClockSpeed = string.Format("{0};{1}", device.CpuClockSpeed, (uint)mbo["CurrentClockSpeed"]);
							if (containsCoreInformation.Any()) device.CpuCoreCount = string.Format("{0};{1}", device.CpuCoreCount, (uint)mbo["NumberOfCores"]);
							// Added Architecture check per Addreess architecture as well as CPU architecture
							device.Architecture = string.Format("{0};{1}", device.Architecture, architecture);
						}

						mbo.Dispose();
					}
				}

				mc.Dispose();
			}
			catch(Exception ex)
			{
				// A failure in the middle of the loop leaves the fields holding the processors
				// that were read before it.
				Logger.Warn("Failed to read CPU info via WMI calls: " + ex.Message);
			}
		}

		/// <summary>
		/// returns the machine details from WMI calls against the local machine
		/// </summary>
		/// <param name="device">Out parameter containing the machine details</param>
		public static void GetMachineDetails(DeviceMetaData device)
		{
			GetMachineDetails(device, true);
		}

		/// <summary>
		/// returns the machine details from WMI calls against the local machine
		/// </summary>
		/// <param name="device">Out parameter containing the machine details</param>
		/// <param name="getSerialNumber">Include serial number from machine BIOS is this is true</param>
		public static void GetMachineDetails(DeviceMetaData device, bool getSerialNumber)
		{
			// This check runs before the try, so a null device reaches the caller as an exception
			// instead of being logged.
			if (device == null)
			{
				throw new ArgumentNullException("device");
			}

			try
			{
				// Builds the key path that selects the single Win32_ComputerSystem instance for
				// the local machine name.
				var wmiQuery = string.Format("Win32_ComputerSystem.Name='{0}'", Environment.MachineName);

				using (var wmiComputerSystem = new ManagementObject(wmiQuery))
				{
					// If the path matches no instance, Get throws, the catch below logs it, and
					// none of the fields after this point are set.
					wmiComputerSystem.Get();
					device.ComputerName = (string)wmiComputerSystem["Name"];
					device.DomainName = (string)wmiComputerSystem["domain"];
					device.MachineManufacturer = (string)wmiComputerSystem["Manufacturer"];
					device.MachineModel = (string)wmiComputerSystem["Model"];
					// GetTotalMemoryInBytes catches its own WMI errors and falls back to another
					// source, so it does not normally end this block early.
					device.PhysicalMemory = GetTotalMemoryInBytes();
				}

				// The BIOS serial is read only after the computer system query has succeeded,
				// because an earlier exception jumps straight to the catch.
				if (getSerialNumber)
				{
					device.SerialNumber = GetBIOSSerialNumber();
				}
			}
			catch (Exception ex)
			{
                Logger.Warn("Failed to read Win32_ComputerSystem via WMI: " + ex.Message);
			}
		}

		/// <summary>
		/// returs the network adapter information from the local machine (Ethernet)
		/// </summary>
		/// <param name="device">Out parameter containing the ethernet info</param>
		public static void GetNetworkAdapterInfo(DeviceMetaData device)
		{
			try
			{
				// Both fields are cleared here so the empty test below recognises the first
				// IP-enabled adapter on every call, rather than appending to values from a
				// previous call.
				device.MacAddresses = string.Empty;
				device.NetworkModelNumber = string.Empty;

				var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");

				using (var instances = mc.GetInstances())
				{
					foreach (ManagementBaseObject mbo in instances)
					{
						// Adapters without IP enabled are skipped. Two enabled adapters give
						// MacAddresses "MAC1; MAC2", joined with a semicolon and a space, unlike
						// the CPU fields.
						if ((bool)mbo["IPEnabled"])
						{
							if (string.IsNullOrEmpty(device.MacAddresses))
							{
								device.MacAddresses = (string)mbo["MacAddress"];
								device.NetworkModelNumber = (string)mbo["Description"];
							}
							else
							{
								device.MacAddresses = string.Format("{0}; {1}", device.MacAddresses, mbo["MacAddress"]);
								device.NetworkModelNumber = string.Format("{0}; {1}", device.NetworkModelNumber, mbo["Description"]);
							}
						}

						mbo.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
                Logger.Warn("Failed to read Win32_NetworkAdapterConfiguration via WMI: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns OS details from the WMI as a ManagementObject
		/// </summary>
		/// <returns></returns>
		public static ManagementObject GetOsDetailsFromWmi()
		{
			// This unbound object is returned when the query fails or finds no rows, so the caller
			// never receives null.
			ManagementObject manObj = new ManagementObject();

			try
			{
				var query = new WqlObjectQuery("select * from win32_OperatingSystem");

				using (var searcher = new ManagementObjectSearcher(query))
				{
					using (var collection = searcher.Get())
					{
						foreach (var item in collection)
						{
							// Only the first operating system row is kept. The caller takes
							// ownership of it and must dispose it, as GetOperatingSystemDetails
							// does with its using block.
							manObj = (ManagementObject)item;
							// we only need the first item from the collection
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Write(LogLevel.Error, Constants.LogArea, "Failed to read from win32_OperatingSystem via WMI: " + ex.Message);
			}

			return manObj;
		}

		/// <summary>
		/// reads the operating system details from the local machine
		/// </summary>
		/// <param name="device">Out parameter containing the machines operating system information</param>
		public static void GetOperatingSystemDetails(DeviceMetaData device)
		{
			if (device == null)
			{
				throw new ArgumentNullException("device");
			}

			using (var manObj = GetOsDetailsFromWmi())
			{
				// The service pack comes from Environment.OSVersion, while the caption, version
				// and description come from the WMI object.
				device.OSServicePacks = Environment.OSVersion.ServicePack;
				device.OSVersion = string.Format("{0} {1}", manObj["Caption"], manObj["Version"]);
				device.Description = manObj["Description"].ToString();
			}
		}

		/// <summary>
		///  returns the serial number of the current machine from WMI
		/// </summary>
		/// <returns>The serial number of the machine</returns>
        public static string GetSystemSerialNumber()
        {
            try
            {
                // Create management class object
                var objMc = new ManagementClass("Win32_SystemEnclosure");

                // get instances of the class
                using (var moc = objMc.GetInstances())
                {
                    foreach (ManagementBaseObject objMo in moc)
                    {
                        // Returns the first enclosure's serial, which may be null if WMI reports
                        // none. An empty string is returned only when there is no instance or the
                        // query fails.
                        string serialNumber = (string)objMo["SerialNumber"];

                        // dispose this object
                        objMo.Dispose();

                        return serialNumber;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(LogLevel.Error, Constants.LogArea, "Failed to read Win32_SystemEnclosure via WMI: " + ex.Message);
            }

            // if unable to read it, return empty string
            return string.Empty;
        }

		/// <summary>
		/// returns the total memory available on the local machine
		/// </summary>
		/// <returns>The total memory available on the local machine in bytes</returns>
		/// <remarks>This method will remove RAM devices with a TypeDetail of 4096 (ramOther)</remarks>
        public static ulong GetTotalMemoryInBytes()
        {
            // This will remove RAM devices with a TypeDetail of 4096 (ramOther)
            const string WmiQuery = "SELECT * FROM Win32_PhysicalMemory where TypeDetail <> 4096";	
            // Adds up Capacity over every module except those with TypeDetail 4096. For example,
            // two 8 GiB modules give 17179869184 bytes, and no matching modules give 0.
            ulong ramSizeInBytes = 0;
            try
            {
                var ramQuery = new ObjectQuery(WmiQuery);
                using (var ramSearcher = new ManagementObjectSearcher(ramQuery))
                {
                    foreach (ManagementObject ram in ramSearcher.Get())
                    {
                        ramSizeInBytes += Convert.ToUInt64(ram["Capacity"]);
                        ram.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(LogLevel.Error, Constants.LogArea, @"Unable to query WMI for total physical memory, falling back to less precise method " + ex);
                // The fallback replaces any partial sum built before the exception with the total
                // reported by ComputerInfo.
                ramSizeInBytes = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
            }

            return ramSizeInBytes;
        }

        /// <summary>
        /// returns a list of the Windows updates installed on the local machine
        /// </summary>
        /// <returns></returns>
        public static List<WindowsUpdate> GetWindowsUpdates()
        {
            // The list is empty if the query fails at the start. If it fails part way through, the
            // updates already added are still returned.
            List<WindowsUpdate> updates = new List<WindowsUpdate>();
            try
            {
                DateTime start = DateTime.Now;

                // Scenario: Windows Server 2008 updated from Service Pack 1 to Service Pack 2. 
                // Assume Service Pack 1 was installed from say DVD or ISO.  When I run this query I get the following two entries:
                //  	Caption	    InstalledOn
                //      Package	    4/16/2009
                //      Package 	5/20/2010
                // The first entry with the earlier date is the service pack 1 entry from DVD,  It was installed on 4/16/2009. 
                // The second entry (the service pack 2) was distributed by WU and installed on 5/20/2010.  
                // I don’t know why SP1 installed on 4/16/2009 but at least we know the date we installed Service Pack 1.
                //
                // NOTE:  The highest value of Win32_QuickFixEngineering.InstalledOn determines the "Service Pack" version
                using (var quickFixEngineeringSearcher = new ManagementObjectSearcher(new ObjectQuery("select * from Win32_QuickFixEngineering")))
                {
                    using (var quickFixEngineeringCollection = quickFixEngineeringSearcher.Get())
                    {
                        foreach (var currentWindowsUpdate in quickFixEngineeringCollection)
                        {
                            // A null InstalledOn makes ToString throw outside the inner try, which
                            // ends the whole loop through the outer catch and keeps only the
                            // earlier updates.
                            string installedOn = currentWindowsUpdate["InstalledOn"].ToString();

                            SelralinDateTime selralinDateTime = null;
                            try
                            {
                                DateTime installedOnDateTime;
                                bool parseSuccess = false;

                                // Current format is now DateTime, but is possible this changes and we need to support
                                // multiple culture settings.  So keeping routine simple and employ multiple parse attempts
                                // in the event this code is rebuilt on another platform.

                                parseSuccess = DateTime.TryParse(installedOn, CultureInfo.InstalledUICulture, DateTimeStyles.AssumeLocal, out installedOnDateTime);

                                // The parses are tried in order: first the installed UI culture,
                                // then the invariant pattern "M/d/yyyy" (for example "4/16/2009"),
                                // and finally a hex number.
                                if (parseSuccess == false)
                                {
                                    parseSuccess = DateTime.TryParseExact(installedOn, "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out installedOnDateTime);
                                }

                                if (parseSuccess == false)
                                {
                                    // Legacy Format is HEX.  Kept for backward compatibility.
                                    long HexInstalledOn = long.Parse(installedOn, System.Globalization.NumberStyles.AllowHexSpecifier);
                                    // The hex value is treated as a Windows file time, counted in
                                    // 100-nanosecond ticks since 1601 UTC, and converted to local
                                    // time. If the text is not valid hex, long.Parse throws and
                                    // the catch below handles it.
                                    installedOnDateTime = DateTime.FromFileTime(HexInstalledOn);

                                    Logger.Write(LogLevel.Info, Constants.LogArea, "GetWindowsUpdates: Successfully converted 'InstalledOn' using HEX format conversion");
                                }

                                selralinDateTime = new SelralinDateTime(installedOnDateTime);
                            }
                            catch (Exception)
                            {
                                Logger.Write(LogLevel.Debug, Constants.LogArea, @"GetWindowsUpdates: Unable to parse 'InstalledOn' value.  InstalledOn value='" + installedOn + "'");
                                // An unparseable date does not drop the update; it is still
                                // listed, with DateTime.MinValue as its date.
                                selralinDateTime = new SelralinDateTime(DateTime.MinValue);
                            }

                            // Create complex Type for passing and populating fields
                            WindowsUpdate updateInfo = new WindowsUpdate
                            {
                                Date = selralinDateTime,
                                Title = string.Format("{0} ({1})", currentWindowsUpdate["Description"], currentWindowsUpdate["HotFixID"]),
                                UpdateIdentity = new System.Guid(currentWindowsUpdate.Qualifiers["UUID"].Value.ToString())
                            };

                            // The Guid constructor above throws if the UUID qualifier is not GUID
                            // text, and that exception ends the loop through the outer catch.
                            updates.Add(updateInfo);
                            currentWindowsUpdate.Dispose();
                        }

                        // The elapsed time is measured from the start of the query to the end of
                        // the loop, so it covers the WMI enumeration as well as the parsing.
                        Logger.Write(LogLevel.Info, Constants.LogArea, string.Format("Read {0} Windows updates in {1} millisecond",
                            updates.Count, (DateTime.Now - start).TotalMilliseconds));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the caller receives whatever updates were
                // collected before the failure.
                Logger.Warn("Failed to read Windows Updates: " + ex.Message);
            }

            return updates;
        }
	}
}
