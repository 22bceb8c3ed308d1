/*
 * One state-machine transition, written as the start state, the event, the guard, the action and
 * the end state, all stored as plain strings.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs {
	[DataContract(Namespace = Xml.JobsNamespace, Name = "transition")]
	[Serializable]
	public sealed class Transition {
		[DataMember(Name = "start")]
		public String StartState { get; set; }

		[DataMember(Name = "event")]
		public String Event { get; set; }

		[DataMember(Name = "guard")]
		public String Guard { get; set; }

		[DataMember(Name = "action")]
		public String Action { get; set; }

		[DataMember(Name = "end")]
		public String EndState { get; set; }
	}
}
