/*
 * Carries one computer's inventory and converts it to and from XML in two ways: through serializer
 * attributes on the properties, and through hand-written LINQ to XML in BuildXml and BuildFromXml.
 * The XElement and string constructors and FromXml/FromString all funnel into BuildFromXml, while
 * ToXml and ToString both call BuildXml. Guid and SelralinDateTime values have string twin properties
 * so that XmlSerializer sees text. The two update lists have setters that replace null with an
 * empty list, which BuildXml depends on when it enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;
using Talrelor.Lib;

namespace Talrelor.Deployment.Models
{
    [XmlRoot(DEVICE_ELEMENT, Namespace = "urn:www.talrelor.com/deployment")]
    [DataContract]
    public class DeviceMetaData
    {
        #region Constants
        /// <summary>
        /// These names are shared by the serializer attributes and the LINQ to XML code, so
        /// renaming a constant changes the wire name in both paths.
        /// </summary>
        private const string DEVICE_ELEMENT = "deviceMetaData";
        private const string ARCHITECTURE_ELEMENT = "architecture";
        private const string NAME_ATTRIBUTE = "name";
        private const string CPU_ELEMENT = "cpu";
        private const string CPUCLOCKSPEED_ELEMENT = "cpuClockSpeed";
        private const string CPUCORECOUNT_ELEMENT = "cpuCoreCount";
        private const string DATETIME_ELEMENT = "dateTime";
        private const string DESCRIPTION_ELEMENT = "description";
        private const string DEVICEID_ATTRIBUTE = "deviceId";
        private const string DEVICETYPEID_ELEMENT = "deviceTypeId";
        private const string DOMAINNAME_ELEMENT = "domainName";
        private const string EVERESTVERSION_ELEMENT = "everestVersion";
        private const string MACADDRESSES_ELEMENT = "macAddresses";
        private const string MACHINEMANUFACTURER_ELEMENT = "machineManufacturer";
        private const string MACHINEMODEL_ELEMENT = "machineModel";
        private const string NETWORKMODELNUMBER_ELEMENT = "networkModelNumber";
        private const string OSSERVICEPACKS_ELEMENT = "osServicePacks";
        private const string OSVERSION_ELEMENT = "osVersion";
        private const string PHYSICALMEMORY_ELEMENT = "physicalMemory";
        private const string SERIALNUMBER_ELEMENT = "serialNumber";
        private const string TIMEZONE_ELEMENT = "timeZone";
        private const string WINDOWSUPDATES_ELEMENT = "windowsUpdates";
        private const string UPDATE_ELEMENT = "update";
        private const string UNIFIHOTFIXES_ELEMENT = "hotfixes";
        private const string UNIFIHOTFIX_ELEMENT = "hotfixRelease";
        private const string MSMQ_ELEMENT = "msmq";
        private const string CLRVERSION_ELEMENT = "clrVersion";
        private const string SYSTEMDRIVEFREESPACE_ELEMENT = "systemDriveFreeSpace";
        private const string IEVERSION_ELEMENT = "ieVersion";
        private const string USERNAME_ELEMENT = "username";
        private const string ORACLEVERSION_ELEMENT = "oracleversion";
        private const string ORACLE_INFO = "oracleInfo";
        private const string SERVICE_PREFIX = "servicePrefix";

        /// <summary>
        /// This version is stamped on objects built by the parameterless constructor, and
        /// BuildFromXml falls back to it when the incoming element has no version attribute.
        /// </summary>
        private const int XmlObjectVersion = 1;
        #endregion Constants

        /// <summary>
        /// Because this property is private, neither XmlSerializer nor the DataContract serializer
        /// picks it up. It reaches XML only as the version attribute that BuildXml writes.
        /// </summary>
        private int XmlVersion { get; set; }

        public DeviceMetaData()
        {
            XmlVersion = XmlObjectVersion;
            WindowsUpdates = new List<WindowsUpdate>();
            UNIFIHotFixes = new List<HotfixInfo>();
        }

        /// <summary>
        /// Accepts either a deviceMetaData element or a parent holding one; XmlVersion comes from
        /// the fragment, or 1 if it has none.
        /// </summary>
        public DeviceMetaData(XElement fragment)
        {
            WindowsUpdates = new List<WindowsUpdate>();
            UNIFIHotFixes = new List<HotfixInfo>();
            BuildFromXml(fragment);
        }

        /// <summary>
        /// The text is parsed first, so malformed XML throws from XElement.Parse before any
        /// property other than the lists is set.
        /// </summary>
        public DeviceMetaData(string fragment)
        {
            WindowsUpdates = new List<WindowsUpdate>();
            UNIFIHotFixes = new List<HotfixInfo>();
            FromString(fragment);
        }

        [DataMember(Name=ARCHITECTURE_ELEMENT)]
        [XmlElement(ARCHITECTURE_ELEMENT)]
        public string Architecture { get; set; }

        [DataMember(Name=NAME_ATTRIBUTE)]
        [XmlAttribute(NAME_ATTRIBUTE)]
        public string ComputerName { get; set; }

        [XmlElement(CPU_ELEMENT)]
        [DataMember(Name = CPU_ELEMENT)]
        public string Cpu { get; set; }

        [XmlElement(CPUCLOCKSPEED_ELEMENT)]
        [DataMember(Name = CPUCLOCKSPEED_ELEMENT)]
        public string CpuClockSpeed { get; set; }
        
        [XmlElement(CPUCORECOUNT_ELEMENT)]
        [DataMember(Name = CPUCORECOUNT_ELEMENT)]
        public string CpuCoreCount { get; set; }

        /// <summary>
        /// The DataContract serializer carries this as SelralinDateTime, while XmlSerializer skips it
        /// and uses DateTime_string instead.
        /// </summary>
        [DataMember(Name=DATETIME_ELEMENT)]
        [XmlIgnore]
        public SelralinDateTime DateTime { get; set; }

        [XmlElement(DATETIME_ELEMENT)]
        public string DateTime_string
        {
            get { return DateTime == null ? null : DateTime.ToString(); }
            set
            {
                // Null or empty text clears the value instead of parsing it, so a missing or empty
                // dateTime element leaves DateTime null.
                DateTime = String.IsNullOrEmpty(value) ? null : SelralinDateTime.FromString(value);
            }
        }

        [DataMember(Name = DESCRIPTION_ELEMENT)]
        [XmlElement(DESCRIPTION_ELEMENT)]
        public string Description { get; set; }

        /// <summary>
        /// This goes through DataContract as a Guid, while XmlSerializer uses DeviceID_String as an
        /// attribute.
        /// </summary>
        [DataMember(Name = DEVICEID_ATTRIBUTE)]
        [XmlIgnore]
        public Guid DeviceID { get; set; }

        [XmlAttribute(DEVICEID_ATTRIBUTE)]
        public string DeviceID_String
        {
            get
            {
                return SelralinGuid.ToString(DeviceID);
            }
            set
            {
                // Null or empty maps to Guid.Empty. Any other text must be in a format the Guid
                // constructor accepts, or it throws FormatException.
                DeviceID = String.IsNullOrEmpty(value) ? Guid.Empty : new Guid(value);
            }
        }
        
        [DataMember(Name=DEVICETYPEID_ELEMENT)]
        [XmlIgnore]
        public Guid DeviceTypeID { get; set; }
        [XmlElement(DEVICETYPEID_ELEMENT)]
        public string DeviceTypeID_String
        {
            get { return SelralinGuid.ToString(DeviceTypeID); }
            set
            {
                DeviceTypeID = String.IsNullOrEmpty(value) ? Guid.Empty : new Guid(value);
            }
        }

        [XmlElement(DOMAINNAME_ELEMENT)]
        [DataMember(Name = DOMAINNAME_ELEMENT)]
        public string DomainName { get; set; }

        [XmlElement(EVERESTVERSION_ELEMENT)]
        [DataMember(Name = EVERESTVERSION_ELEMENT)]
        public string EverestVersion { get; set; }

        [XmlElement(MACADDRESSES_ELEMENT)]
        [DataMember(Name = MACADDRESSES_ELEMENT)]
        public string MacAddresses { get; set; }

        [DataMember(Name = MACHINEMANUFACTURER_ELEMENT)]
        [XmlElement(MACHINEMANUFACTURER_ELEMENT)]
        public string MachineManufacturer { get; set; }

        [DataMember(Name = MACHINEMODEL_ELEMENT)]
        [XmlElement(MACHINEMODEL_ELEMENT)]
        public string MachineModel { get; set; }

        [XmlElement(NETWORKMODELNUMBER_ELEMENT)]
        [DataMember(Name = NETWORKMODELNUMBER_ELEMENT)]
        public string NetworkModelNumber { get; set; }

        [DataMember(Name = OSSERVICEPACKS_ELEMENT)]
        [XmlElement(OSSERVICEPACKS_ELEMENT)]
        public string OSServicePacks { get; set; }

        [XmlElement(OSVERSION_ELEMENT)]
        [DataMember(Name = OSVERSION_ELEMENT)]
        public string OSVersion { get; set; }

        /// <summary>
        /// Because this is unsigned, BuildFromXml reads it through a ulong? cast.
        /// </summary>
        [DataMember(Name = PHYSICALMEMORY_ELEMENT)]
        [XmlElement(PHYSICALMEMORY_ELEMENT)]
        public ulong PhysicalMemory { get; set; }

        [XmlElement(SERIALNUMBER_ELEMENT)]
        [DataMember(Name = SERIALNUMBER_ELEMENT)]
        public string SerialNumber { get; set; }

        [XmlElement(TIMEZONE_ELEMENT)]
        [DataMember(Name = TIMEZONE_ELEMENT)]
        public string TimeZone { get; set; }

        /// <summary>
        /// MSMQInstalled through ServicePrefix travel only through the serializer attributes.
        /// BuildXml does not write them and BuildFromXml does not read them, so a
        /// ToString/FromString round trip leaves them at their defaults.
        /// </summary>
        [DataMember(Name = MSMQ_ELEMENT)]
        [XmlElement(MSMQ_ELEMENT)]
        public bool MSMQInstalled { get; set; }

        [DataMember(Name = USERNAME_ELEMENT)]
        [XmlElement(USERNAME_ELEMENT)]
        public string UserName { get; set; }

        [XmlElement(CLRVERSION_ELEMENT)]
        [DataMember(Name = CLRVERSION_ELEMENT)]
        public string CLRVersion { get; set; }

        [XmlElement(SYSTEMDRIVEFREESPACE_ELEMENT)]
        [DataMember(Name = SYSTEMDRIVEFREESPACE_ELEMENT)]
        public long SystemDriveFreeSpace { get; set; }

        [XmlElement(ORACLEVERSION_ELEMENT)]
        [DataMember(Name = ORACLEVERSION_ELEMENT)]
        public string OracleVersion { get; set; }
        
        [XmlElement(ORACLE_INFO)]
        [DataMember(Name = ORACLE_INFO)]
        public string OracleInfo { get; set; }

        [XmlElement(IEVERSION_ELEMENT)]
        [DataMember(Name = IEVERSION_ELEMENT)]
        public string IEVersion { get; set; }

        [DataMember(Name = SERVICE_PREFIX)]
        [XmlElement(SERVICE_PREFIX)]
        public string ServicePrefix { get; set; }

        private List<WindowsUpdate> _windowsUpdates;
        /// <summary>
        /// Gets or sets a collection of Windows updates.
        /// </summary>
        [DataMember(Name = WINDOWSUPDATES_ELEMENT)]
        [XmlElement(WINDOWSUPDATES_ELEMENT)]
        public List<WindowsUpdate> WindowsUpdates
        {
            get { return _windowsUpdates; }
            // Assigning null stores a new empty list instead, keeping the list enumerable for
            // BuildXml, which calls Select on it.
            set
            {
                _windowsUpdates = value ?? new List<WindowsUpdate>();
            }
        }

        private List<HotfixInfo> _hotfixes;
        [DataMember(Name = UNIFIHOTFIXES_ELEMENT)]
        [XmlElement(UNIFIHOTFIXES_ELEMENT)]
        public List<HotfixInfo> UNIFIHotFixes
        {
            get { return _hotfixes; }
            set
            {
                // Same null-to-empty rule as WindowsUpdates.
                _hotfixes = value ?? new List<HotfixInfo>();
            }
        }
        
        /// <summary>
        /// Looks for a deviceMetaData child in the deployment namespace and, if there is none,
        /// treats parentNode itself as the device element, so callers may pass either the element
        /// or a wrapper around it. Child elements are matched only in that namespace; one in
        /// another namespace or in none counts as missing.
        /// </summary>
        private void BuildFromXml(XElement parentNode)
        {
            XNamespace ns = Constants.DeploymentXmlNamespace;
            XElement d = parentNode.Element(ns + DEVICE_ELEMENT);
            if (d == null)
                d = parentNode;
            XElement wu, uh;

            // A missing version attribute makes the int? cast null, which falls back to 1. A
            // non-numeric value throws FormatException.
            XmlVersion = (int?)d.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
            // Explicit string casts return null for an absent attribute or element, so missing
            // fields become null, while present but empty ones become empty strings.
            ComputerName = (string)d.Attribute(NAME_ATTRIBUTE);
            // This goes through the string setter, so a missing deviceId leaves DeviceID as
            // Guid.Empty.
            DeviceID_String = (string)d.Attribute(DEVICEID_ATTRIBUTE);
            Architecture = (string)d.Element(ns + ARCHITECTURE_ELEMENT);
            Cpu = (string)d.Element(ns + CPU_ELEMENT);
            CpuClockSpeed = (string)d.Element(ns + CPUCLOCKSPEED_ELEMENT);
            CpuCoreCount = (string)d.Element(ns + CPUCORECOUNT_ELEMENT);
            // Null here clears DateTime through the setter.
            DateTime_string = (string)d.Element(ns + DATETIME_ELEMENT);
            Description = (string)d.Element(ns + DESCRIPTION_ELEMENT);
            DeviceTypeID_String = (string)d.Element(ns + DEVICETYPEID_ELEMENT);
            DomainName = (string)d.Element(ns + DOMAINNAME_ELEMENT);
            EverestVersion = (string)d.Element(ns + EVERESTVERSION_ELEMENT);
            MacAddresses = (string)d.Element(ns + MACADDRESSES_ELEMENT);
            MachineManufacturer = (string)d.Element(ns + MACHINEMANUFACTURER_ELEMENT);
            MachineModel = (string)d.Element(ns + MACHINEMODEL_ELEMENT);
            NetworkModelNumber = (string)d.Element(ns + NETWORKMODELNUMBER_ELEMENT);
            OSServicePacks = (string)d.Element(ns + OSSERVICEPACKS_ELEMENT);
            OSVersion = (string)d.Element(ns + OSVERSION_ELEMENT);
            // For example, <physicalMemory>8589934592</physicalMemory> gives 8589934592, and an
            // absent element gives 0. Text that is not an unsigned number throws FormatException.
            PhysicalMemory = (ulong?)d.Element(ns + PHYSICALMEMORY_ELEMENT) ?? 0L;
            SerialNumber = (string)d.Element(ns + SERIALNUMBER_ELEMENT);
            TimeZone = (string)d.Element(ns + TIMEZONE_ELEMENT);

            wu = d.Element(ns + WINDOWSUPDATES_ELEMENT);
            // HasElements treats an empty windowsUpdates wrapper as no updates. Only update
            // children in the deployment namespace become WindowsUpdate objects, and other
            // children are ignored. Both branches assign a fresh list, so parsing into an existing
            // object discards its previous updates.
            if (wu != null && wu.HasElements)
                WindowsUpdates = wu.Elements(ns + UPDATE_ELEMENT).Select(update => new WindowsUpdate(update)).ToList();
            else
                WindowsUpdates = new List<WindowsUpdate>();

            uh = d.Element(ns + UNIFIHOTFIXES_ELEMENT);
            // The same rule applies here, turning hotfixRelease children into HotfixInfo objects.
            if (uh != null && uh.HasElements)
                UNIFIHotFixes = uh.Elements(ns + UNIFIHOTFIX_ELEMENT).Select(hotfix => new HotfixInfo (hotfix)).ToList();
            else
                UNIFIHotFixes = new List<HotfixInfo>();
        }

        /// <summary>
        /// Builds a new element from the current property values on every call. A null string
        /// property becomes an empty child element, since null content adds nothing, and
        /// BuildFromXml later reads that back as an empty string. The exception is dateTime, whose
        /// setter turns empty back into null.
        /// </summary>
        private XElement BuildXml()
        {
            XNamespace ns = Constants.DeploymentXmlNamespace;
            // Each update list is written as a wrapper element that holds every item's own ToXml
            // output. BuildFromXml expects those items to be update and hotfixRelease elements in
            // the deployment namespace.
            var doc = new XElement(ns + DEVICE_ELEMENT,
                
                ComputerName == null ? null : new XAttribute(NAME_ATTRIBUTE, ComputerName),
                new XAttribute(DEVICEID_ATTRIBUTE, DeviceID_String),
                new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                new XElement(ns + ARCHITECTURE_ELEMENT, Architecture),
                new XElement(ns + CPU_ELEMENT, Cpu),
                new XElement(ns + CPUCLOCKSPEED_ELEMENT, CpuClockSpeed),
                new XElement(ns + CPUCORECOUNT_ELEMENT, CpuCoreCount),
                new XElement(ns + DATETIME_ELEMENT, DateTime_string),
                new XElement(ns + DESCRIPTION_ELEMENT, Description),
                new XElement(ns + DEVICETYPEID_ELEMENT, DeviceTypeID_String),
                new XElement(ns + DOMAINNAME_ELEMENT, DomainName),
                new XElement(ns + EVERESTVERSION_ELEMENT, EverestVersion),
                new XElement(ns + MACADDRESSES_ELEMENT, MacAddresses),
                new XElement(ns + MACHINEMANUFACTURER_ELEMENT, MachineManufacturer),
                new XElement(ns + MACHINEMODEL_ELEMENT, MachineModel),
                new XElement(ns + NETWORKMODELNUMBER_ELEMENT, NetworkModelNumber),
                new XElement(ns + OSSERVICEPACKS_ELEMENT, OSServicePacks),
                new XElement(ns + OSVERSION_ELEMENT, OSVersion),
                new XElement(ns + PHYSICALMEMORY_ELEMENT, PhysicalMemory),
                new XElement(ns + SERIALNUMBER_ELEMENT, SerialNumber),
                new XElement(ns + TIMEZONE_ELEMENT, TimeZone),
                
                new XElement(ns + WINDOWSUPDATES_ELEMENT, WindowsUpdates.Select(update => update.ToXml())),
                new XElement(ns + UNIFIHOTFIXES_ELEMENT, UNIFIHotFixes.Select(hotfix => hotfix.ToXml()))
                );

            return doc;
            
        }

        /// <summary>
        /// Gets an XML representation of the Device.
        /// </summary>
        public XElement ToXml()
        {
            // A fresh element is returned each time, so later property changes do not show up in
            // an element already handed out.
            return BuildXml();
        }

        /// <summary>
        /// Does the same work as FromString and accepts the same shapes as the XElement
        /// constructor.
        /// </summary>
        public void FromXml(string xml)
        {
            XElement node = XElement.Parse(xml);
            BuildFromXml(node);
        }

        public override string ToString()
        {
            // XElement.ToString produces indented XML text of the freshly built element.
            return BuildXml().ToString();
        }

        /// <summary>
        /// This reuses the current object: every field that BuildFromXml handles is overwritten, so
        /// a value missing from the fragment becomes null or its default instead of being kept.
        /// </summary>
        public void FromString(string fragment)
        {
            BuildFromXml(XElement.Parse(fragment));
        }
    }
}
