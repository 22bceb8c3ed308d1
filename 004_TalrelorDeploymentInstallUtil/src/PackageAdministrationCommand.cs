/*
 * Implements the Package command. The second unnamed argument selects an Option, and
 * IsCommandLineOptionsValid checks the argument count for it. DoCommand either forwards to
 * PackageAdministration for import, hash recalculation, listing and removal of packages, or runs a
 * local helper that prints installed drivers, their locations or pending upgrades to the console.
 * Failures thrown out of any branch are logged and returned as -1.
 */
using System;
using System.Linq;    
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Interfaces.Models;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class PackageAdministrationCommand : IInstallUtilCommand
    {
        /// <summary>
        /// Member names are the accepted sub-command words, matched case-insensitively, so "LIST"
        /// and "list" both select list; Undefined marks a missing or unknown word.
        /// </summary>
        private enum Option
        {
            Undefined = 0,
            add = 1,
            list = 2,
            listInstalledDrivers = 3,
            listInstalledDriverLocations = 4,
            listDriversToUpgrade = 5,
            recalc = 6,
            removeAll = 7
        }

        /// <summary>
        /// Fewer than two unnamed arguments, or an unknown name, gives Undefined. Numeric text is
        /// accepted as the enum value, so "2" selects list.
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
                return Option.Undefined;
            }
        }

        /// <summary>
        /// Builds its own repository through Factory instead of using PackageAdministration. For
        /// each device id it prints every driver's current package and version followed by the
        /// upgrade package and version, for example "Drv - v1.0 =&gt; Drv - v1.1".
        /// </summary>
        private int ListDriversToUpgrade()
        {
            var drv = Factory.CreateDeploymentRepository();
            var driversToUpgrade = drv.GetDriversToUpgrade();

            foreach (var deviceDriversToUpgrade in driversToUpgrade)
            {
                Console.WriteLine("Device id {0}", deviceDriversToUpgrade.DeviceID);
                foreach (InstrumentDriverInfo inst in deviceDriversToUpgrade.Drivers)
                    Console.WriteLine("{0} - v{1} => {2} - v{3}", inst.PackageName, inst.Version, inst.UpgradeToPackage, inst.UpgradeToVersion);
            }

            return 0;
        }

        /// <summary>
        /// For every installed driver known to InstallationRegistrar, prints its name and version
        /// and then each location entry as a key and value on an indented line.
        /// </summary>
        private int ListInstalledDriverLocations()
        {
            var reg = new InstallationRegistrar();
            var installed = reg.GetInstalledDrivers();

            foreach (var pkgInfo in installed)
            {
                var loc = reg.GetInstalledDriverLocation(pkgInfo.Id);

                Console.WriteLine("{0} v{1}", pkgInfo.Name, pkgInfo.Version);
                foreach (var l in loc)
                    Console.WriteLine("  {0} - {1}", l.Key, l.Value);
            }


            return 0;
        }

        /// <summary>
        /// Prints the count first, so an empty result still produces "0 Instrument drivers
        /// installed".
        /// </summary>
        private int ListInstalledDrivers()
        {
            var drivers = InstallationRegistrar.GetInstalledDriversOnCurrentSystem();

            Console.WriteLine("{0} Instrument drivers installed", drivers.Count);

            foreach (InstrumentDriverInfo p in drivers) 
            {
                Console.WriteLine("{0} - v{1} pgkId {2}", p.DisplayName, p.Version, p.PackageID);
            }

            return 0;
        }

        /// <summary>
        /// Goes through a fresh PackageAdministration, so only Driver-category packages are listed.
        /// A null or empty result logs "No packages found" and still returns 0.
        /// </summary>
        private int ListPackages()
        {
            var pkgMgr = new PackageAdministration();
            var packages = pkgMgr.ListPackages();

            if (packages == null || !packages.Any())
            {
                Logger.Info("No packages found");
                return 0;
            }

            Logger.Info("Packages available for deployment (disabled packages are not shown):");
            foreach (var p in packages)
            {
                var s = String.Format("{0} {1} {2} {3}", p.Name, p.Version, p.PackageType, p.Flags);
                Logger.Info(s);
            }

            return 0;
        }

        private int RemoveAllPackages()
        {
            var pkgMgr = new PackageAdministration();
            return pkgMgr.RemoveAllPackages();
        }

        #region IInstallUtilCommand Members

        public string Name { get { return "Package"; } }

        /// <summary>
        /// add and recalc read the directory from the third unnamed argument and pass /type as
        /// given; add also treats the mere presence of /force as the force flag. The pkgMgr
        /// instance serves only those two branches, because the list and removeAll helpers create
        /// their own. An undefined numeric option reaches the default branch, whose exception is
        /// logged like any other.
        /// </summary>
        public int DoCommand(Args args)
        {
            try
            {
                var option = GetOption(args);
                var pkgMgr = new PackageAdministration();

                switch (option)
                {
                    case Option.Undefined:
                        return -1;

                    case Option.add:
                        return pkgMgr.AddPackages(args.UnnamedArgs[2], (args["force"] != null), args["type"]);

                    case Option.list:
                        return ListPackages();

                    case Option.listInstalledDrivers:
                        return ListInstalledDrivers();

                    case Option.listInstalledDriverLocations:
                        return ListInstalledDriverLocations();

                    case Option.listDriversToUpgrade:
                        return ListDriversToUpgrade();

                    case Option.recalc:
                        return pkgMgr.Recalc(args.UnnamedArgs[2], args["type"]);

                    case Option.removeAll:
                        return RemoveAllPackages();
                        
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                Lib.Logger.ReportException("ERROR: Package operation FAILED.", ex);
                return -1;
            }
        }

        /// <summary>
        /// add and recalc need exactly three unnamed arguments, which keeps the UnnamedArgs[2]
        /// reads in DoCommand in range, and list needs exactly two. The three driver listings and
        /// removeAll accept any count from two up, since they read no further argument.
        /// </summary>
        public bool IsCommandLineOptionsValid(Args args)
        {
            var ua = args.UnnamedArgs;

            if (ua.Count < 2)
                return false;

            switch (GetOption(args))
            {
                case Option.Undefined:
                    return false;
                case Option.add:
                    return ua.Count == 3;
                case Option.list:
                    return ua.Count == 2;
                case Option.listInstalledDrivers:
                case Option.listInstalledDriverLocations:
                case Option.listDriversToUpgrade:
                    return true;
                case Option.recalc:
                    return ua.Count == 3;
                case Option.removeAll:
                    return true;
                    
            }

            return false;
        }


        /// <summary>
        /// The help text describes only the add and recalc sub-commands and the /force and /v
        /// options.
        /// </summary>
        public void DisplayUsage()
        {
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine();
            Console.WriteLine("Talrelor.Deployment.InstallUtil package [add|recalc] <msidir> [/force] [/v]");
            Console.WriteLine();
            Console.WriteLine("  For each installer package listed in the xml file, compute the HashValue of the package and ");
            Console.WriteLine("  compare it with the value in the xml file. If the values match, the package will be inserted ");
            Console.WriteLine("  into the database.");
            Console.WriteLine("  If the recalc option is specified, the packages will not be inserted into the database, but");
            Console.WriteLine("  the hash values in the xml files will be updated.");
            Console.WriteLine();
            Console.WriteLine("Required Parameters:");
            Console.WriteLine("  msidir    Full path including drive letter to directory containing MSI files.");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine("  add       Inserts MSI files into the database.");
            Console.WriteLine("  recalc    Recompute the HashValues stored in xml files.");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  /force    Inserts packages into the database with updated HashValues even if the new hashs don't");
            Console.WriteLine("              match the HashValues specified in the xml file.");
            Console.WriteLine("  /v        Verbose output, including full exception text");
            Console.WriteLine();
            Console.WriteLine("Example:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil package recalc  c:\\\\installers ");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil package add  c:\\\\installers /force /v");
            Console.WriteLine();
        }

        #endregion
    }
}
