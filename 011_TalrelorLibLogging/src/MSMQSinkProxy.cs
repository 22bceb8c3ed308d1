/*
 * Relays log entries from an MSMQ queue into a local logger. The constructor opens the queue,
 * first creating it with full control for two named groups if it does not exist. It then hooks
 * ReceiveCompleted and starts one asynchronous receive. Each completion ends that receive,
 * deserializes the body as a LogEntry, writes it if the logger allows its level and category, and
 * starts the next receive, so one receive is outstanding at a time. Failures are reported only to
 * Debug output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Messaging;
using System.Runtime.Serialization;

namespace Talrelor.Lib.Logging
{
    public class MSMQSinkProxy : IDisposable
    {
        private SelralinLogger logger;

        private MessageQueue queue;
        private bool isDisposed;

        /// <summary>
        /// Creates a new instance of the MSMQSinkProxy class.
        /// </summary>
        /// <param name="queueName">A queue name in the format of .\private$\Logger, MyMachine\private$\Logger</param>
        public MSMQSinkProxy(string queueName)
            : this(LoggerFactory.Create(), queueName)
        {
        }
        /// <summary>
        /// Creates a new instance of the MSMQSinkProxy class.
        /// </summary>
        /// <param name="logger">A instance of an ILogger</param>
        /// <param name="queueName">A queue name in the format of MyMachine\private$\Logger</param>
        public MSMQSinkProxy(ILogger logger, string queueName)
        {
            // Held as a SelralinLogger because relaying uses its Allows and Write members.
            this.logger = logger as SelralinLogger;
            if (this.logger == null)
            {
                throw new ArgumentException("logger must be a SelralinLogger", "logger");
            }
            queue = null;
            isDisposed = false;
            try
            {
                // Takes a plain queue path such as .\private$\Logger, which Exists and Create
                // accept directly, unlike the format name MSMQSink is given.
                if (!MessageQueue.Exists(queueName))
                {
                    Trustee everyone = new Trustee("UnifiOperators");
                    MessageQueueAccessControlEntry full = new MessageQueueAccessControlEntry(everyone, MessageQueueAccessRights.FullControl);

                    queue = MessageQueue.Create(queueName);
                    queue.SetPermissions(full);
                    
                    everyone = new Trustee("Administrators");
                    full = new MessageQueueAccessControlEntry(everyone, MessageQueueAccessRights.FullControl);
                    queue.SetPermissions(full);
                }
                else
                {
                    queue = new MessageQueue(queueName);
                }
                queue.ReceiveCompleted += new ReceiveCompletedEventHandler(ReceiveCompleted);
                // Starts the receive chain; ReceiveCompleted starts the next receive after each
                // message.
                queue.BeginReceive();
            }
            catch
            {
                Debug.WriteLine("Failed to create MSMQSinkProxy");
            }
        }
        ~MSMQSinkProxy()
        {
            Dispose();
        }

        /// <summary>
        /// Releases resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {   // Finalize or Close or direct Dispose
                // queue is null when the constructor failed before assigning it, so there is then
                // nothing to release.
                if (queue != null)
                {
                    queue.Dispose();
                    queue = null;
                }
                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// The sink's method for receiving queued messages
        /// </summary>
        /// <param name="source">The queue</param>
        /// <param name="asyncResult">A description of the completed asynchronous operation</param>
        private void ReceiveCompleted(Object source, ReceiveCompletedEventArgs asyncResult)
        {
            try
            {
                // Connect to the queue.
                MessageQueue mq = (MessageQueue)source;

                // End the asynchronous receive operation.
                Message m = mq.EndReceive(asyncResult.AsyncResult);

                // deserialize and write the log entry on the queue
                DataContractSerializer serializer = new DataContractSerializer(typeof(LogEntry));
                // Rewinds the body so the serializer reads the whole entry from its start.
                m.BodyStream.Position = 0;
                LogEntry entry = (LogEntry)serializer.ReadObject(m.BodyStream);
                // The entry's own level and category decide, so it is written as it was logged on
                // the sending side.
                if (logger.Allows(entry.Context.Level, entry.Context.Category))
                {
                    // relog with original category and level.
                    logger.Write(entry);
                }

                // Restart the asynchronous receive operation.
                mq.BeginReceive();
            }
            catch (Exception ex)
            {
                // dumb it down here, otherwise, infinite loop will occur by TextChannelSink
                Debug.WriteLine("MSMQSinkProxy has failed to write to Logger");
                Debug.WriteLine(Talrelor.Lib.Xml.XmlFactory.Encode(ex));

                // Keep the receive chain going after a failed message.
                if (!isDisposed)
                {
                    try
                    {
                        ((MessageQueue)source).BeginReceive();
                    }
                    catch (Exception)
                    {
                        Debug.WriteLine("MSMQSinkProxy failed to restart receiving");
                    }
                }
            }
        }
    }

}
