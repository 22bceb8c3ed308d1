/*
 * Serializable snapshot of the properties of one message queue, copied from a System.Messaging
 * MessageQueue. The same type describes both the queues that were found and the queues a message
 * refers to, such as its response or administration queue. KnownType lets a member or list typed
 * Queue hold the AcquisitionQueue subclass when the DataContractSerializer writes or reads it.
 */
using System;
using System.Messaging;
using System.Runtime.Serialization;

namespace LndDiagnostic.Msmq {
	[DataContract(Namespace = Xml.MsmqNamespace, Name = "queue")]
	[KnownType(typeof(AcquisitionQueue))]
	public class Queue {
		[DataMember(Name = "priority")]
		public Int16 BasePriority { get; set; }

		[DataMember(Name = "access")]
		public QueueAccessMode AccessMode { get; set; }

		[DataMember(Name = "authenticate")]
		public Boolean Authenticate { get; set; }

		[DataMember(Name = "read")]
		public Boolean CanRead { get; set; }

		[DataMember(Name = "write")]
		public Boolean CanWrite { get; set; }

		/// <summary>
		/// Category and Id stay Guid.Empty when the queue has none set.
		/// </summary>
		[DataMember(Name = "category")]
		public Guid Category { get; set; }

		[DataMember(Name = "creation")]
		public DateTime CreateTime { get; set; }

		[DataMember(Name = "deny-shared-receive")]
		public Boolean DenySharedReceive { get; set; }

		[DataMember(Name = "encrypted")]
		public EncryptionRequired EncryptionRequired { get; set; }

		[DataMember(Name = "format-name")]
		public String FormatName { get; set; }

		[DataMember(Name = "id")]
		public Guid Id { get; set; }

		[DataMember(Name = "label")]
		public String Label { get; set; }

		[DataMember(Name = "modification")]
		public DateTime LastModifyTime { get; set; }

		[DataMember(Name = "maximum-journal")]
		public Int64 MaximumJournalSize { get; set; }

		[DataMember(Name = "maximum")]
		public Int64 MaximumQueueSize { get; set; }

		/// <summary>
		/// Copied as MSMQ reports it, so a queue with no multicast address keeps whatever value the
		/// source holds.
		/// </summary>
		[DataMember(Name = "multicast")]
		public String MulticastAddress { get; set; }

		[DataMember(Name = "path")]
		public String Path { get; set; }

		[DataMember(Name = "transactional")]
		public Boolean Transactional { get; set; }

		[DataMember(Name = "journal")]
		public Boolean UseJournalQueue { get; set; }

		/// <summary>
		/// The collector matches this name, such as a private$\ prefix followed by the queue's own
		/// name, to decide whether the queue is an acquisition queue.
		/// </summary>
		[DataMember(Name = "name")]
		public String QueueName { get; set; }
	}
}
