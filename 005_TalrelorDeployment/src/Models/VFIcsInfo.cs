/*
 * Holds the name and version of one control-software entry and maps it to and from a namespaced
 * ics element whose two values are plain attributes. BuildFromXml accepts either the ics element
 * itself or a parent that contains one, and BuildXml writes the element back.
 */
using System.Xml.Linq;
using System;
namespace Talrelor.Deployment.Models
{
    public class VFIcsInfo
    {
        #region Element and attribute definitions

        readonly XName ICS_ELEMENT = Constants.DeploymentXmlNamespace + "ics";

        private const string VERSION_ATTRIBUTE = "version";
        private const string NAME_ATTRIBUTE = "name";
        private const int XmlObjectVersion = 1;

        #endregion

        private int XmlVersion { get; set; }

        public VFIcsInfo()
        {
            XmlVersion = XmlObjectVersion;
        }

        public VFIcsInfo(XElement fragment)
        {
            BuildFromXml(fragment);
        }

        public string Name { get; set; }
        public string Version { get; set; }

        private void BuildFromXml(XElement fragment)
        {
                var ics = fragment.Element(ICS_ELEMENT) ?? fragment;
                this.XmlVersion = (int?)ics.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
                // SafeGetAttribute returns null for a missing attribute instead of throwing, so
                // absent values arrive as null.
                Version = SafeGetAttribute(ics, VERSION_ATTRIBUTE);
                Name = SafeGetAttribute(ics, NAME_ATTRIBUTE);
        }

        private String SafeGetAttribute(XElement fragment, XName attributeName)
        {
            var attribute = fragment.Attribute(attributeName);
            return (attribute != null) ? attribute.Value : null;
        }

        private XElement BuildXml()
        {
            // A null Version or Name is written as an empty string, so after a save and reload it
            // comes back as "" rather than null.
            var xml = new XElement(ICS_ELEMENT,
                                       new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                                       new XAttribute(VERSION_ATTRIBUTE, Version ?? ""),
                                       new XAttribute(NAME_ATTRIBUTE, Name ?? ""));
            return xml;
        }

        public XElement ToXml()
        {
                                return BuildXml();
        }

        public void FromXml(String xml)
        {
            var d = XElement.Parse(xml);

            BuildFromXml(d);
        }
    }
}
