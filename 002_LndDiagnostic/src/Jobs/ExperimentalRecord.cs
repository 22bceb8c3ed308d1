/*
 * Wraps one experimental record, held as XML data, with an id and a format string. Unlike most
 * contracts here, its element names are capitalised, and they must match exactly when read.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{

    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="experimental-record")]
    public sealed class ExperimentalRecord
    {

        [DataMember(Name="Id")]
        public Nullable<Guid> Id { get; set; }

        [DataMember(Name="Record")]
        public XmlData Record { get; set; }

        [DataMember(Name="RecordFormat")]
        public string RecordFormat { get; set; }

    }
}
