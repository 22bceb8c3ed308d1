/*
 * One access control entry of a queue, flattened for serialization. The entry type, the rights,
 * and the trustee's account, computer and type are each stored as a plain value.
 */
using System;
using System.ComponentModel;
using System.Messaging;
using System.Runtime.Serialization;

namespace LndDiagnostic.Msmq {
	[DataContract(Namespace = Xml.MsmqNamespace, Name = "ace")]
	public class Ace {
		[DataMember(EmitDefaultValue = true, Name = "standard")]
		public StandardAccessRights StandardAccessRights { get; set; }

		[DataMember(EmitDefaultValue = true, Name = "generic")]
		public GenericAccessRights GenericAccessRights { get; set; }

		[DataMember(EmitDefaultValue = true, Name = "type")]
		public AccessControlEntryType EntryType { get; set; }

		[DataMember(Name = "account")]
		public String Account { get; set; }

		[DataMember(Name = "computer")]
		public String Computer { get; set; }

		/// <summary>
		/// The collector sets Unknown when an entry has no trustee. Account and Computer are null
		/// in that case.
		/// </summary>
		[DefaultValue(TrusteeType.Unknown)]
		[DataMember(Name = "account-type")]
		public TrusteeType AccountType { get; set; }
	}
}
