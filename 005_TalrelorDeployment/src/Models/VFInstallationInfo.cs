/*
 * Aggregates one machine's installation details, namely database info, device metadata and a list
 * of control-software entries, and converts them to and from an installationInfo element in the
 * deployment namespace. Parsing hands the same installationInfo element to VFDatabaseInfo,
 * DeviceMetaData and each VFIcsInfo so each reads its own part. Saving collects their ToXml output
 * under a new root. IcsList is non-null after either constructor or any read, but only reading
 * sets DatabaseInfo and DeviceInfo, so an object made with the parameterless constructor needs
 * both assigned before ToXml or ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Talrelor.Deployment.Models
{
    public class VFInstallationInfo
    {
        private const int XmlObjectVersion = 1;
        #region Element and attribute definitions

        readonly XName INSTALLATIONINFO_ELEMENT = Constants.DeploymentXmlNamespace + "installationInfo";
        readonly XName ICSLIST_ELEMENT = Constants.DeploymentXmlNamespace + "icsList";
        readonly XName ICS_ELEMENT = Constants.DeploymentXmlNamespace + "ics";

        #endregion

        private int XmlVersion { get; set; }

        public VFInstallationInfo()
        {
            XmlVersion = XmlObjectVersion;

            // Just in case someone tries to save the object before we read BuildFromXml,
            // avoid a null reference by intializing IcsList here.
            IcsList = new List<VFIcsInfo>();
        }

        public VFInstallationInfo(XElement xml)
        {

            // Just in case service XML does not contain ICS list,
            // avoid a null reference by intializing IcsList here.
            IcsList = new List<VFIcsInfo>();
            BuildFromXml(xml);
        }

        public VFDatabaseInfo DatabaseInfo { get; set; }
        public DeviceMetaData DeviceInfo { get; set; }
        public List<VFIcsInfo> IcsList { get; set; }

        /// <summary>
        /// Build an ICSList from the fragment Xml    
        /// </summary>
        /// <param name="vfDoc"></param>
        private void BuildFromXml(XElement vfDoc)
        {
            // if present the XML will have a top level 'installationInfo' element within the
            // namespace
            // other items in the Xml can be the databaseInfo, servers and ICS list to be built.
            var installationInfo = vfDoc.Element(INSTALLATIONINFO_ELEMENT);

            // if not present, assume whole fragment is installationInfo fragment
            if (installationInfo == null)
                installationInfo = vfDoc;
            
            // The version attribute is read from the resolved installationInfo element, whether it
            // was a child of the input or the input itself, and defaults to XmlObjectVersion.
            this.XmlVersion = (int?)installationInfo.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            // Both are rebuilt on every read, replacing any earlier objects; each constructor
            // receives the whole installationInfo element rather than a dedicated child.
            DatabaseInfo = new VFDatabaseInfo(installationInfo);
            DeviceInfo = new DeviceMetaData(installationInfo);
            
            var icsList = installationInfo.Element(ICSLIST_ELEMENT);

            // Each ics child goes to VFIcsInfo, whose own lookup falls back to the element itself
            // when it holds no nested ics child. An absent or childless icsList resets the list to
            // empty, so a later save still writes an empty icsList element.
            if (icsList != null && icsList.HasElements)
                IcsList = icsList.Elements(ICS_ELEMENT)
                    .Select(ics => new VFIcsInfo(ics)).ToList();
            else
                IcsList = new List<VFIcsInfo>();
            
        }
        
        private XElement BuildXml()
        {
            // DatabaseInfo and DeviceInfo are dereferenced directly here, so a null in either
            // throws NullReferenceException during serialization.
            var xml = new XElement(INSTALLATIONINFO_ELEMENT,
                                   new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                                   DatabaseInfo.ToXml(),
                                   DeviceInfo.ToXml(),
                                   new XElement(ICSLIST_ELEMENT, IcsList.Select(ics => ics.ToXml())));
                                   
            return xml;
        }

        public XElement ToXml()
        {
                                    return BuildXml();
        }
        
        /// <summary>
        /// Map the supplied xml into an ICSList
        /// </summary>
        /// <param name="xml"></param>
        public void FromXml(String xml)
        {
            var installationInfoFragment = XElement.Parse(xml);
            BuildFromXml(installationInfoFragment);
        }
        
        /// <summary>
        /// Friendly display override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Returns the full serialized XML, so it needs the same non-null members as ToXml and
            // rebuilds the tree on each call.
            return BuildXml().ToString();
        }
    }
}
