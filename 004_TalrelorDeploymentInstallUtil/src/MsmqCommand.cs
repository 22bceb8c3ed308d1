/*
 * Implements the MSMQ command. It reads the second unnamed argument as an option, then either logs
 * every application queue that MsmqAdministration reports or deletes all of them. Deletions are
 * counted through the QueueDeleted event. That event is subscribed only while DeleteAllAppQueues
 * runs, so the count reflects that one call. DoCommand returns -1 for an unrecognised option, and
 * IsCommandLineOptionsValid rejects such lines beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrelor.Deployment.InstallUtil
{
    internal class MsmqCommand : IInstallUtilCommand
    {
        enum Option
        {
            Undefined,
            List,
            DeleteAll,
        }

        /// <summary>
        /// Index 0 holds the command name, so the option is the second unnamed argument. Parsing
        /// ignores case, so "deleteall" and "DELETEALL" both match. Enum.Parse also accepts numeric
        /// text, so "1" selects List.
        /// </summary>
        Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return Option.Undefined;

            var arg = args.UnnamedArgs[1];

            try
            {
                return (Option)Enum.Parse(typeof(Option), arg, true);
            }
            catch (System.ArgumentException)
            {
                return Option.Undefined;
            }
        }

        /// <summary>
        /// Reset before each delete-all run and raised by the QueueDeleted handler.
        /// </summary>
        int _queuesDeleted;

        #region IInstallUtilCommand Members

        public string Name
        {
            get { return "MSMQ"; }
        }

        public int DoCommand(Args args)
        {
            try
            {
                var option = GetOption(args);

                var queueAdmin = new MsmqAdministration();

                switch (option)
                {
                    case Option.Undefined:
                        return -1;
                    case Option.List:
                        var queueInfos = queueAdmin.GetAppQueues();

                        foreach (var queueInfo in queueInfos)
                        {
                            Lib.Logger.Info(queueInfo);
                        }
                        if (queueInfos.Count == 0)
                            Lib.Logger.Info("No UNIFI Application queues found");
                        break;

                    case Option.DeleteAll:
                        _queuesDeleted = 0;
                        queueAdmin.QueueDeleted += queueAdmin_QueueDeleted;
                        queueAdmin.DeleteAllAppQueues();
                        queueAdmin.QueueDeleted -= queueAdmin_QueueDeleted;
                        // Zero here means no QueueDeleted event fired during the call, so nothing
                        // was deleted.
                        if (_queuesDeleted == 0)
                            Lib.Logger.Info("No UNIFI Application queues deleted");
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return 0;
            }
            catch (Exception e)
            {
                Lib.Logger.ReportException("ERROR: MSMQ Administration FAILED.", e);
                return -1;
            }
        }

        void queueAdmin_QueueDeleted(object source, MsmqAdministration.MsmqEventArgs e)
        {
            _queuesDeleted++;
        }

        public bool IsCommandLineOptionsValid(Args args)
        {
            // Only the command name and one option are accepted; any extra argument makes the line
            // invalid.
            if (args.UnnamedArgs.Count > 2)
                return false;

            var option = GetOption(args);
            if (option == Option.Undefined)
                return false;

            return true;
        }

        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " [list | deleteAll]");
        }
        #endregion
    }
}
