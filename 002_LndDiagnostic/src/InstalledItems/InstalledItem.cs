/*
 * One entry from the installed-items file as the collector reports it, with Windows Installer
 * details attached when the item has an MSI id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LndDiagnostic.InstalledItems
{
    [DataContract (Namespace = "urn:www.talrelor.com/acquisition/lnd-diagnostic/installed-items", Name = "item")]
    public class InstalledItem
    {
        [DataMember (Name = "device-type")]
        public Guid? DeviceTypeId { get; set; }

        [DataMember (Name = "display-name")]
        public string DisplayName { get; set; }

        [DataMember (Name = "install-type")]
        public string InstallType { get; set; }

        [DataMember (Name = "name")]
        public string InstallName { get; set; }

        [DataMember (Name = "weight")]
        public string InstallWeight { get; set; }

        /// <summary>
        /// When this is null, the collector makes no Installer queries and InstallationInfo stays
        /// null.
        /// </summary>
        [DataMember (Name = "id")]
        public Guid? MsiId { get; set; }

        /// <summary>
        /// The keys are the local names of the children of the file's InstallPaths elements.
        /// </summary>
        [DataMember (Name = "paths")]
        public Dictionary<string, string> InstallPaths { get; set; }

        [DataMember (Name = "installed")]
        public bool Installed { get; set; }

        [DataMember (Name = "state")]
        public InstallationInfo InstallationInfo { get; set; }
    }
}
