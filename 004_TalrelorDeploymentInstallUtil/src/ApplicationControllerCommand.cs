/*
 * Maps the command line's second unnamed argument onto one controller action and turns the outcome
 * into an exit code: 0 when the action ran, and -1 for an unknown option or any exception.
 */
using System;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class ApplicationControllerCommand : IInstallUtilCommand
    {
        private enum Option
        {
            Undefined,
            Start,
            Stop,
            Nuke,
            Uninstall
        }

        /// <summary>
        /// Parses index 1 case-insensitively, so "Stop" and "stop" both match. Too few arguments or
        /// an unknown name gives Undefined. Enum.Parse also accepts numeric text.
        /// </summary>
        private Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return Option.Undefined;

            string arg = args.UnnamedArgs[1];
            try
            {
                return (Option)Enum.Parse(typeof(Option), arg, ignoreCase:true);
            }
            catch (ArgumentException)
            {
                return Option.Undefined;
            }
        }

        #region IInstallUtilCommand Members

        public string Name
        {
            get { return "AppController"; }
        }

        public Int32 DoCommand(Args args)
        {
            try
            {
                Option option = GetOption(args);
                // A new controller is built on every call, so its lists are always the
                // constructor's defaults or the test set.
                var ac = new ApplicationController();

                switch (option)
                {
                    case Option.Undefined:
                        return -1;

                    case Option.Start:
                        // The bool from StartServices is not checked, so the exit code here
                        // reflects only exceptions.
                        ac.StartServices();
                        break;

                    case Option.Stop:
                        ac.StopServices();
                        break;

                    case Option.Nuke:
                        ac.NukeApplication();
                        break;

                    case Option.Uninstall:
                        Cleanup.UninstallUNIFIProduct();
                        break;

                    // Reached when numeric text outside the named values parses, such as "9". The
                    // throw is caught below and the method returns -1.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                return 0;
            }
            catch(Exception ex)
            {
                Logger.ReportException("ERROR: Application controller action FAILED.", ex);
                return -1;
            }
        }

        public bool IsCommandLineOptionsValid(Args args)
        {
            // Exactly two unnamed arguments are required, and the second must name a defined
            // option other than Undefined.
            bool valid = args.UnnamedArgs.Count == 2;
            if (!valid)
                return false;

            Option option = GetOption(args);
            if (option == Option.Undefined)
                return false;

            return true;
        }

        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " [start | stop | nuke | uninstall]");
        }

        #endregion
    }
}
