/*
 * The result of the installed-items collector: the root element's version attributes, an optional
 * device id, and the list of installed items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LndDiagnostic.InstalledItems
{
    [DataContract (Namespace = "urn:www.talrelor.com/acquisition/lnd-diagnostic/installed-items", Name = "device")]
    public class DeviceInfo
    {
        [DataMember (Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Null when the file has no deviceId element.
        /// </summary>
        [DataMember (Name = "id")]
        public Guid? DeviceId { get; set; }

        [DataMember (Name = "items")]
        public List<InstalledItem> InstalledItems { get; set; }

        [DataMember (Name = "version-comment")]
        public string VersionComment { get; set; }
    }
}
