/*
 * Points to an analysis method by name, type and version only, without the instance data that the
 * full analysis method contract holds; tasks carry this lighter form.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="analysis-method-ref")]
    public sealed class AnalysisMethodRef
    {
        [DataMember(Name="name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public string AnalysisType { get; set; }

        [DataMember(Name = "version")]
        public Nullable<int> Version { get; set; }
    }
}
