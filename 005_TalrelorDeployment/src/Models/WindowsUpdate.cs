/*
 * Holds one Windows update record (date, title, identity GUID and revision) and converts it to and
 * from the deployment XML namespace with LINQ to XML, while its attributes also let WCF and
 * XmlSerializer carry it. Date and UpdateIdentity are stored as typed values but travel through
 * the string properties Date_string and UpdateIdentity_String, and both the hand-written reader
 * and writer go through those same string properties. BuildFromXml and BuildXml use the same
 * element names, so ToXml output fed back to FromXml restores the record, except that a null Title
 * comes back as an empty string.
 */
using System;
using System.Xml.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Talrelor.Lib;

namespace Talrelor.Deployment.Models
{
    [DataContract]
    [XmlRoot("update", Namespace = "urn:www.talrelor.com/deployment")]
    public class WindowsUpdate
    {

        private const string UPDATE_ELEMENT = "update";
        private const string DATE_ELEMENT = "date";
        private const string TITLE_ELEMENT = "title";
        private const string ID_ELEMENT = "id";
        private const string REV_ELEMENT = "rev";

        /// <summary>
        /// New objects are stamped with this version, while m_xmlVersion keeps whatever version
        /// attribute was read; BuildXml writes that stored value back, so a fragment read with
        /// another version is written out with the same version.
        /// </summary>
        private const int XmlObjectVersion = 1;
        private int m_xmlVersion;
        private int XmlVersion
        {
            get { return m_xmlVersion; }
            set { m_xmlVersion = value; }
        }

        public WindowsUpdate()
        {
            this.XmlVersion = XmlObjectVersion;
        }

        public WindowsUpdate(XElement fragment)
        {
            this.BuildFromXml(fragment);
        }

        /// <summary>
        /// For WCF data contract serialization purposes
        /// </summary>
        [DataMember(Name = DATE_ELEMENT)]
        [XmlElement(DATE_ELEMENT)]
        public string Date_string
        {
            // A null Date is sent as no value, and setting a null or empty string clears Date
            // instead of parsing it.
            get { return this.Date == null ? null : this.Date.ToString(); }
            set { this.Date = String.IsNullOrEmpty(value) ? null : SelralinDateTime.FromString(value); }
        }

        /// <summary>
        /// The update date
        /// </summary>
        [XmlIgnore]
        public SelralinDateTime Date { get; set; }

        /// <summary>
        /// The update title
        /// </summary>
        [XmlElement(TITLE_ELEMENT)]
        [DataMember(Name = TITLE_ELEMENT)]
        public string Title { get; set; }

        /// <summary>
        /// The update GUID
        /// </summary>
        [XmlIgnore]
        public Guid UpdateIdentity { get; set; }

        /// <summary>
        /// The update GUID in String form - For WCF data contract serialization purposes
        /// </summary>
        [DataMember(Name = ID_ELEMENT)]
        [XmlElement(ID_ELEMENT)]
        public string UpdateIdentity_String
        {
            get { return SelralinGuid.ToString(this.UpdateIdentity); }
            // A null or empty id becomes Guid.Empty; any other text must be in a format new Guid
            // accepts, or a FormatException is thrown.
            set { UpdateIdentity = String.IsNullOrEmpty(value) ? Guid.Empty : new Guid(value); }
        }

        /// <summary>
        /// The update revision number
        /// </summary>
        [XmlElement(REV_ELEMENT)]
        [DataMember(Name = REV_ELEMENT)]
        public int UpdateRevision { get; set; }

        private void BuildFromXml(XElement fragment)
        {

            XNamespace ns = Constants.DeploymentXmlNamespace;

            // A missing version attribute falls back to XmlObjectVersion (1); a present but
            // non-numeric one throws a FormatException from the int? conversion.
            XmlVersion = (int?)fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            // A missing element casts to a null string, so Date stays null, Title stays null and
            // UpdateIdentity becomes Guid.Empty; a missing rev element gives 0.
            this.Date_string = (string)fragment.Element(ns + DATE_ELEMENT);
            this.Title = (string)fragment.Element(ns + TITLE_ELEMENT);
            this.UpdateIdentity_String = (string)fragment.Element(ns + ID_ELEMENT);
            this.UpdateRevision = (int?)fragment.Element(ns + REV_ELEMENT) ?? 0;
        }

        private XElement BuildXml()
        {
            XNamespace ns = Constants.DeploymentXmlNamespace;

            XElement e = new XElement(
                ns + UPDATE_ELEMENT,
                new XAttribute(Constants.DeploymentObjectXmlVersion, this.XmlVersion),
                new XElement(ns + DATE_ELEMENT, this.Date_string),
                new XElement(ns + TITLE_ELEMENT, this.Title),
                new XElement(ns + ID_ELEMENT, this.UpdateIdentity_String),
                new XElement(ns + REV_ELEMENT, this.UpdateRevision)
                );

            return e;
        }

        public XElement ToXml()
        {
            return BuildXml();
        }

        /// <summary>
        /// Parses the whole string and hands its root to BuildFromXml; the root's name isn't
        /// checked, only its child elements in the deployment namespace are read, and malformed
        /// text throws an XmlException.
        /// </summary>
        public void FromXml(string xml)
        {
            XElement e = XElement.Parse(xml);
            BuildFromXml(e);
        }

        /// <summary>
        /// Returns an XML representation of this object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return BuildXml().ToString();
        }

    }
}
