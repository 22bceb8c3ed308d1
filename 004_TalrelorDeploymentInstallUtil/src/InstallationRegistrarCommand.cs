/*
 * Implements the "Registrar" subcommand, which maps an operation word and its operands onto
 * InstallationRegistrarAdmin calls for installs, services, assemblies, MIME types, performance
 * counters, versions and log levels. Positional arguments are laid out as [0] the command name,
 * [1] the operation and [2] onward its operands; named switches such as /name or /force32bit carry
 * the rest. IsCommandLineOptionsValid checks counts and required switches, and DoCommand then
 * reads the same positions directly. DoCommand turns every exception into a logged error and a -1
 * return; 0 means success.
 */
using System;
using System.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;
using System.Reflection;
using System.IO;

namespace Talrelor.Deployment.InstallUtil
{
    internal class InstallationRegistrarCommand : IInstallUtilCommand
    {
        /// <summary>
        /// Sets InstallDir to the entry executable's folder only when the registrar reports it
        /// empty; an existing value is left alone. DoCommand calls this before dispatching any
        /// operation, even an undefined one.
        /// </summary>
        private static void OptionallySetInstallDir()
        {
            var reg = new InstallationRegistrar();
            if (String.IsNullOrEmpty(reg.InstallDir))
                reg.InstallDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Parses the second unnamed argument as an Option, ignoring case; too few arguments or an
        /// unknown name gives Undefined. Enum.Parse also accepts numbers, so "3" yields
        /// UnregisterInstall.
        /// </summary>
        private Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2) return Option.Undefined;
            var opt = args.UnnamedArgs[1];
            try { return (Option)Enum.Parse(typeof(Option), opt, true); }
            catch (ArgumentException e) { return Option.Undefined; }
        }

        public string Name { get { return "Registrar"; } }

        /// <summary>
        /// Builds the operation list from the enum names in declaration order, skipping Undefined,
        /// joined with " | ".
        /// </summary>
        public void DisplayUsage()
        {
            var args = String.Empty;
            foreach (var str in Enum.GetNames(typeof(Option)))
            {
                if (!str.Equals("Undefined", StringComparison.InvariantCultureIgnoreCase))
                    args = String.IsNullOrEmpty(args) ? str : String.Format("{0} | {1}", args, str);
            }

            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " [ " + args + " ] [InstallName]");
            Console.WriteLine(String.Empty);
            Console.WriteLine("Examples:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " RegisterInstall WORKSTATION");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " RegisterMimeTypes");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " RegisterService Talrelor.ServiceHost.exe [force32bit]");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " RegisterPerfCounters [consolidatedExports.xml] [assembly folder]");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " UnregisterPerfCounters [consolidatedExports.xml] [assembly folder]");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " SaveUpgradeEvent ProductName OldVersion NewVersion");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " SetLogLevel Debug");
        }

