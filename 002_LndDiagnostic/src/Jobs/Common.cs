/*
 * Groups the descriptive fields that tasks use for samples and jobs use for sample sets: system,
 * name, type, schema version, origin, category, remark and a property map.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LndDiagnostic.Jobs
{
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="common")]
    public sealed class Common
    {
        [DataMember(Name="system")]
        public string SystemName { get; set; }
        [DataMember(Name="system-type")]
        public string SystemType { get; set; }
        [DataMember(Name="name")]
        public string Name { get; set; }
        [DataMember(Name="schema-version")]
        public string SchemaVersion { get; set; }
        [DataMember(Name="type")]
        public string Type { get; set; }
        [DataMember(Name="description")]
        public string Description { get; set; }
        [DataMember(Name="origin")]
        public string Origin { get; set; }
        [DataMember(Name="category")]
        public string Category { get; set; }
        [DataMember(Name="remark")]
        public string Remark { get; set; }
        /// <summary>
        /// Each key maps to a list, so one property name can hold several scalar values. When the
        /// element is missing on read, the dictionary stays null rather than empty, because the
        /// serializer runs no constructor.
        /// </summary>
        [DataMember(Name="properties")]
        public Dictionary<string, List<ScalarProperty>> Properties { get; set; }
    }
}
