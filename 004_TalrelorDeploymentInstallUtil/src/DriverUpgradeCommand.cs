/*
 * Implements the Upgrade command. The second unnamed argument picks one of the Option values, and
 * IsCommandLineOptionsValid checks the argument count that option needs. DoCommand then hands the
 * third unnamed argument (an MSI directory or a version string) and the /force and /type named
 * arguments to a DriverUpgradeAdmin. DisplayUsage builds its option list from the enum itself, so
 * new enum members appear in the help. Every failure inside DoCommand is logged and turned into
 * exit code -1.
 */
using System;

namespace Talrelor.Deployment.InstallUtil
{
    internal class DriverUpgradeCommand : IInstallUtilCommand
    {
        /// <summary>
        /// Member names are the accepted command-line words, matched without regard to case;
        /// Undefined (0) marks a missing or unknown option and is left out of the usage list.
        /// </summary>
        private enum Option
        {
            Undefined = 0,
            WRK = 1,
            WKG = 2,
            ISS = 3,
            Import = 4,
            IsAppServerUpgraded = 5,
            UninstallDrivers = 6
        }

        /// <summary>
        /// Reads the option from the second unnamed argument, so fewer than two arguments gives
        /// Undefined. Enum.Parse also accepts numeric text: "1" yields WRK, while "9" yields an
        /// undefined value that reaches the default branch of DoCommand and makes
        /// IsCommandLineOptionsValid return false.
        /// </summary>
        private Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return Option.Undefined;

            var optionString = args.UnnamedArgs[1];

            try
            {
                return (Option)Enum.Parse(typeof(Option), optionString, true);
            }
            catch (ArgumentException)
            {
                // Unknown names such as "foo" make Enum.Parse throw ArgumentException, which is
                // reported here as Undefined instead of escaping.
                return Option.Undefined;
            }
        }

        #region IInstallUtilCommand Members

        public string Name { get { return "Upgrade"; } }

        public void DisplayUsage()
        {
            // Joins every name except Undefined with " | ": the first name is taken as is and each
            // later one is appended, giving "WRK | WKG | ISS | Import | IsAppServerUpgraded |
            // UninstallDrivers".
            var optionNames = string.Empty;
            foreach (string name in Enum.GetNames(typeof(Option)))
            {
                if (!name.Equals(Option.Undefined.ToString(), StringComparison.InvariantCultureIgnoreCase))
                    optionNames = string.IsNullOrEmpty(optionNames) ? name : string.Format("{0} | {1}", optionNames, name);                
            }

            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " [ " + optionNames + " ] <msidir> [/force] [/v]");
            Console.WriteLine();
            Console.WriteLine("  Upgrade drivers for WRK and WKG installation consists in retrieving a list of installed drivers based on this list, the drivers will be uninstalled and installed back.");
            Console.WriteLine("  After the drivers are uninstalled the database is cleaned up from the old driver packages (Deployment and Acquisition tables), and are");
            Console.WriteLine("  inserted into the database the new drivers packages. ");
            Console.WriteLine("  Based on the installed drivers list the new drivers are installed and ACQ_ISSINSTRUMENTVERSIONS");
            Console.WriteLine("  For a LND installation will be only uninstalled and installed the new drivers without modifying the database");
            Console.WriteLine();
            Console.WriteLine("Required Parameters:");
            Console.WriteLine("  msidir    Full path including drive letter to directory containing MSI files.");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine("  WRK      Uninstall, remove & inserts MSI files into the database, install drivers for a Workstation installation.");
            Console.WriteLine("  WKG      Uninstall, remove & inserts MSI files into the database, install drivers for a Workgroup installation.");
            Console.WriteLine("  ISS      Uninstall & install drivers for a LND installation.");
            Console.WriteLine("  Import   Remove & inserts MSI files into the database, install drivers");
            Console.WriteLine("  IsAppServerUpgraded   Checks if application server is upgraded to specified version");            
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  /force    Inserts packages into the database with updated HashValues even if the new hashs don't");
            Console.WriteLine("            match the HashValues specified in the xml file.");
            Console.WriteLine("  /type     Type of driver: InstrumentDriver|InstrumentFirmware|SdmsDataAdapter");
            Console.WriteLine("  /v        Verbose output, including full exception text");
            Console.WriteLine();
            Console.WriteLine("Example:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil upgrade ISS     c:\\installers ");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil upgrade WRK     c:\\installers /force /v");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil upgrade WKG     c:\\installers /force /v");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil upgrade Import  c:\\installers /force /v");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil upgrade IsAppServerUpgraded 1.6.0.0");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil upgrade UninstallDrivers");
            Console.WriteLine();
        }

        /// <summary>
        /// Each branch returns the admin method's exit code directly. The force flag is just the
        /// presence of the /force named argument, and args["type"] is passed through unchanged. Any
        /// exception, including the ArgumentOutOfRangeException for an undefined numeric option, is
        /// logged through Logger.ReportException and becomes -1.
        /// </summary>
        public int DoCommand(Args args)
        {
            try
            {
                var option = GetOption(args);
                var admin = new DriverUpgradeAdmin();

                switch (option)
                {
                    case Option.Undefined:
                        // Undefined returns -1 at once, without printing usage or logging anything
                        // in this method.
                        return -1;

                    case Option.WRK:
                        return admin.WRK_UpgradeDrivers(args.UnnamedArgs[2], (args["force"] != null), args["type"]);

                    case Option.WKG:
                        return admin.WKG_UpgradeDrivers(args.UnnamedArgs[2], (args["force"] != null), args["type"]);
                        
                    case Option.ISS:
                        // ISS calls LND_UpgradeDrivers with only the directory; /force and /type
                        // are not read on this path.
                        return admin.LND_UpgradeDrivers(args.UnnamedArgs[2]);

                    case Option.Import:
                        return admin.ImportDatabase(args.UnnamedArgs[2], (args["force"] != null), args["type"]);

                    case Option.IsAppServerUpgraded:
                        // The check result is printed as UPGRADED=<value>, and the exit code is 0
                        // whatever that value is.
                        Console.WriteLine("UPGRADED={0}", admin.IsAppServerUpgraded(args.UnnamedArgs[2]));
                        return 0;

                    case Option.UninstallDrivers:
                        return admin.RemoveAllDrivers();

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                Lib.Logger.ReportException("ERROR: Upgrade operation FAILED.", ex);
                return -1;
            }
        }

        /// <summary>
        /// Requires at least two unnamed arguments and then an exact count per option: three for
        /// every option whose DoCommand branch reads UnnamedArgs[2], and two for UninstallDrivers.
        /// These counts are what keep the UnnamedArgs[2] reads in DoCommand in range. An unknown or
        /// undefined option returns false.
        /// </summary>
        public bool IsCommandLineOptionsValid(Args args)
        {
            var ua = args.UnnamedArgs;
         
            int Arguments=ua.Count;
            
            if (Arguments < 2)
                return false;
      
            switch (GetOption(args))
            {
                case Option.WRK:
                    return Arguments==3;

                case Option.WKG:
                    return Arguments ==3;

                case Option.ISS:
                    return Arguments == 3;

                case Option.Import:
                    return Arguments == 3;

                case Option.IsAppServerUpgraded:
                    return Arguments == 3;

                case Option.UninstallDrivers:
                    return Arguments == 2;
            }

            return false;
        }

        #endregion

    }
}
