/*
 * A copy of one MSMQ message taken from a scheduler queue, holding every property the collector
 * reads. Queue references are turned into Queue snapshots, so the job holds no live MessageQueue
 * handle. The body is stored as raw bytes, never decoded, so the job data can be examined later
 * whatever format it was written in.
 */
using System;
using System.Messaging;
using System.Runtime.Serialization;

namespace LndDiagnostic.Msmq {
	[DataContract(Namespace = Xml.MsmqNamespace, Name = "job")]
	public class Job {
		[DataMember(Name = "acknowledge-type")]
		public AcknowledgeTypes AcknowledgeType { get; set; }

		[DataMember(Name = "acknowledgement")]
		public Acknowledgment Acknowledgement { get; set; }

		/// <summary>
		/// Null when the message names no administration queue, because CreateRelatedQueueData
		/// returns null for a null queue.
		/// </summary>
		[DataMember(Name = "administration")]
		public Queue AdministrationQueue { get; set; }

		[DataMember(Name = "app-specific")]
		public Int32 AppSpecific { get; set; }

		[DataMember(Name = "arrived-time")]
		public DateTime ArrivedTime { get; set; }

		[DataMember(Name = "attach-sender-id")]
		public Boolean AttachSenderId { get; set; }

		[DataMember(Name = "authenticated")]
		public Boolean Authenticated { get; set; }

		[DataMember(Name = "authentication-provider")]
		public String AuthenticationProviderName { get; set; }

		[DataMember(Name = "authentication-provider-type")]
		public CryptographicProviderType AuthenticationProviderType { get; set; }

		/// <summary>
		/// The full BodyStream contents, copied byte for byte with no formatter applied.
		/// </summary>
		[DataMember(Name = "body")]
		public Byte[] Body { get; set; }

		[DataMember(Name = "body-type")]
		public Int32 BodyType { get; set; }

		[DataMember(Name = "connector")]
		public Guid ConnectorType { get; set; }

		[DataMember(Name = "correlation")]
		public String CorrelationId { get; set; }

		[DataMember(Name = "destination")]
		public Queue DestinationQueue { get; set; }

		/// <summary>
		/// Binary security members are copied as returned and may be empty arrays.
		/// </summary>
		[DataMember(Name = "key")]
		public Byte[] DestinationSymmetricKey { get; set; }

		[DataMember(Name = "signature")]
		public Byte[] DigitalSignature { get; set; }

		[DataMember(Name = "encryption")]
		public EncryptionAlgorithm EncryptionAlgorithm { get; set; }

		[DataMember(Name = "extension")]
		public Byte[] Extension { get; set; }

		[DataMember(Name = "hash")]
		public HashAlgorithm HashAlgorithm { get; set; }

		[DataMember(Name = "id")]
		public String Id { get; set; }

		[DataMember(Name = "first-in-transaction")]
		public Boolean IsFirstInTransaction { get; set; }

		[DataMember(Name = "last-in-transaction")]
		public Boolean IsLastInTransaction { get; set; }

		[DataMember(Name = "label")]
		public String Label { get; set; }

		/// <summary>
		/// The lookup identifier MSMQ gives a message, kept so a message can be matched to a queue
		/// entry.
		/// </summary>
		[DataMember(Name = "lookup")]
		public Int64 LookupId { get; set; }

		[DataMember(Name = "type")]
		public MessageType MessageType { get; set; }

		[DataMember(Name = "priority")]
		public MessagePriority Priority { get; set; }

		[DataMember(Name = "recoverable")]
		public Boolean Recoverable { get; set; }

		/// <summary>
		/// Response and transaction-status queues follow the same rule as the administration queue:
		/// null when absent.
		/// </summary>
		[DataMember(Name = "response")]
		public Queue ResponseQueue { get; set; }

		[DataMember(Name = "certificate")]
		public Byte[] SenderCertificate { get; set; }

		[DataMember(Name = "sender")]
		public Byte[] SenderId { get; set; }

		[DataMember(Name = "sender-version")]
		public Int64 SenderVersion { get; set; }

		[DataMember(Name = "sent")]
		public DateTime SentTime { get; set; }

		/// <summary>
		/// Holds the exception message text when MSMQ could not give the source machine, so this is
		/// not always a machine name.
		/// </summary>
		[DataMember(Name = "source")]
		public String SourceMachine { get; set; }

		/// <summary>
		/// Copied as the TimeSpan MSMQ reports for the message.
		/// </summary>
		[DataMember(Name = "time-to-be-received")]
		public TimeSpan TimeToBeReceived { get; set; }

		[DataMember(Name = "time-to-reach-queue")]
		public TimeSpan TimeToReachQueue { get; set; }

		[DataMember(Name = "transaction")]
		public String TransactionId { get; set; }

		[DataMember(Name = "transaction-status")]
		public Queue TransactionStatusQueue { get; set; }

		[DataMember(Name = "use-authentication")]
		public Boolean UseAuthentication { get; set; }

		[DataMember(Name = "use-dead-letter")]
		public Boolean UseDeadLetterQueue { get; set; }

		[DataMember(Name = "use-encryption")]
		public Boolean UseEncryption { get; set; }

		[DataMember(Name = "use-journal")]
		public Boolean UseJournalQueue { get; set; }

		[DataMember(Name = "use-tracing")]
		public Boolean UseTracing { get; set; }
	}
}
