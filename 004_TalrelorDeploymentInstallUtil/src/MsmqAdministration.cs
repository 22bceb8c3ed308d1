/*
 * Removes the application's private message queues from the local machine. DeleteAllAppQueues
 * starts the MSMQ service if it is stopped, then lists private queues whose names pass IsAppQueue
 * and deletes each through DeleteQueue. It stops the service again only if it started it.
 * QueueDeleted fires once for each queue actually deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Security.Principal;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    public class MsmqAdministration
    {
        
        /// <summary>
        /// Raised after each successful delete, carrying the queue path as given to DeleteQueue;
        /// never raised when the delete fails.
        /// </summary>
        internal event MsmqEventHandler QueueDeleted;

        internal class MsmqEventArgs : EventArgs
        {
            private string queueName;

            public MsmqEventArgs(string name)
            {
                QueueName = name;
            }

            public string QueueName
            {
                get => queueName;
                set => queueName = value;
            }
        }

        internal delegate void MsmqEventHandler(object source, MsmqEventArgs e);

        public void DeleteAllAppQueues()
        {
            using (new LogFun())
            {
                bool needStop = false;

                if (!ServiceUtil.IsServiceStarted("MSMQ"))
                {
                    ServiceUtil.StartService("MSMQ", TimeSpan.FromSeconds(60));
                    needStop = true;
                }

                List<String> queueNames = GetAppQueues();

                foreach (String queueName in queueNames)
                {
                    DeleteQueue(queueName);
                }

                if (needStop)
                    ServiceUtil.StopService("MSMQ", TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// First grants the current Windows user TakeQueueOwnership on the queue, disposes that
        /// handle, then deletes the queue. A MessageQueueException at either step is logged as a
        /// warning and swallowed; other exceptions propagate to the caller.
        /// </summary>
        internal void DeleteQueue(string queueName)
        {
            MessageQueue q;
            try
            {
                using (q = new MessageQueue(queueName))
                {
                    string user = WindowsIdentity.GetCurrent().Name;
                    Console.WriteLine(user);
                    q.SetPermissions(user, MessageQueueAccessRights.TakeQueueOwnership, AccessControlEntryType.Allow);
                }
            
                MessageQueue.Delete(queueName);
                Logger.Info("Deleted Queue: " + queueName);

                QueueDeleted?.Invoke(this, new MsmqEventArgs(queueName));    //Raise the event
            }
            catch (MessageQueueException)
            {
                string err = string.Format("Failed to delete message queue: {0}", queueName);
                Logger.Warn(err);
                return;
            }
        }

        /// <summary>
        /// search for .\private$ ^TALRELOR QUEUES
        /// </summary>
        /// <returns>
        /// .\private$\talrelor.lib.*
        /// .\private$\acquisitionscheduler
        /// .\private$\eventqueue
        /// .\private$\NotificationEventService
        /// </returns>
        internal List<String> GetAppQueues()
        {
            List<String> Qnames = new List<String>();
            MessageQueue[] mqs = MessageQueue.GetPrivateQueuesByMachine(".");

            Logger.Debug(string.Format("Found ({0}) total queues", mqs.Length));

            foreach (MessageQueue mq in mqs)
            {
                if (IsAppQueue(mq.QueueName))
                {
                    // Prefixing ".\" turns the listed name into a local path that the MessageQueue
                    // constructor and Delete accept; for example, private$\eventqueue becomes
                    // .\private$\eventqueue.
                    Qnames.Add(@".\" + mq.QueueName);
                }
                mq.Dispose();
            }

            Logger.Debug(string.Format("Found ({0}) Talrelor specific queues", Qnames.Count));

            return Qnames;
        }

        /// <summary>
        /// The match is a lower-cased substring test, so any name containing one of the four
        /// fragments counts; for example, myeventqueue2 also matches.
        /// </summary>
        private bool IsAppQueue(string queueName)
        {
            string q = queueName.ToLower();
            if (q.Contains("talrelor.lib."))
                return true;

            if (q.Contains("notificationeventservice"))
                return true;

            if (q.Contains("acquisitionscheduler"))
                return true;

            if (q.Contains("eventqueue"))
                return true;

            return false;
        }
    }
}
