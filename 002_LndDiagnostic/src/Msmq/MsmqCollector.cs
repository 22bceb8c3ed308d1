/*
 * Gathers every private queue on the local machine into serializable Queue snapshots on a
 * background task. Queues whose names match the acquisition-scheduler pattern become
 * AcquisitionQueue. When readable, their messages are copied into Job records without being
 * removed, and their access entries into Ace records. CopyQueueProperties fills the shared queue
 * properties for both kinds. CreateRelatedQueueData does the same for the queues each message
 * refers to. Each MessageQueue is disposed after use, and cancellation makes the task end canceled
 * rather than return a partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LndDiagnostic.Msmq {
	public class MsmqCollector : IDiagnosticCollector<List<Queue>>, IDiagnosticCollector {
		/// <summary>
		/// Returns a task whose result holds one snapshot per private queue, or which ends canceled
		/// if the token fires at any point.
		/// </summary>
		public Task<List<Queue>> Invoke(CancellationToken cancellationToken) {
			// Matches names such as private$\acquisitionschedulerqueue or
			// private$\acquisitionschedulerdeferredqueue followed by exactly 32 lowercase hex
			// characters. Uppercase hex or any trailing text fails the match.
			Regex acquisitionQueuePattern = new Regex(@"^private\$\\acquisitionscheduler(?:deferred)?queue[0-9a-f]{32}$", RegexOptions.CultureInvariant);

			// Passing the token to StartNew means a token already canceled stops the work from
			// starting at all.
			return Task.Factory.StartNew(() => {
				MessageQueue[] queues = MessageQueue.GetPrivateQueuesByMachine(Environment.MachineName);
				List<Queue> items = new List<Queue>();
				foreach (var queue in queues) {
					try {
						// Continue rather than break, so the finally block still disposes every
						// remaining queue from the array.
						if (cancellationToken.IsCancellationRequested) {
							continue;
						}

						Queue item;
						if (acquisitionQueuePattern.IsMatch(queue.QueueName)) {
							var item2 = new AcquisitionQueue();
							item = item2;

							// Jobs and Permissions are filled only for readable queues. An
							// unreadable scheduler queue is still listed, with both lists null.
							if (queue.CanRead) {
								// Without SetAll, reading message properties outside the default
								// filter would throw InvalidOperationException in the copy below.
								queue.MessageReadPropertyFilter.SetAll();
								var jobs = new List<Job>();
								// Only MoveNext and Current are used, so messages are peeked and
								// stay in the queue for the scheduler.
								using (var messages = queue.GetMessageEnumerator2()) {
									while (messages.MoveNext()) {
										// Stops early, leaving a partial job list. The check after
										// the outer loop then cancels the whole task anyway.
										if (cancellationToken.IsCancellationRequested) {
											break;
										}

										var message = messages.Current;
										// The buffer is sized from the stream length. For example,
										// a 2048-byte body gives a 2048-byte array.
										var body = new Byte[message.BodyStream.Length];
										message.BodyStream.Read(body, 0, body.Length);

										var job = new Job {
											AcknowledgeType = message.AcknowledgeType,
											Acknowledgement = message.Acknowledgment,
											AdministrationQueue = CreateRelatedQueueData(message.AdministrationQueue),
											AppSpecific = message.AppSpecific,
											ArrivedTime = message.ArrivedTime,
											AttachSenderId = message.AttachSenderId,
											Authenticated = message.Authenticated,
											AuthenticationProviderName = message.AuthenticationProviderName,
											AuthenticationProviderType = message.AuthenticationProviderType,
											Body = body,
											BodyType = message.BodyType,
											ConnectorType = message.ConnectorType,
											CorrelationId = message.CorrelationId,
											DestinationQueue = CreateRelatedQueueData(message.DestinationQueue),
											DestinationSymmetricKey = message.DestinationSymmetricKey,
											DigitalSignature = message.DigitalSignature,
											EncryptionAlgorithm = message.EncryptionAlgorithm,
											Extension = message.Extension,
											HashAlgorithm = message.HashAlgorithm,
											Id = message.Id,
											IsFirstInTransaction = message.IsFirstInTransaction,
											IsLastInTransaction = message.IsLastInTransaction,
											Label = message.Label,
											LookupId = message.LookupId,
											MessageType = message.MessageType,
											Priority = message.Priority,
											Recoverable = message.Recoverable,
											ResponseQueue = CreateRelatedQueueData(message.ResponseQueue),
											SenderCertificate = message.SenderCertificate,
											SenderId = message.SenderId,
											SenderVersion = message.SenderVersion,
											SentTime = message.SentTime,
											TimeToBeReceived = message.TimeToBeReceived,
											TimeToReachQueue = message.TimeToReachQueue,
											TransactionId = message.TransactionId,
											TransactionStatusQueue = CreateRelatedQueueData(message.TransactionStatusQueue),
											UseAuthentication = message.UseAuthentication,
											UseDeadLetterQueue = message.UseDeadLetterQueue,
											UseEncryption = message.UseEncryption,
											UseJournalQueue = message.UseJournalQueue,
											UseTracing = message.UseTracing
										};

										// Only this property is read in its own try. A
										// MessageQueueException here records the error text
										// instead of losing the whole job.
										try {
											job.SourceMachine = message.SourceMachine;
										} catch (MessageQueueException ex) {
											job.SourceMachine = ex.Message;
										}
										jobs.Add(job);
									}
								}

								item2.Jobs = jobs;

								// Entries from NativeMethods.GetQueueSecurity are cast to
								// AccessControlEntry, and each is flattened into an Ace, with null
								// account fields when the entry has no trustee.
								item2.Permissions = NativeMethods.GetQueueSecurity(queue, cancellationToken).Cast<AccessControlEntry>()
									   .Select(e => new Ace() {
										   Account = e.Trustee == null ? null : e.Trustee.Name,
										   Computer = e.Trustee == null ? null : e.Trustee.SystemName,
										   AccountType = e.Trustee == null ? TrusteeType.Unknown : e.Trustee.TrusteeType,
										   EntryType = e.EntryType,
										   GenericAccessRights = e.GenericAccessRights,
										   StandardAccessRights = e.StandardAccessRights,
									   })
									   .ToList();
							}
						} else {
							item = new Queue();
						}

						// Runs for both branches, so base properties are set whether the item is
						// an AcquisitionQueue or a plain Queue.
						CopyQueueProperties(queue, item);
						items.Add(item);
					} finally {
						// The MessageQueue from GetPrivateQueuesByMachine is disposed here on
						// every path, including skipped and failed ones.
						queue.Dispose();
					}
				}

				// Throwing with the same token makes the task end canceled instead of returning
				// the items gathered so far.
				cancellationToken.ThrowIfCancellationRequested();
				return items;
			}, cancellationToken);

		}

		/// <summary>
		/// Turns a queue a message refers to into a snapshot, returning null when the message names
		/// no such queue.
		/// </summary>
		private static Queue CreateRelatedQueueData(MessageQueue queue) {
			if (queue == null) {
				return null;
			}

			try {
				var item = new Queue();
				CopyQueueProperties(queue, item);
				return item;
			} finally {
				queue.Dispose();
			}
		}

		/// <summary>
		/// Reads each property from the live queue. Any of these reads can throw for a queue MSMQ
		/// cannot query, and the exception then leaves Invoke's task faulted.
		/// </summary>
		private static void CopyQueueProperties(MessageQueue source, Queue destination) {
			destination.QueueName = source.QueueName;
			destination.BasePriority = source.BasePriority;
			destination.AccessMode = source.AccessMode;
			destination.Authenticate = source.Authenticate;
			destination.CanRead = source.CanRead;
			destination.CanWrite = source.CanWrite;
			destination.Category = source.Category;
			destination.CreateTime = source.CreateTime;
			destination.DenySharedReceive = source.DenySharedReceive;
			destination.EncryptionRequired = source.EncryptionRequired;
			destination.FormatName = source.FormatName;
			destination.Id = source.Id;
			destination.Label = source.Label;
			destination.LastModifyTime = source.LastModifyTime;
			destination.MaximumJournalSize = source.MaximumJournalSize;
			destination.MaximumQueueSize = source.MaximumQueueSize;
			destination.MulticastAddress = source.MulticastAddress;
			destination.Path = source.Path;
			destination.Transactional = source.Transactional;
			destination.UseJournalQueue = source.UseJournalQueue;
		}

		/// <summary>
		/// The fixed label of this collector.
		/// </summary>
		public string Name {
			get { return "Msmq"; }
		}
	}
}