        public int DoCommand(Args args)
        {
            try
            {
                OptionallySetInstallDir();

                var reg = new InstallationRegistrarAdmin();
                switch (GetOption(args))
                {
                    case Option.Undefined:
                        return -1;

                    case Option.RegisterInstall:
                        // Without /name, the positional form is used: operand [2] is both the
                        // install name and the display name, and [3] is an optional type that
                        // defaults to "Base". The MSI id and version are fixed to an empty GUID
                        // and 1.0.0.0.
                        if (String.IsNullOrEmpty(args["name"]))
                        {
                            var productName = args.UnnamedArgs[2];
                            var productType = "Base";
                            if (args.UnnamedArgs.Count >= 4) productType = args.UnnamedArgs[3];
                            else Logger.Info("Defaulting install type to 'Base'. ");
                            reg.RegisterInstall(productName, productType, productName, Guid.Empty.ToString(), "1.0.0.0");
                        }
                        else
                        {
                            // With /name, every value comes from a switch; an absent switch
                            // reaches RegisterInstall as null.
                            var installName = args["name"];
                            var productName = args["productName"];
                            var productCode = args["productCode"];   
                            var version = args["version"];
                            var installType = args["type"];
                            reg.RegisterInstall(installName, installType, productName, productCode, version);
                        }
                        break;

                    case Option.RegisterInstallDir:
                        // Guid.Parse throws on a missing or malformed /productCode, which lands in
                        // the catch and returns -1.
                        var productCode2 = Guid.Parse(args["productCode"]); 
                        // /path wins; /dir is used only when /path is missing or empty.
                        var path = args["path"]; if (String.IsNullOrEmpty(path)) path = args["dir"];
                        var pathName = args["pathName"];
                        reg.RegisterInstallDir(productCode2, pathName, path);
                        break;

                    case Option.UnregisterInstall:
                        var installName2 = args["name"];
                        reg.UnregisterInstall(installName2);
                        break;

                    case Option.RegisterMimeTypes:
                        reg.RegisterMimeTypes();
                        break;

                    case Option.UnregisterMimeTypes:
                        reg.UnregisterMimeTypes();
                        break;

                    case Option.RegisterService:
                        // force32bit is a presence flag: any value, including the implied "true",
                        // selects 32-bit.
                        reg.RegisterService(args.UnnamedArgs[2], (args["force32bit"] != null));
                        break;

                    case Option.UnregisterService:
                        reg.UnregisterService(args.UnnamedArgs[2], (args["force32bit"] != null));
                        break;

                    case Option.RegisterAssembly:
                        reg.RegisterAssembly(args.UnnamedArgs[2], (args["force32bit"] != null));
                        break;

                    case Option.UnregisterAssembly:
                        reg.UnregisterAssembly(args.UnnamedArgs[2], (args["force32bit"] != null));
                        break;

                    case Option.RegisterPerfCounters:
                        // Operand [2] is the consolidated exports file and [3] is the assembly
                        // folder, in the order the usage text shows.
                        reg.RegisterPerformanceCounters(args.UnnamedArgs[2], args.UnnamedArgs[3]);
                        break;

                    case Option.UnregisterPerfCounters:
                        reg.UnregisterPerformanceCounters(args.UnnamedArgs[2], args.UnnamedArgs[3]);
                        break;

                    case Option.SetScriptHost:
                        // With no operand, the script host defaults to "cscript"; SetScriptHost
                        // itself rejects anything other than cscript or wscript.
                        if (args.UnnamedArgs.Count < 3)
                		    reg.SetScriptHost("cscript");
                	    else 
                        	reg.SetScriptHost(args.UnnamedArgs[2]);
                        break;
                        
                    case Option.GetVersion:
                        Console.WriteLine("UNIFI version: {0}", reg.GetVersion());
                        break;

                    case Option.SetVersion:
                        // The build comment is the optional fourth unnamed argument; without it,
                        // an empty string is passed.
                        var versionComment = args.UnnamedArgs.Count > 3 ? args.UnnamedArgs[3] : String.Empty;
                        reg.SetVersion(args.UnnamedArgs[2], versionComment);
                        break;

                    case Option.GetDbVersion:
                        Console.WriteLine("UNIFI database version: {0}", reg.GetDBVersion());
                        break;

                    case Option.SetDBVersion:
                        reg.SetDBVersion(args.UnnamedArgs[2]);
                        break;

                    case Option.SetLogLevel:
                        // Parsed without ignoring case, so "debug" fails where "Debug" works.
                        var logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), args.UnnamedArgs[2]);
                        ConfigEditor.SetLogLevelAll(logLevel);
                        break;

                    case Option.SaveUpgradeEvent:
                        // Operands [2], [3] and [4] are the product name, old version and new
                        // version.
                        reg.SaveUpgradeNotification(args.UnnamedArgs[2], args.UnnamedArgs[3], args.UnnamedArgs[4]);
                        break;

                    default:
                        // Reached only by numeric operation values outside the enum, such as "99";
                        // the exception is caught below and yields -1.
                        throw new ArgumentOutOfRangeException();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: Installation Registrar operation FAILED.", ex);
                return -1;
            }
        }

        /// <summary>
        /// Checks only the shape of the arguments (counts and required switches), not whether files
        /// or products exist. Counts include the command name and the operation, so 2 means no
        /// operands.
        /// </summary>
        public bool IsCommandLineOptionsValid(Args args)
        {
            var option = GetOption(args);
            if (option != Option.RegisterInstall
                || option != Option.UnregisterInstall)
            {
                if (args.UnnamedArgs.Count < 2) return false;
            }

            switch (option)
            {
                case Option.Undefined:
                    return false;

                case Option.RegisterMimeTypes:
                case Option.UnregisterMimeTypes:
                case Option.GetVersion:
                case Option.GetDbVersion:
                    // These operations take no operands, so any extra positional word makes the
                    // line invalid.
                    return (args.UnnamedArgs.Count == 2);

                case Option.RegisterInstall:
                    // The positional form needs at least one operand, the install name. The named
                    // form needs all five switches /name, /productName, /productCode, /version and
                    // /type to be non-empty.
                    if (String.IsNullOrEmpty(args["name"]))
                    {
                        if (args.UnnamedArgs.Count < 3) return false;
                        return true;
                    }
                    if (String.IsNullOrEmpty(args["name"])) return false;
                    if (String.IsNullOrEmpty(args["productName"])) return false;
                    if (String.IsNullOrEmpty(args["productCode"])) return false;
                    if (String.IsNullOrEmpty(args["version"])) return false;
                    if (String.IsNullOrEmpty(args["type"])) return false;
                    return true;

                case Option.RegisterInstallDir:
                    if (String.IsNullOrEmpty(args["productCode"])) return false;
                    // Either /path or /dir is enough, mirroring the fallback in DoCommand; the
                    // format of the product code is not checked here.
                    if (String.IsNullOrEmpty(args["path"]) && String.IsNullOrEmpty(args["dir"])) return false;
                    return true;

                case Option.UnregisterInstall:
                    if (String.IsNullOrEmpty(args["name"])) return false;
                    return true;

                case Option.RegisterService:
                case Option.UnregisterService:
                case Option.RegisterAssembly:
                case Option.UnregisterAssembly:
                    // Exactly one operand, the assembly path; the force32bit switch is named and
                    // is not counted.
                    return (args.UnnamedArgs.Count == 3);

                case Option.RegisterPerfCounters:
                case Option.UnregisterPerfCounters:
                    // Both operands, the exports file and the assembly folder, are required.
                    return (args.UnnamedArgs.Count == 4);

                case Option.SetScriptHost:
                    // Zero or one operand; the host name itself is checked later by SetScriptHost.
                    if (args.UnnamedArgs.Count > 3) return false;
                    return true;

                case Option.SetVersion:
                case Option.SetDBVersion:
                    if (args.UnnamedArgs.Count < 3) return false;
                    return true;

                case Option.SaveUpgradeEvent:
                    // Needs all three operands; extra positional words are tolerated and ignored.
                    if (args.UnnamedArgs.Count < 5) return false;
                    return true;

                case Option.SetLogLevel:
                    if (args.UnnamedArgs.Count < 3) return false;
                    try
                    {
                        // A trial parse with the same case-sensitive rule DoCommand uses, so a bad
                        // level is reported here rather than thrown later.
                        var y = Enum.Parse(typeof(LogLevel), args.UnnamedArgs[2]);
                    }
                    catch (Exception)
                    {
                        Logger.Error("Could not parse LogLevel (this is case sensitive): " + args.UnnamedArgs[2]);
                        return false;
                    }
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Undefined = 0 is the fallback from GetOption; the remaining names are the accepted
        /// operation words, matched ignoring case.
        /// </summary>
        private enum Option
        {
            Undefined = 0,
            RegisterInstall,
            RegisterInstallDir,
            UnregisterInstall,
            RegisterMimeTypes,
            UnregisterMimeTypes,
            RegisterService,
            UnregisterService,
            RegisterAssembly,
            UnregisterAssembly,
            RegisterPerfCounters,
            UnregisterPerfCounters,
            SetLogLevel,
            SetScriptHost,
            SetVersion,
            SetDBVersion,
            SaveUpgradeEvent,
            GetVersion,
            GetDbVersion,
        }
    }
}
