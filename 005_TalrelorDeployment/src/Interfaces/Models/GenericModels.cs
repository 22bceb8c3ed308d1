/*
 * Data contracts and XML-mapped classes for driver records on each device with any upgrade target,
 * install results and installed versions. InstrumentDriverInfo, UpgradeDeviceDrivers and
 * InstallationSummary travel over WCF through DataContractSerializer. FeatureReleaseInfo and
 * InstalledVersionSummary have no contract attributes; they map themselves to and from LINQ to XML
 * elements. Both XML classes follow one scheme: a version attribute on the root element, element
 * names built once per instance from Constants.DeploymentXmlNamespace, and a reader that accepts
 * either the root element or a parent that holds it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces.Models
{
    [DataContract ]
    public class InstrumentDriverInfo
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Version {get; set;}

        /// <summary>
        /// This property has no DataMember, so it is never serialized; a deserialized copy always
        /// has it null.
        /// </summary>
        internal string FileName { get; set; }

        [DataMember]
        public bool FoundInRegistry { get; set; }

        [DataMember]
        public Guid MsiProductCode { get; set; }
        
        [DataMember]
        public Guid MsiUpgradeCode { get; set; }

        [DataMember]
        public Guid PackageRootID { get; set; }

        [DataMember]
        public Guid PackageID { get; set; }

        [DataMember]
        public string PackageVersion { get; set; }

        [DataMember]
        public string PackageName { get; set; }

        [DataMember]
        public Guid DeviceID { get; set; }

        /// <summary>
        /// UpgradeToPackage and UpgradeToVersion are set as a pair; left unset, they hold
        /// Guid.Empty and null.
        /// </summary>
        [DataMember]
        public Guid UpgradeToPackage { get; set; }

        [DataMember]
        public string UpgradeToVersion { get; set; }

        [DataMember]
        public string ModelID { get; set; }

        /// <summary>
        /// No constructor initializes this list, so it is null unless the sender set it or the
        /// message carries it.
        /// </summary>
        [DataMember]
        public List<string> FirmwareIDs { get; set; }
    }

    [DataContract]
    public class UpgradeDeviceDrivers
    {
        /// <summary>
        /// The constructor starts Drivers empty so a caller can add to it directly.
        /// DataContractSerializer does not run constructors, so on the receiving side the list is
        /// whatever the message held.
        /// </summary>
        public UpgradeDeviceDrivers()
        {
            Drivers = new List<InstrumentDriverInfo>();
        }
        
        [DataMember]
        public Guid DeviceID { get; set; }

        [DataMember]
        public List<InstrumentDriverInfo> Drivers { get; set; }
    }
}

namespace Talrelor.Deployment.Models
{
    public class FeatureReleaseInfo
    {
        #region XML

        /// <summary>
        /// New instances write XmlObjectVersion. XmlVersion holds the version actually read, so a
        /// fragment stamped 2 is written back as 2, and a fragment without the attribute counts as
        /// version 1.
        /// </summary>
        private const int XmlObjectVersion = 1;
        private int XmlVersion { get; set; }

        /// <summary>
        /// Element names are case-sensitive: this root is featureRelease, which is distinct from
        /// the FeatureRelease child that InstalledVersionSummary writes.
        /// </summary>
        private readonly System.Xml.Linq.XName FEATURERELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "featureRelease";
        private readonly System.Xml.Linq.XName FEATURERELEASEVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "featureReleaseVersion";
        private readonly System.Xml.Linq.XName FEATURERELEASEID_ELEMENT = Constants.DeploymentXmlNamespace + "featureReleaseID";

        #endregion

        public string FeatureReleaseVersion { get; set; }
        
        public string FeatureReleaseID { get; set; }

        public FeatureReleaseInfo()
        {
            XmlVersion = XmlObjectVersion;
        }

        public FeatureReleaseInfo(System.Xml.Linq.XElement fragment)
        {
            BuildFromXml(fragment);
        }

        private void BuildFromXml(System.Xml.Linq.XElement fragment)
        {
            XmlVersion = (int?)(fragment.Element(FEATURERELEASE_ELEMENT) ?? fragment).Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            // Element searches direct children only. Passing a parent that wraps featureRelease
            // reads inside that child. Passing featureRelease itself, which has no such child,
            // falls back to using the fragment as the context.
            var xmlContext = fragment.Element(FEATURERELEASE_ELEMENT) ?? fragment;

            // The explicit string casts return null for a missing child instead of throwing, so
            // absent fields stay null.
            FeatureReleaseVersion = (string)xmlContext.Element(FEATURERELEASEVERSION_ELEMENT);
            FeatureReleaseID = (string)xmlContext.Element(FEATURERELEASEID_ELEMENT);
        }

        public void FromXml(System.Xml.Linq.XElement xml)
        {
            BuildFromXml(xml);
        }

        public System.Xml.Linq.XElement ToXml()
        {
            return BuildXml();
        }

        private System.Xml.Linq.XElement BuildXml()
        {
            // A null property becomes an empty element, and reading that element back yields an
            // empty string, so a null FeatureReleaseID comes back as "" rather than null.
            return new System.Xml.Linq.XElement(FEATURERELEASE_ELEMENT,
                new System.Xml.Linq.XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion), 
                new System.Xml.Linq.XElement(FEATURERELEASEVERSION_ELEMENT, FeatureReleaseVersion), 
                new System.Xml.Linq.XElement(FEATURERELEASEID_ELEMENT, FeatureReleaseID)
            );
        }
    }

    [DataContract]
    public class InstallationSummary
    {
        [DataMember]
        public Guid DeviceId { get; set; }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public string InstallationInfo { get; set; }

        [DataMember]
        public Dictionary<string, string> MsiProperties { get; set; }

        [DataMember]
        public Guid MsiProductCode { get; set; }

        [DataMember]
        public Guid PackageId { get; set; }

        [DataMember]
        public string PackageName { get; set; }

        [DataMember]
        public Guid PackageRootId { get; set; }

        [DataMember]
        public string PackageVersion { get; set; }

        [DataMember]
        public Deployment.Interfaces.InstallStatus Status { get; set; }

        [DataMember]
        public List<string> InstallPaths { get; set; }

        /// <summary>
        /// DataContractSerializer includes non-public members marked DataMember, so this internal
        /// flag is serialized even though code in other assemblies cannot read it.
        /// </summary>
        [DataMember]
        internal bool IsUpgrade { get; set; }
    }

    public class InstalledVersionSummary
    {
        #region XML

        private const int XmlObjectVersion = 1;
        private int XmlVersion { get; set; }

        private readonly System.Xml.Linq.XName INSTALLEDVERSIONSUMMARY_ELEMENT = Constants.DeploymentXmlNamespace + "InstalledVersionSummary";
        private readonly System.Xml.Linq.XName PRODUCTVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "ProductVersion";
        private readonly System.Xml.Linq.XName FEATURERELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "FeatureRelease";
        private readonly System.Xml.Linq.XName SERVICERELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "ServiceRelease";
        private readonly System.Xml.Linq.XName BUILDNUMBER_ELEMENT = Constants.DeploymentXmlNamespace + "BuildNumber";

        #endregion        
        /// <summary>
        /// Main software version.
        /// </summary>
        public string ProductVersion { get; set; }
        /// <summary>
        /// Feature release version of installed software.
        /// </summary>
        public string FeatureRelease { get; set; }
        /// <summary>
        /// Service release version.
        /// </summary>
        public string ServiceRelease { get; set; }
        /// <summary>
        /// Build Number of installed software.
        /// </summary>
        public string BuildNumber { get; set; }

        public InstalledVersionSummary()
        {
            XmlVersion = XmlObjectVersion;
        }

        public InstalledVersionSummary(System.Xml.Linq.XElement xml)
        {
            BuildFromXml(xml);
        }

        private void BuildFromXml(System.Xml.Linq.XElement xml)
        {
            // Versioning and wrapper handling match FeatureReleaseInfo: a missing attribute means
            // version 1, and either the InstalledVersionSummary element or its parent may be
            // passed.
            XmlVersion = (int?)(xml.Element(INSTALLEDVERSIONSUMMARY_ELEMENT) ?? xml).Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            var xmlContext = xml.Element(INSTALLEDVERSIONSUMMARY_ELEMENT) ?? xml;

            ProductVersion = (string)xmlContext.Element(PRODUCTVERSION_ELEMENT);
            FeatureRelease = (string)xmlContext.Element(FEATURERELEASE_ELEMENT);
            ServiceRelease = (string)xmlContext.Element(SERVICERELEASE_ELEMENT);
            BuildNumber = (string)xmlContext.Element(BUILDNUMBER_ELEMENT);
        }

        public System.Xml.Linq.XElement ToXml()
        {
            return BuildXml();
        }

        public void FromXml(System.Xml.Linq.XElement fragment)
        {
            BuildFromXml(fragment);
        }

        /// <summary>
        /// All four children are always written, even when empty, so a reader always finds each
        /// element; a null property comes back as an empty string.
        /// </summary>
        private System.Xml.Linq.XElement BuildXml()
        {
            return new System.Xml.Linq.XElement(INSTALLEDVERSIONSUMMARY_ELEMENT,
                new System.Xml.Linq.XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                new System.Xml.Linq.XElement(PRODUCTVERSION_ELEMENT, ProductVersion),
                new System.Xml.Linq.XElement(FEATURERELEASE_ELEMENT, FeatureRelease),
                new System.Xml.Linq.XElement(SERVICERELEASE_ELEMENT, ServiceRelease),
                new System.Xml.Linq.XElement(BUILDNUMBER_ELEMENT, BuildNumber)
            );
        }
    }
}
