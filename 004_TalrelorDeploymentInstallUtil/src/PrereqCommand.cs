/*
 * Implements the "Prereqs" subcommand, whose only working operation is "run". It creates
 * PrereqChecks and runs the prerequisite checks, passing an optional third positional argument as
 * the requirement directory. Failures are logged and reported as -1, success as 0.
 */
using System;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class PrereqCommand : IInstallUtilCommand
    {
        /// <summary>
        /// Reads the second unnamed argument as an Option, ignoring case; a missing or unknown word
        /// gives Undefined.
        /// </summary>
        private Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2) return Option.Undefined;

            var opt = args.UnnamedArgs[1];
            try
            {
                return (Option)Enum.Parse(typeof(Option), opt, true);
            }
            catch (ArgumentException e)
            {
                return Option.Undefined;
            }
        }

        public string Name { get { return "Prereqs"; } }

        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");                                                                       
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " run [/silent]");
        }

        public bool IsCommandLineOptionsValid(Args args)
        {
            // Allows the command name, the operation and at most one more word; the /silent switch
            // is named and does not count.
            if (args.UnnamedArgs.Count < 2 || args.UnnamedArgs.Count > 3) return false;

            var option = GetOption(args);
            switch (option)
            {
                // A "silent" operation word parses to Silent, which has no case here, so the final
                // return rejects it.
                case Option.Undefined:
                    return false;
                case Option.Run:
                    return (args.UnnamedArgs.Count == 2 || args.UnnamedArgs.Count == 3);
            }

            return false;   // Default case should never happen
        }

        public int DoCommand(Args args)
        {
            try
            {
                switch (GetOption(args))
                {
                    case Option.Undefined:
                        return -1;

                    case Option.Run:
                        var checker = new PrereqChecks();
                        // Null when no directory operand is given.
                        var requirementDir = args.UnnamedArgs.Count == 3 ? args.UnnamedArgs[2] : null;
                        checker.RunPrereqChecks("Launched via Talrelor.Deployment.InstallUtil", requirementDir);
                        break;

                    default:
                        // Reached by Silent or by a numeric value; the exception is caught below
                        // and turned into -1.
                        throw new ArgumentOutOfRangeException();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: Prerequisite Check execution has FAILED.", ex);
                return -1;
            }
        }

        private enum Option
        {
            Undefined = 0,
            Run,
            Silent,
        }
    }
}
