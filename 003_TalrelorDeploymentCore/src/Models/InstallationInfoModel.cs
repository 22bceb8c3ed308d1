/*
 * Holds what is installed on one unit (installed items, hotfixes, service and feature releases,
 * summaries and identifying strings) and turns it into an installData XML document and back. The
 * string constructor decrypts its input when it does not look like plain XML, parses it and hands
 * it to BuildFromXml. FromXml uses the same path on an existing object. ToXml writes the same
 * element names that BuildFromXml reads, so a document written by one instance loads into another.
 * Datafile separately carries size figures for one data file and derives overhead and usable space
 * from them.
 */
namespace Talrelor.Deployment.Core.Models
{
    #region Includes

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Talrelor.Deployment.Models;
    using Talrelor.Lib;
    using Talrelor.Lib.Logging;
    using Talrelor.Deployment.Core;

    #endregion Includes

    /// <summary>
    /// Every list starts empty in both constructors, so callers can enumerate the lists without
    /// null checks unless they assign null themselves.
    /// </summary>
    public class InstallationInfoModel
    {
        /// <summary>
        /// CONSTRUCTOR for default object.
        /// </summary>
        public InstallationInfoModel()
        {
            XmlVersion = InstallationInfoModel.XmlObjectVersion;
            Version = string.Empty;
            VersionComment = string.Empty;
            InstalledItems = new List<InstalledItem>();
            Hotfixes = new List<HotfixInfo>();
            ServiceReleases = new List<ServiceReleaseInfo>();
			FeatureReleases = new List<FeatureReleaseInfo>();
            ReleaseNote = string.Empty;
            InstalledVersionSummarys = new List<InstalledVersionSummary>();
        }

        /// <summary>
        /// CONSTRUCTOR to build new object from existing plain or encoded string
        /// </summary>
        /// <param name="xml"></param>
        public InstallationInfoModel(string xml)
        {
            // Null or empty input counts as plain text, so it is never passed to Decrypt and the
            // object keeps its empty defaults.
            if (!IsPlainText(xml))
                xml = Talrelor.Lib.Crypto.Decrypt(xml);
            XmlVersion = InstallationInfoModel.XmlObjectVersion;
            Version = string.Empty;
            VersionComment = string.Empty;
            InstalledItems = new List<InstalledItem>();
            Hotfixes = new List<HotfixInfo>();
            ServiceReleases = new List<ServiceReleaseInfo>();
			FeatureReleases = new List<FeatureReleaseInfo>();
            ReleaseNote = string.Empty;
            InstalledVersionSummarys = new List<InstalledVersionSummary>();
            // XDocument.Parse throws on malformed XML, so any text that fails decryption or is not
            // well formed surfaces as an exception from this constructor.
            if (!string.IsNullOrEmpty(xml))
            {
                XDocument doc = XDocument.Parse(xml);
                BuildFromXml(doc);
            }
        }

        #region Version Label Attributes
        private const string VERSION_ATTRIBUTE = "version";
        private const string VERSION_COMMENT_ATTRIBUTE = "versionComment";
        #endregion Version Label Attributes

        public string DeviceId { get; set; }

        /// <summary>
        /// Specifies FEATURE Releases that are installed
        /// </summary>
        public List<FeatureReleaseInfo> FeatureReleases { get; set; }

        /// <summary>
        /// Hotfixes which are installed on the unit
        /// </summary>
        public List<HotfixInfo> Hotfixes { get; set; }
        /// <summary>
        /// List of FEATURES which are installed on the unit
        /// </summary>
        public List<InstalledItem> InstalledItems { get; set; }

        /// <summary>
        /// SP Summary
        /// </summary>
        public List<InstalledVersionSummary> InstalledVersionSummarys { get; set; }

        public string ReleaseNote { get; set; }

        public string SerialNumber { get; set; }

        public string ServicePrefix { get; set; }

        public List<ServiceReleaseInfo> ServiceReleases { get; set; }

        private readonly XName DEVICEID_ELEMENT = Constants.DeploymentXmlNamespace + "deviceId";
        private readonly XName FEATURERELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "featureRelease";
        private readonly XName FEATURERELEASES_ELEMENT = Constants.DeploymentXmlNamespace + "featureReleases";
        private readonly XName HOTFIXRELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "hotfixRelease";
        private readonly XName HOTFIXRELEASES_ELEMENT = Constants.DeploymentXmlNamespace + "hotfixReleases";
        // Element Names
        private readonly XName INSTALLDATA_ELEMENT = Constants.DeploymentXmlNamespace + "installData";
        private readonly XName INSTALLEDITEM_ELEMENT = Constants.DeploymentXmlNamespace + "InstalledItem";
        private readonly XName INSTALLEDITEMS_ELEMENT = Constants.DeploymentXmlNamespace + "installedItems";
        private readonly XName INSTALLEDVERSIONSUMMARY_ELEMENT = Constants.DeploymentXmlNamespace + "InstalledVersionSummary";
        private readonly XName INSTALLEDVERSIONSUMMARYS_ELEMENT = Constants.DeploymentXmlNamespace + "InstalledVersionSummarys";
        private readonly XName RELEASENOTE_ELEMENT = Constants.DeploymentXmlNamespace + "ReleaseNote";
        private readonly XName SERIALNUMBER_ELEMENT = Constants.DeploymentXmlNamespace + "serialNumber";
        private readonly XName SERVICEPREFIX_ELEMENT = Constants.DeploymentXmlNamespace + "servicePrefix";
        private readonly XName SERVICERELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "serviceRelease";
        private readonly XName SERVICERELEASES_ELEMENT = Constants.DeploymentXmlNamespace + "serviceReleases";

