/*
 * Describes one custom value entirely as text: its name, unit, a data type code, the value itself,
 * its source and an invalid reason.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="custom")]
    public sealed class Custom
    {
        [DataMember(Name="name")]
        public string Name { get; set; }

        [DataMember(Name="unit")]
        public string Unit { get; set; }

        [DataMember(Name="type")]
        public string DataTypeCode { get; set; }

        /// <summary>
        /// The value stays a string whatever the type code says, so any conversion is up to the
        /// code that reads this contract.
        /// </summary>
        [DataMember(Name="value")]
        public string Value { get; set; }

        [DataMember(Name="source")]
        public string Source { get; set; }

        [DataMember(Name = "invalid-reason")]
        public string InvalidReason { get; set; }
    }
}
