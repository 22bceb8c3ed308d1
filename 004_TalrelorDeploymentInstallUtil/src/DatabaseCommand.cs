/*
 * Implements the Database command, where the second unnamed argument picks an action on the Oracle
 * database or the installed product: uninstalling Oracle, listing or resolving homes, reporting
 * version, license or installed instruments, pinging, full cleanup, rotating listener logs,
 * disk-usage analysis and a size report. IsCommandLineOptionsValid sets how many unnamed arguments
 * each action takes, and DoCommand reads any extra ones by position. Most actions write their
 * results to the console, some in forms such as "(BASELICENSE=True)". DoCommand logs any exception
 * and returns -1, and returns 0 on success.
 */
using System;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.InstallUtil.UserAdmin;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class DatabaseCommand : IInstallUtilCommand
    {
        private enum Option
        {
            Undefined,
            Uninstall,
            ListHomes,
            Home,
            HasBaseLicense,
            HasInstruments,
            Version,
            Ping,
            Cleanup,
            MaintainListenerLogs,

            DisplayDiskUsage,

            ReportSize
        }

        /// <summary>
        /// Parsing works as in the UserAdmin command: names are matched case-insensitively, numeric
        /// strings are accepted, and unknown names give Undefined.
        /// </summary>
        private Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return Option.Undefined;

            var strOption = args.UnnamedArgs[1]; //[0] is the command/module
            try
            {
                return (Option) Enum.Parse(typeof (Option), strOption, true);
            }
            catch (ArgumentException)
            {
                return Option.Undefined;
            }
        }

        /// <summary>
        /// Each driver is printed with a number counting up from 1, so the index is still 1 only
        /// when nothing was listed. Three drivers leave the index at 4 and give true.
        /// </summary>
        private bool HasInstalledInstruments()
        {
            var index = 1;

            var instruments = InstallationRegistrar.GetInstalledDriversOnCurrentSystem();
            foreach (var currentInfo in instruments)
            {
                Console.WriteLine("{0} ProductName=[{1}], Version=[{2}]",
                                  index, currentInfo.DisplayName, currentInfo.Version);
                index++;
            }
            return index > 1;
        }

        private void ListHomes()
        {
            var dbAdmin = new DatabaseAdministration();
            var homes = dbAdmin.OracleHomes;
            foreach (var home in homes)
            {
                Console.WriteLine(home);
            }
        }

        /// <summary>
        /// A pending reboot stops the cleanup before anything is touched. The steps then run in
        /// order: drivers, database schemas, and the remaining files. The same flag is read again
        /// afterwards to tell the user when a reboot is needed to finish.
        /// </summary>
        private void NukeUNIFI()
        {
            if (DepEnvironment.RebootRequired)
            {
                Console.WriteLine(
                    "A pending reboot has been detected.  Please reboot the computer before running this command.  This will ensure that UNIFI is properly cleaned up.");
                return;
            }

            // this will remove everything except the core installation
            Cleanup.UninstallDrivers();

            // remove UNIFI and Oracle schemas from the database
            Cleanup.NukeDB();

            // wipe out the rest of the filesystem
            Cleanup.CleanupAll();

            if (DepEnvironment.RebootRequired)
            {
                Console.WriteLine("Reboot required to complete Database Cleanup.  Please reboot now.");
            }
        }

        /// <summary>
        /// Any exception from the reflected PingDatabase call is replaced by one generic exception,
        /// and the original is not attached as its inner exception.
        /// </summary>
        private void PingDatabase()
        {
            try
            {
                Console.WriteLine("Start checking if oracle is open");

                // should throw an exception if the database is not pingable
                ReflectionUtils.RunDatabaseClientMethod("PingDatabase", null);
                Console.WriteLine("Oracle - OPEN");
            }
            catch (Exception)
            {
                throw new Exception($"Could not determin if Oracle is open");
            }
        }

        /// <summary>
        /// A missing day count is passed on as -1. A value that is not an integer makes int.Parse
        /// throw, which DoCommand turns into -1.
        /// </summary>
        private void ResetListenerLog(string daysToKeepLogs)
        {
            var admin = new DatabaseAdministration();
            int days = -1;
            if (!string.IsNullOrEmpty(daysToKeepLogs))
                days = int.Parse(daysToKeepLogs);
            admin.ResetListenerLogs(days);
        }

        /// <summary>
        /// Only the answer "yes", in any case, goes ahead; any other text aborts without changes.
        /// </summary>
        private void UninstallDatabase()
        {
            Console.WriteLine("Are you sure you want to remove Oracle from your machine?");
            Console.WriteLine("   Type [yes] to remove or [no] to exit");
            var answer = Console.ReadLine();

            if (answer.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
            {
                var dbAdmin = new DatabaseAdministration();
                // When no Oracle home can be found, the user is asked again and again until an
                // existing folder is entered. A trailing backslash is added before the path is
                // given to a new InstallationRegistrar.
                if (string.IsNullOrEmpty(dbAdmin.GetOracleHome()))
                {
                    Console.WriteLine("UNIFI Database Installation is not valid");
                    var valid = false;
                    while (!valid)
                    {
                        Console.WriteLine("Please enter Oracle Home Path.");
                        var dbHome = Console.ReadLine();
                        if (dbHome == null)
                            throw new InvalidOperationException("No Oracle Home Path was entered.");
                        valid = System.IO.Directory.Exists(dbHome);
                        if (valid)
                        {
                            if (!dbHome.EndsWith("\\"))
                                dbHome += "\\";
                            var installDB = new InstallationRegistrar();
                            installDB.DbHomePath = dbHome;
                        }
                    }
                }
                // Oracle is removed first, and only then is the product itself uninstalled.
                dbAdmin.UninstallDatabase(null);
                Console.WriteLine("---- Delete Oracle successful");
                Console.WriteLine("---- Uninstall UNIFI software");
                Cleanup.UninstallUNIFIProduct();
            }
            else
            {
                Console.WriteLine("Remove aborted.  Oracle will not be removed.");
            }
        }

        private void Version()
        {
            Console.WriteLine("Oracle Media/Version: {0}", DatabaseUtils.GetOracleVersion());
        }

        #region IInstallUtilCommand Members

        public string Name
        {
            get { return "Database"; }
        }

        public int DoCommand(Args args)
        {
            try
            {
                var option = GetOption(args);
                switch (option)
                {
                    case Option.Undefined:
                        return -1;

                    case Option.Uninstall:
                        UninstallDatabase();
                        break;

                    case Option.ListHomes:
                        ListHomes();
                        break;

                    // The home is looked up, but this case prints nothing with the result.
                    case Option.Home:
                        var dbAdmin = new DatabaseAdministration();
                        dbAdmin.GetOracleHome();
                        break;

                    case Option.Version:
                        Version();
                        break;

                    case Option.Ping:
                        PingDatabase();
                        break;

                    case Option.HasBaseLicense:
                        var hasBaseLicense = DatabaseAdministration.HasBaseLicense();
                        Console.WriteLine("(BASELICENSE={0})", hasBaseLicense);
                        break;

                    case Option.HasInstruments:
                        var hasInstruments = false;
                        hasInstruments = HasInstalledInstruments();
                        Console.WriteLine("(INSTRUMENTS={0})", hasInstruments);
                        break;

                    case Option.Cleanup:
                        NukeUNIFI();
                        break;

                    // An optional third unnamed argument gives the number of days to keep archived
                    // logs.
                    case Option.MaintainListenerLogs:
                        var daysToKeepLogs = string.Empty;
                        if (args.UnnamedArgs.Count == 3)
                            daysToKeepLogs = args.UnnamedArgs[2];
                        ResetListenerLog(daysToKeepLogs);
                        break;

                    // The names and sizes are used only when both the third and fourth unnamed
                    // arguments are present; otherwise both are passed as empty strings.
                    case Option.DisplayDiskUsage:
                        var names = string.Empty;
                        var sizes = string.Empty;
                        if (args.UnnamedArgs.Count >= 4)
                        {
                            names = args.UnnamedArgs[2];
                            sizes = args.UnnamedArgs[3];
                        }
                        DiskUsageUtils.DoAnalysis(names, sizes, null);
                        break;

                    case Option.ReportSize:
                        var monitor = new DepMonitor();
                        monitor.RunMonitorTask();
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
                return 0;
            }
            catch (Exception err)
            {
                Logger.ReportException("ERROR: Database Administration FAILED.", err);
                return -1;
            }
        }

        /// <summary>
        /// Most actions take no extra arguments. MaintainListenerLogs allows one extra, and
        /// DisplayDiskUsage accepts any count.
        /// </summary>
        public bool IsCommandLineOptionsValid(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return false;

            var option = GetOption(args);
            switch (option)
            {
                case Option.Undefined:
                    return false;
                case Option.Uninstall:
                case Option.ListHomes:
                case Option.Home:
                case Option.HasBaseLicense:
                case Option.HasInstruments:
                case Option.Version:
                case Option.Ping:
                case Option.Cleanup:
                case Option.ReportSize:
                    return args.UnnamedArgs.Count == 2;

                case Option.MaintainListenerLogs:
                    return args.UnnamedArgs.Count == 2 || args.UnnamedArgs.Count == 3;

                case Option.DisplayDiskUsage:
                    return true; // don't care about input args

            }
            // This is reached only for a numeric option outside the enum's range.
            return false;
        }

        /// <summary>
        /// Every enum name is listed, Undefined included, each on its own indented line.
        /// </summary>
        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " [COMMAND]");

            var toWrite = "Potential database COMMAND parameters:";
            foreach (var strOption in Enum.GetNames(typeof (Option)))
                toWrite += "\r\n  " + strOption;
            Console.WriteLine(toWrite);
        }
        #endregion
    }
}
