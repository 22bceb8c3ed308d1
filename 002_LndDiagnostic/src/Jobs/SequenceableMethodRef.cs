/*
 * A serializable record that points to a method and its sequenceable item, with promoted
 * parameters, injection data and a load-ahead flag. Every member is nullable, so any element
 * missing from the XML stays null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs {
	[DataContract(Namespace = Xml.JobsNamespace, Name = "sequenceable-method-ref")]
	[Serializable]
	public sealed class SequenceableMethodRef {
		[DataMember(Name = "method")]
		public Guid? Method { get; set; }

		/// <summary>
		/// The list stays null rather than empty when the element is absent.
		/// </summary>
		[DataMember(Name = "promoted-parameters")]
		public List<AcqPromotedParameter> PromotedParameters { get; set; }

		[DataMember(Name = "sequenceable")]
		public Guid? SequenceableId { get; set; }

		[DataMember(Name = "injection-data")]
		public Guid? InjectionDataId { get; set; }

		[DataMember(Name = "load-ahead")]
		public bool? LoadAheadEnabled { get; set; }
	}
}