        /// <summary>
        /// Written into the root's object-version attribute by ToXml; BuildFromXml falls back to
        /// this value when a document has no such attribute.
        /// </summary>
        private const int XmlObjectVersion = 1;
        private int XmlVersion { get; set; }

        public string Version { get; set; }

        public string VersionComment { get; set; }

        /// <summary>
        /// Loads into the current instance: scalar properties are overwritten, but each list is
        /// replaced only when its section has child elements, so an empty or absent section keeps
        /// the list's previous contents.
        /// </summary>
        public void FromXml(XDocument fragment)
        {
            BuildFromXml(fragment);
        }

        /// <summary>
        /// Version and VersionComment must not be null here, because XAttribute rejects a null
        /// value; null scalar elements such as DeviceId are written as empty elements instead.
        /// </summary>
        public XDocument ToXml()
        {
            // The child order here does not matter for reading back, since BuildFromXml looks up
            // every section by name.
            XDocument result = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(INSTALLDATA_ELEMENT,
                    new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                    new XAttribute(VERSION_ATTRIBUTE, Version),
                    new XAttribute(VERSION_COMMENT_ATTRIBUTE, VersionComment),
                    new XElement(DEVICEID_ELEMENT, DeviceId),
                    new XElement(INSTALLEDITEMS_ELEMENT, from item in InstalledItems
                                                         select item.ToXml()),
                    new XElement(HOTFIXRELEASES_ELEMENT, from hotfix in Hotfixes
                                                         select hotfix.ToXml()),
                    new XElement(SERVICERELEASES_ELEMENT, from serviceRelease in ServiceReleases
                                                          select serviceRelease.ToXml()),
                    new XElement(FEATURERELEASES_ELEMENT, from featureRelease in FeatureReleases
                                                          select featureRelease.ToXml()),
                    new XElement(SERIALNUMBER_ELEMENT, SerialNumber),
                    new XElement(SERVICEPREFIX_ELEMENT, ServicePrefix),
                    new XElement(RELEASENOTE_ELEMENT, ReleaseNote),
                    new XElement(INSTALLEDVERSIONSUMMARY_ELEMENT, from installedVerSummary in InstalledVersionSummarys
                                                                  select installedVerSummary.ToXml())
                    )
                );

            return result;
        }

