/*
 * WCF contracts for uploading and listing deployment packages, plus a parser that builds a
 * PackageDefinition from a package's XML description. InstallPackageItem sends the package bytes
 * as a stream body and puts the PackageDefinition in a header the receiver must understand.
 * PackageSummary is a lighter record for listings. PackageDefinition.FromXml reads unqualified
 * element names; most are required, and a few groups are optional.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using Talrelor.Lib.Xml;

namespace Talrelor.Deployment.Models
{
    [MessageContract]
    public class InstallPackageItem
    {
        /// <summary>
        /// MustUnderstand makes a receiver that cannot process this header reject the message
        /// rather than read the stream without its metadata.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public PackageDefinition ItemInfo;

        /// <summary>
        /// For WCF streamed transfer the Stream must be the only body member, so every per-package
        /// detail rides in the header.
        /// </summary>
        [MessageBodyMember(Order = 1)]
        public System.IO.Stream ItemStream;
    }

    [DataContract]
    public class PackageDefinition
    {
        [DataMember]
        public Talrelor.Deployment.Interfaces.PackageFlags Flags { get; set; }
        [DataMember]
        public string InfoXml { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public Guid PackageId { get; set; }
        [DataMember]
        public Guid PackageRootId { get; set; }
        [DataMember]
        public PackageCategory PackageType { get; set; }
        [DataMember]
        public HashMethod StreamHashMethod { get; set; }
        [DataMember]
        public Byte[] StreamHashValue { get; set; }
        [DataMember]
        public int StreamSize { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string CustomActionAssembly { get; set; }
        [DataMember]
        public string CustomActionClass { get; set; }
        [DataMember]
        public Guid MsiProductCode;
        [DataMember]
        public Dictionary<string, string> MsiProperties { get; set; }
        [DataMember]
        public string Release { get; set; }
        [DataMember]
        public string Build { get; set; }
        /// <summary>
        /// These two properties lack DataMember, so only FromXml fills them and they are not
        /// carried in InstallPackageItem headers.
        /// </summary>
        public string MinimumProductVersion { get; set; }
        public string FoundationVersion { get; set; }

        /// <summary>
        /// Calling .Value on a missing required element throws NullReferenceException. Enum.Parse,
        /// new Guid and Convert.FromBase64String throw on malformed text, so the input must be
        /// complete. StreamSize is never read here and stays 0.
        /// </summary>
        public static PackageDefinition FromXml(string xmlRaw)
        {
            PackageDefinition pkgInfo = new PackageDefinition();

            System.Xml.Linq.XElement pkgInfoXml = System.Xml.Linq.XElement.Parse(xmlRaw);

            pkgInfo.DisplayName = pkgInfoXml.Element("DisplayName").Value;
            pkgInfo.FileName = pkgInfoXml.Element("Filename").Value;
            // Enum.Parse accepts a member name or its numeric text, and comma-separated names
            // combine values.
            pkgInfo.Flags = (Deployment.Interfaces.PackageFlags)Enum.Parse(typeof(Deployment.Interfaces.PackageFlags), pkgInfoXml.Element("Flags").Value);
            System.Xml.Linq.XElement msiProperties = pkgInfoXml.Element("MsiProperties");
            // The element's text is itself a serialized Dictionary stored as escaped XML. An
            // absent or empty element gives an empty dictionary rather than null.
            if (msiProperties == null || String.IsNullOrEmpty(msiProperties.Value))
                pkgInfo.MsiProperties = new Dictionary<string, string>();
            else
                pkgInfo.MsiProperties = XmlAccessor.DeserializeDataContract<Dictionary<string, string>>(msiProperties.Value);
            // ToString keeps the Info element's own tag and its children as markup, not only its
            // text.
            pkgInfo.InfoXml = pkgInfoXml.Element("Info").ToString();
            pkgInfo.PackageId = new Guid(pkgInfoXml.Element("ID").Value);
            pkgInfo.PackageRootId = new Guid(pkgInfoXml.Element("RootID").Value);
            pkgInfo.PackageType = (PackageCategory)Enum.Parse(typeof(PackageCategory), pkgInfoXml.Element("Type").Value);
            pkgInfo.StreamHashMethod = (HashMethod)Enum.Parse(typeof(HashMethod), pkgInfoXml.Element("HashMethod").Value);
            pkgInfo.StreamHashValue = Convert.FromBase64String(pkgInfoXml.Element("HashValue").Value);
            pkgInfo.Version = pkgInfoXml.Element("Version").Value;
            // This element is optional; without it MsiProductCode stays Guid.Empty.
            if (pkgInfoXml.Element("MsiProductCode") != null)
                pkgInfo.MsiProductCode = new Guid(pkgInfoXml.Element("MsiProductCode").Value);

            // Optional for custom actions
            if (pkgInfoXml.Element("CustomActionAssembly") != null)
            {
                // When CustomActionAssembly is present, CustomActionClass must be present too.
                pkgInfo.CustomActionAssembly = pkgInfoXml.Element("CustomActionAssembly").Value;
                pkgInfo.CustomActionClass = pkgInfoXml.Element("CustomActionClass").Value;
            }

            if (pkgInfoXml.Element("Release") != null)
            {
                // Release gates a group: when it exists, Build, FoundationVersion and
                // MinProductVersion must also exist, and the XML name MinProductVersion fills
                // MinimumProductVersion.
                pkgInfo.Release = pkgInfoXml.Element("Release").Value;
                pkgInfo.Build = pkgInfoXml.Element("Build").Value;
                pkgInfo.FoundationVersion = pkgInfoXml.Element("FoundationVersion").Value;
                pkgInfo.MinimumProductVersion = pkgInfoXml.Element("MinProductVersion").Value;
            }

            return pkgInfo;
        }
    }

    [DataContract]
    public class PackageSummary
    {
        [DataMember]
        public Deployment.Interfaces.PackageFlags Flags { get; set; }
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public PackageCategory PackageType { get; set; }
        [DataMember]
        public Guid RootId { get; set; }
        [DataMember]
        public int SizeBytes { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public Guid MsiProductCode { get; set; }
        [DataMember]
        public string FoundationVersion { get; set; }
        [DataMember]
        public string Build { get; set; }
        [DataMember]
        public string Release { get; set; }
    }
}
