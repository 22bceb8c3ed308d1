/*
 * Names an application item and attaches free-form string metadata to it; guid references carry
 * it.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LndDiagnostic.Jobs
{
    [Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="application-item-reference")]
    public sealed class ApplicationItemReferenceInfo
    {
        #region Properties
        [DataMember(Name = "item")]
        public string ApplicationItem { get; set; }

        /// <summary>
        /// Written as repeated key and value entries, and one key can appear only once.
        /// </summary>
        [DataMember(Name = "meta")]
        public Dictionary<string, string> ReferenceMetaData { get; set; }
        #endregion
    }
}