        /// <summary>
        /// Shared by the string constructor and FromXml; reads attributes first, then scalar
        /// elements, then each list section.
        /// </summary>
        private void BuildFromXml(XDocument doc)
        {
            // Falls back to the document's root when no top-level installData element in the
            // deployment namespace exists, so a document with a different root name is still read
            // from its root.
            XElement root = doc.Element(INSTALLDATA_ELEMENT) ?? doc.Root;

            // The nullable cast yields null for a missing attribute, which the null-coalescing
            // operator turns into 1; a present but non-numeric value throws FormatException.
            XmlVersion = (int?)root.Attribute(Constants.DeploymentObjectXmlVersion) ?? InstallationInfoModel.XmlObjectVersion;

            Version = SafeGetAttribute(root, VERSION_ATTRIBUTE);
            VersionComment = SafeGetAttribute(root, VERSION_COMMENT_ATTRIBUTE);
            // The explicit string conversion of a missing element gives null, so DeviceId,
            // SerialNumber and ServicePrefix become null rather than empty when their elements are
            // absent.
            DeviceId = (string)root.Element(DEVICEID_ELEMENT);
            SerialNumber = (string)root.Element(SERIALNUMBER_ELEMENT);
            ServicePrefix = (string)root.Element(SERVICEPREFIX_ELEMENT);

            // Only children named InstalledItem are taken; other child elements in the section are
            // ignored, and a section with children but none of that name yields an empty list.
            XElement installedItemsSection = root.Element(INSTALLEDITEMS_ELEMENT);
            if (installedItemsSection != null && installedItemsSection.HasElements)
                InstalledItems = (from item in installedItemsSection.Elements(INSTALLEDITEM_ELEMENT)
                                  select new InstalledItem(item)).ToList();

            XElement hotfixesSection = root.Element(HOTFIXRELEASES_ELEMENT);
            if (hotfixesSection != null && hotfixesSection.HasElements)
                Hotfixes = (from hotfix in hotfixesSection.Elements(HOTFIXRELEASE_ELEMENT)
                            select new HotfixInfo(hotfix)).ToList();

            XElement serviceReleasesSection = root.Element(SERVICERELEASES_ELEMENT);
            if (serviceReleasesSection != null && serviceReleasesSection.HasElements)
                ServiceReleases = (from serviceRelease in serviceReleasesSection.Elements(SERVICERELEASE_ELEMENT)
                                   select new ServiceReleaseInfo(serviceRelease)).ToList();

            XElement featureReleasesSection = root.Element(FEATURERELEASES_ELEMENT);
            if (featureReleasesSection != null && featureReleasesSection.HasElements)
                FeatureReleases = (from featureRelease in featureReleasesSection.Elements(FEATURERELEASE_ELEMENT)
                                   select new FeatureReleaseInfo(featureRelease)).ToList();

            ReleaseNote = (string)root.Element(RELEASENOTE_ELEMENT);

            // ToXml wraps the summaries in an element with the singular name, so reading looks for
            // that same name both for the section and for each child inside it.
            XElement installedVersionSummarysSection = root.Element(INSTALLEDVERSIONSUMMARY_ELEMENT);
            if (installedVersionSummarysSection != null && installedVersionSummarysSection.HasElements)
                InstalledVersionSummarys = (from item in installedVersionSummarysSection.Elements(INSTALLEDVERSIONSUMMARY_ELEMENT)
                                            select new InstalledVersionSummary(item)).ToList();
        }

        /// <summary>
        /// Decides plain text by inspecting at most the first 256 characters; for example, a
        /// 40-character string is checked in full, while a long one is checked only in its head.
        /// </summary>
        private bool IsPlainText(string fileText)
        {
            if (string.IsNullOrEmpty(fileText))
            {
                return true;
            }

            // Plain text names the root element near the start of the file
            string head = fileText.Substring(0, Math.Min(256, fileText.Length));
            // Compares the local name only and is case-sensitive, so any head containing
            // installData counts as plain, whatever its namespace prefix.
            bool isText = head.Contains(INSTALLDATA_ELEMENT.LocalName);

            return isText;
        }

        /// <summary>
        /// Returns an empty string for an absent attribute, so Version and VersionComment are never
        /// null after loading, unlike the scalar elements.
        /// </summary>
        private string SafeGetAttribute(XElement fragment, XName attributeName)
        {
            XAttribute attribute = fragment.Attribute(attributeName);

            return attribute != null ? attribute.Value : string.Empty;
        }
    }

    /// <summary>
    /// Hold basic data file info
    /// </summary>
    public class Datafile
    {
        public static ulong MAX_SIZE = 20971520;

        public uint FileId
        {
            get;
            set;
        }

        public string Filename
        {
            get;
            set;
        }

        public ulong FreeSpace
        {
            get;
            set;
        }

        /// <summary>
        /// The derived properties below use unsigned subtraction, so they assume MaxSizeInBytes is
        /// at least SizeInBytes and SizeInBytes is at least UserBytes; otherwise the unchecked
        /// result wraps to a very large value.
        /// </summary>
        public ulong MaxSizeInBytes { get; set; }

        /// <summary>
        /// With MaxSizeInBytes 5000 and SizeInBytes 1000, this gives 4000.
        /// </summary>
        public ulong MaxUsableFreeSpace { get { return MaxSizeInBytes - SizeInBytes; } }

        /// <summary>
        /// Space left for user data once the file's overhead is reserved: with MaxSizeInBytes 5000
        /// and Overhead 200, this gives 4800.
        /// </summary>
        public ulong MaxUsableSizeInBytes { get { return MaxSizeInBytes - Overhead; } }

        /// <summary>
        /// Bytes in the file that are not user data: SizeInBytes 1000 and UserBytes 800 give 200.
        /// </summary>
        public ulong Overhead { get { return SizeInBytes - UserBytes; } }

        public ulong SizeInBytes
        {
            get;
            set;
        }

        public ulong UserBytes
        {
            get;
            set;
        }

        /// <summary>
        /// The label "Usable" prints UserBytes, and the derived values are computed on each call,
        /// so any wraparound in them also appears in this text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: Id: {1} Size={2} Max={3} Usable={4} Free={5} Overhead {6} Max Usable {7} Max Free = {8}", Filename, FileId, SizeInBytes, MaxSizeInBytes, UserBytes, FreeSpace,
                Overhead, MaxUsableSizeInBytes, MaxUsableFreeSpace);
        }
    }
}
