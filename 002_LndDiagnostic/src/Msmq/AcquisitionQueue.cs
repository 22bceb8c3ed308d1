/*
 * A queue whose name matched the scheduler pattern, with its pending messages and its access list
 * added to the base properties. Both lists stay null when the queue could not be read.
 */
using System.Collections.Generic;
using System.Messaging;
using System.Runtime.Serialization;

namespace LndDiagnostic.Msmq {
	[DataContract(Namespace = Xml.MsmqNamespace, Name = "scheduler")]
	public class AcquisitionQueue : Queue {
		[DataMember(Name = "jobs")]
		public List<Job> Jobs { get; set; }

		[DataMember(Name = "acl")]
		public List<Ace> Permissions { get; set; }
	}
}
