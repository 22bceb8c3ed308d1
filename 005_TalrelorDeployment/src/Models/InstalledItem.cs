/*
 * Describes one installed product, with its device type, display name, install type and name,
 * weight, MSI identifier and a map of named install paths. It converts to and from an
 * InstalledItem element whose fields are child elements in the deployment namespace. Both the
 * XElement constructor and FromXml go through BuildFromXml, which accepts either the InstalledItem
 * element or a parent containing it. ToXml goes through BuildXml. InstallPaths is created lazily,
 * so it is never null when read or serialized.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

#endregion

namespace Talrelor.Deployment.Models
{
    public class InstalledItem
    {


        #region Element and attribute definitions

        readonly XName INSTALLEDITEM_ELEMENT = Constants.DeploymentXmlNamespace + "InstalledItem";
        readonly XName DEVICETYPEID_ELEMENT = Constants.DeploymentXmlNamespace + "DeviceTypeId";
        readonly XName DISPLAYNAME_ELEMENT = Constants.DeploymentXmlNamespace + "DisplayName";
        readonly XName INSTALLTYPE_ELEMENT = Constants.DeploymentXmlNamespace + "InstallType";
        readonly XName INSTALLNAME_ELEMENT = Constants.DeploymentXmlNamespace + "InstallName";
        readonly XName INSTALLWEIGHT_ELEMENT = Constants.DeploymentXmlNamespace + "InstallWeight";
        readonly XName MSIID_ELEMENT = Constants.DeploymentXmlNamespace + "MsiId";
        readonly XName INSTALLPATHS_ELEMENT = Constants.DeploymentXmlNamespace + "InstallPaths";

        private const int XmlObjectVersion = 1;

        #endregion

        public static readonly string DefaultPath = "Default";

        private int XmlVersion { get; set; }

        public InstalledItem()
        {
            XmlVersion = XmlObjectVersion;
        }

        /// <summary>
        /// Construct from appropriately formatted xml
        /// Root node should be 'installedItem'
        /// </summary>
        /// <param name="xml"></param>
        public InstalledItem(XElement xml)
        {
            BuildFromXml(xml);
        }

        private void BuildFromXml(XElement xml)
        {
            this.XmlVersion = (int?)(xml.Element(INSTALLEDITEM_ELEMENT) ?? xml).Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            var installedItem = xml.Element(INSTALLEDITEM_ELEMENT) ?? xml;
            
            // A missing child element casts to null for these string fields.
            DeviceTypeId = (string)installedItem.Element(DEVICETYPEID_ELEMENT);
            DisplayName = (string)installedItem.Element(DISPLAYNAME_ELEMENT);
            string installType = (string)installedItem.Element(INSTALLTYPE_ELEMENT);
            // A missing InstallType element makes Enum.Parse throw ArgumentNullException, a
            // subclass of ArgumentException, and text that is not an enum name throws
            // ArgumentException; both land in the catch. For example, if InstallType holds "Tools"
            // and that is not an enum member, InstallName becomes "Tools", InstallType becomes
            // Base, and any InstallName element is ignored.
            try
            {
                InstallType = (Interfaces.InstallType)Enum.Parse(typeof(Interfaces.InstallType), installType);
                InstallName = (string)installedItem.Element(INSTALLNAME_ELEMENT);
            }
            catch (ArgumentException) // Handle serialized XML that once lacks a InstallName element
            {
                InstallName = installType;
                InstallType = Interfaces.InstallType.Base;
            }
            
            // A missing InstallWeight gives 0; text that is not an integer makes the cast throw
            // FormatException.
            InstallWeight = (int?)installedItem.Element(INSTALLWEIGHT_ELEMENT) ?? 0;
            MsiId = (string)installedItem.Element(MSIID_ELEMENT);

            // Without an InstallPaths element the existing map is kept. Every descendant, not only
            // direct children, becomes an entry keyed by its local name, and a repeated local name
            // makes ToDictionary throw ArgumentException.
            var installPaths = installedItem.Element(INSTALLPATHS_ELEMENT);
            if(installPaths != null)
                InstallPaths = installPaths.Descendants().ToDictionary(e => e.Name.LocalName, e => e.Value);
        }

        public XElement ToXml()
        {
            return BuildXml();
        }

        public void FromXml(XElement fragment)
        {
            BuildFromXml(fragment);
        }

        /// <summary>
        /// Serialize this object model to xml.
        /// </summary>
        /// <returns></returns>
        private XElement BuildXml()
        {
            // Each InstallPaths key becomes an element name in the deployment namespace, so keys
            // must be valid XML names; for example an entry Default mapped to "bin" is written as
            // a Default child holding bin.
            var xml = new XElement(INSTALLEDITEM_ELEMENT,
                                   new XAttribute(Constants.DeploymentObjectXmlVersion, this.XmlVersion),
                                   new XElement(DEVICETYPEID_ELEMENT, this.DeviceTypeId),
                                   new XElement(DISPLAYNAME_ELEMENT, this.DisplayName),
                                   new XElement(INSTALLTYPE_ELEMENT, this.InstallType),
                                   new XElement(INSTALLNAME_ELEMENT, this.InstallName),
                                   new XElement(INSTALLWEIGHT_ELEMENT, this.InstallWeight),
                                   new XElement(MSIID_ELEMENT, this.MsiId),
                                   new XElement(INSTALLPATHS_ELEMENT, this.InstallPaths.Select(kv => new XElement(Constants.DeploymentXmlNamespace + kv.Key, kv.Value))));
            return xml;
        }

        public string DeviceTypeId { get; set; }
        public string DisplayName { get; set; }
        public Interfaces.InstallType InstallType { get; set; }
        public string InstallName { get; set; }
        public int InstallWeight { get; set; }
        public string MsiId { get; set; }
        public string NettcpPort { get; set; }

        /// <summary>
        /// Reading a null backing field creates and stores an empty dictionary, so assigning null
        /// resets the map to empty on the next read.
        /// </summary>
        public Dictionary<string, string> InstallPaths
        {
            get
            {
                return _installPaths ?? (_installPaths = new Dictionary<string, string>());
            }
            set
            {
                _installPaths = value;
            }
        }

        private Dictionary<string, string> _installPaths;
    }
}
