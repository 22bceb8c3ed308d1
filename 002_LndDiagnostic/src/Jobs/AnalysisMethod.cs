/*
 * Carries a full analysis method as a data contract: its name, type and type tag, its instance
 * data as XML, and identity fields that pair an id with an original id and a version number.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="analysis-method")]
    public sealed class AnalysisMethod
    {
        [DataMember(Name="name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public string AnalysisType { get; set; }

        [DataMember(Name = "data")]
        public XmlData InstanceData { get; set; }

        [DataMember(Name = "type-tag")]
        public string AnalysisTypeTag { get; set; }

        [DataMember(Name = "id")]
        public Nullable<Guid> Id { get; set; }

        [DataMember(Name = "original-id")]
        public Nullable<Guid> OriginalId { get; set; }

        /// <summary>
        /// When no version is set this stays null, and the XML gets a nil element rather than 0.
        /// </summary>
        [DataMember(Name = "version")]
        public Nullable<int> Version { get; set; }
    }
}
