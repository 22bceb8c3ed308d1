/*
 * Implements the Validation command. The second unnamed argument picks either the install check or
 * the uninstall check, and the work is delegated to Validation. A passing check gives exit code 0,
 * while a failing check or an exception gives -1. The uninstall check takes the drive to inspect
 * from the third unnamed argument and stores it in installDrive before the call.
 */
using System;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    class ValidationCommand : IInstallUtilCommand
    {

        enum Option
        {
            Undefined,
            ValidateInstall,
            ValidateUninstall
        }

        /// <summary>
        /// Matches the second unnamed argument against the option names, ignoring case; text that
        /// does not match gives Undefined.
        /// </summary>
        Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return Option.Undefined;

            var arg = args.UnnamedArgs[1];

            try
            {
                var option = (Option)Enum.Parse(typeof(Option), arg, true);
                return Enum.IsDefined(typeof(Option), option) ? option : Option.Undefined;
            }
            catch (System.ArgumentException)
            {
                return Option.Undefined;
            }
        }

        /// <summary>
        /// Default drive, replaced by the third unnamed argument when ValidateUninstall is given one.
        /// </summary>
        private string installDrive = "C:";

        #region IInstallUtilCommand Members

        public string Name
        {
            get { return ("Validation"); }
        }

        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " ValidateInstall");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " ValidateUninstall c:");
        }

        public int DoCommand(Args args)
        {
            try
            {

                var validation = new Validation();

                bool rc;
                switch (GetOption(args))
                {
                    case Option.Undefined:
                        return -1;
                    case Option.ValidateInstall:
                        rc = validation.ValidateInstall();
                        Lib.Logger.Debug("Ran Validation of Install");
                        break;
                    case Option.ValidateUninstall:
                        // The drive comes from the third argument, for example "c:" as in the
                        // usage text.
                        if (args.UnnamedArgs.Count > 2)
                            installDrive = args.UnnamedArgs[2];
                        rc = validation.ValidateUninstall(installDrive);
                        Lib.Logger.Debug("Ran Validation of Uninstall");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // rc is true only when every service, registry key and leftover-file check passed.
                if (rc) return 0;

                return -1;
            }
            catch (Exception exception)
            {
                Lib.Logger.ReportException("ERROR: Validation execution has FAILED.", exception);
                return -1;
            }
        }

        public bool IsCommandLineOptionsValid(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return false;

            // Both real options are accepted here without inspecting any further arguments.
            switch (GetOption(args))
            {
                case Option.Undefined:
                    return false;
                case Option.ValidateInstall:
                case Option.ValidateUninstall:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return true;
        }

        #endregion
    }
}
