/*
 * Data contract for one acquisition component in the jobs namespace. It pairs the component's
 * identity with its ionization, polarity, timing and voltage settings.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    /// <summary>
    /// [Serializable] permits binary serialization, while DataContractSerializer uses the
    /// DataContract names below.
    /// </summary>
    [Serializable]
    [DataContract (Name = "acq-component", Namespace = "urn:www.talrelor.com/acquisition/lnd-diagnostic/jobs")]
    public sealed class AcqComponent
    {
        /// <summary>
        /// Nullable members let a missing value be written as nil rather than a default such as
        /// zero.
        /// </summary>
        [DataMember (Name="version")]
        public int? Version { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "id")]
        public Guid? Id { get; set; }

        [DataMember(Name = "ionization")]
        public string IonizationType { get; set; }

        [DataMember(Name = "polarity")]
        public string Polarity { get; set; }

        /// <summary>
        /// DataContractSerializer writes TimeSpan values as XML duration strings.
        /// </summary>
        [DataMember(Name = "scan")]
        public TimeSpan? ScanTime { get; set; }

        [DataMember(Name = "precursor")]
        public double? Precursor { get; set; }

        [DataMember(Name = "product")]
        public double? Product { get; set; }

        [DataMember (Name = "start")]
        public TimeSpan? StartTime { get; set; }

        [DataMember (Name = "end")]
        public TimeSpan? EndTime { get; set; }

        [DataMember (Name = "retention")]
        public TimeSpan? RetentionTime { get; set; }

        [DataMember (Name = "cone")]
        public VoltageComponent ConeVoltage { get; set; }

        [DataMember (Name = "collision")]
        public VoltageComponent CollisionEnergyVoltage { get; set; }
    }
}
