/*
 * Sends each log entry as a DataContract-serialized message to an MSMQ queue. The constructor
 * reads the machine name from a direct format name. When that is the local machine, it creates the
 * queue if missing and grants full control to two named groups before opening it. A failed send
 * removes the sink through UnsubscribeSink.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Messaging;
using System.Runtime.Serialization;

namespace Talrelor.Lib.Logging
{
    public class MSMQSink : SinkBase
    {
        private MessageQueue queue;

        public MSMQSink(string queueName)
        {
            this.Name = "msmqsink";

            string srch = @"FormatName:DIRECT=OS:";
            // For FormatName:DIRECT=OS:host\private$\Logger, start falls just after the prefix and
            // end at the first backslash, giving host.
            int start = queueName.IndexOf(srch) + srch.Length;
            int end = queueName.IndexOf("\\");
            string machine = queueName.Substring(start, end - start);
            
            if (machine.ToLower() == Environment.MachineName.ToLower())
            {
                // if the queue does not exist, create it

                string n = queueName.Replace(srch, "");
                // Exists and Create take the path without the format prefix, here
                // host\private$\Logger.
                if (!MessageQueue.Exists(n))
                {
                    this.queue = MessageQueue.Create(n);

                    Trustee everyone = new Trustee("UnifiOperators");
                    MessageQueueAccessControlEntry full = new MessageQueueAccessControlEntry(everyone, MessageQueueAccessRights.FullControl);
                    queue.SetPermissions(full);
                    
                    everyone = new Trustee("Administrators");
                    full = new MessageQueueAccessControlEntry(everyone, MessageQueueAccessRights.FullControl);
                    queue.SetPermissions(full);
                    queue.Dispose();
                }
            }
            
            // The queue is opened by the given format name whether or not it was just created.
            this.queue = new MessageQueue(queueName);
        }

        protected override void WriteLine(LogEntry entry)
        {
            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(LogEntry));

                Message message = new Message();
                serializer.WriteObject(message.BodyStream, entry);

                queue.Send(message);
            }
            catch (Exception ex)
            { 
                // remove subscription
                Debug.WriteLine("Error during Write, removing sink '" + Name + "'",SelralinLogger.DefaultCategory);
                Debug.WriteLine(Talrelor.Lib.Xml.XmlFactory.Encode(ex),SelralinLogger.DefaultCategory);
                if (UnsubscribeSink != null)
                    UnsubscribeSink(this);
            }
        }
   }
}
