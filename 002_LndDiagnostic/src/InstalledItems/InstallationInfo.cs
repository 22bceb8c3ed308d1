/*
 * Windows Installer details for one installed product, serialized under the item's state element.
 * Each field holds the raw text of one property query and is null when that query fails.
 * GatherInstalled fills them.
 */
using System.Runtime.Serialization;

namespace LndDiagnostic.InstalledItems
{
    [DataContract (Namespace = "urn:www.talrelor.com/acquisition/lnd-diagnostic/installed-items", Name = "info")]
    public class InstallationInfo
    {
        [DataMember (Name = "help-link")]
        public string HelpLink { get; set; }

        [DataMember (Name = "help-telephone")]
        public string HelpTelephone { get; set; }

        /// <summary>
        /// Kept as the Installer's text and not parsed into a date.
        /// </summary>
        [DataMember (Name = "date")]
        public string InstallDate { get; set; }

        [DataMember (Name = "language")]
        public string InstalledLanguage { get; set; }

        /// <summary>
        /// Taken from the InstalledProductName property.
        /// </summary>
        [DataMember (Name = "name")]
        public string ProductName { get; set; }

        [DataMember (Name = "location")]
        public string InstallLocation { get; set; }

        [DataMember(Name = "source")]
        public string InstallSource { get; set; }

        [DataMember (Name = "package")]
        public string LocalPackage { get; set; }

        [DataMember (Name = "publisher")]
        public string Publisher { get; set; }

        [DataMember (Name = "url-about")]
        public string UrlInfoAbout { get; set; }

        [DataMember (Name = "url-update")]
        public string UrlUpdateInfo { get; set; }

        /// <summary>
        /// The minor and major version numbers are also left as strings.
        /// </summary>
        [DataMember (Name = "minor")]
        public string VersionMinor { get; set; }

        [DataMember (Name = "major")]
        public string VersionMajor { get; set; }

        [DataMember (Name = "version")]
        public string Version { get; set; }
    }
}
