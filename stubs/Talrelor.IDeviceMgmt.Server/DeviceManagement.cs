/*
 * Stand-in for the product's device-management server (Talrelor.IDeviceMgmt.Server), which is not
 * in this repository. It holds only the members DisasterRecovery calls and answers them from an
 * XML file named by the appSetting "Talrelor.IDeviceMgmt.Server.DevicesFile" of the program's
 * configuration file (a relative path is taken from the current folder):
 *   <devices>
 *     <device nodeId="GUID" deviceTypeId="GUID" deviceId="GUID" computerName="NAME" />
 *   </devices>
 * Every device listed is visible.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;

namespace Talrelor.IDeviceMgmt.Server
{
    /// <summary>Creates the device-management object.</summary>
    public static class DeviceManagementFactory
    {
        /// <summary>The appSetting that names the devices file.</summary>
        public const string DevicesFileSetting = "Talrelor.IDeviceMgmt.Server.DevicesFile";

        public static DeviceManagement CreateInstance()
        {
            string file = ConfigurationManager.AppSettings[DevicesFileSetting];
            if (string.IsNullOrEmpty(file))
                throw new InvalidOperationException("No devices file: set the appSetting " + DevicesFileSetting);
            return new DeviceManagement(XDocument.Load(file));
        }
    }

    /// <summary>The device directory, read from the devices file.</summary>
    public class DeviceManagement
    {
        private readonly List<XElement> _devices;

        internal DeviceManagement(XDocument devices)
        {
            _devices = devices.Root.Elements("device").ToList();
        }

        /// <summary>The nodes of the visible devices of one device type.</summary>
        public List<DataDirectoryNode> LoadVisibleDeviceNodes(Guid deviceType)
        {
            return _devices.Where(d => new Guid((string)d.Attribute("deviceTypeId")) == deviceType)
                .Select(d => new DataDirectoryNode { NodeID = new Guid((string)d.Attribute("nodeId")) })
                .ToList();
        }

        /// <summary>The metadata of the device behind a node; an unknown node throws.</summary>
        public DeviceMetaData LoadDeviceMetaData(Guid nodeId)
        {
            var device = _devices.FirstOrDefault(d => new Guid((string)d.Attribute("nodeId")) == nodeId);
            if (device == null)
                throw new ArgumentException("Unknown device node " + nodeId);
            return new DeviceMetaData
            {
                ComputerName = (string)device.Attribute("computerName"),
                DeviceID = new Guid((string)device.Attribute("deviceId")),
                DeviceTypeID = new Guid((string)device.Attribute("deviceTypeId"))
            };
        }
    }

    /// <summary>A node of the device directory.</summary>
    public class DataDirectoryNode
    {
        public Guid NodeID { get; set; }
    }

    /// <summary>What the directory knows of one device.</summary>
    public class DeviceMetaData
    {
        public string ComputerName { get; set; }
        public Guid DeviceID { get; set; }
        public Guid DeviceTypeID { get; set; }
    }
}
