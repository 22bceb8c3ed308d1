/*
 * Serializable voltage settings: a fixed voltage, a start and end voltage, and the mass range they
 * cover. Each value is nullable and may be absent.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs {
	[DataContract(Namespace = Xml.JobsNamespace, Name = "voltage")]
	[Serializable]
	public sealed class VoltageComponent {
		[DataMember(Name = "voltage")]
		public Double? Voltage { get; set; }

		[DataMember(Name = "start")]
		public Double? StartVoltage { get; set; }

		[DataMember(Name = "end")]
		public Double? EndVoltage { get; set; }

		[DataMember(Name = "start-mass")]
		public Double? StartMass { get; set; }

		[DataMember(Name = "end-mass")]
		public Double? EndMass { get; set; }
	}
}
