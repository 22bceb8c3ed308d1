/*
 * Serializable status of one acquisition job, read from and written to the jobs XML namespace.
 * Every member is nullable or a reference, so a status that leaves out any element still loads,
 * with that member null. Two groups of members work together: the last-sample, last-injection and
 * last-state members record where the job was, and the triggered and paused flags record whether
 * it is running.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs {
	[DataContract(Namespace = Xml.JobsNamespace, Name = "status")]
	[Serializable]
	public sealed class Status {
		/// <summary>
		/// The XML element is named "task", not "line", so matching against stored data must use
		/// "task".
		/// </summary>
		[DataMember(Name = "task")]
		public Guid? Line { get; set; }

		[DataMember(Name = "injection")]
		public Int32? InjectionNumber { get; set; }

		[DataMember(Name = "paused")]
		public bool? Paused { get; set; }

		[DataMember(Name = "start-time")]
		public DateTime? StartTime { get; set; }

		[DataMember(Name = "triggered")]
		public bool? Triggered { get; set; }

		[DataMember(Name = "remaining-runtime")]
		public Double? RuntimeOfIncompleteInjections { get; set; }

		[DataMember(Name = "triggered-time")]
		public DateTime? TriggeredTime { get; set; }

		[DataMember(Name = "dirty")]
		public bool? SampleSetContentWriteRequired { get; set; }

		/// <summary>
		/// Held as raw XML through XmlData, so its content is kept whole without being mapped to
		/// members.
		/// </summary>
		[DataMember(Name = "submitter")]
		public XmlData SubmitterInformation { get; set; }

		[DataMember(Name = "cannot-recover")]
		public bool? CannotRecover { get; set; }

		[DataMember(Name = "last-sample")]
		public Guid? LastRunningSampleId { get; set; }

		[DataMember(Name = "last-injection")]
		public Guid? LastRunningInjectionId { get; set; }

		[DataMember(Name = "last-state")]
		public String LastSequencerState { get; set; }

		[DataMember(Name = "scheduled-pauses")]
		public String[] ScheduledPauses { get; set; }
	}
}
