/*
 * Exposes disaster recovery as the DisasterRecovery command of the install tool. The second
 * unnamed argument selects the action and an optional third names the output file. DoCommand runs
 * the generation for the local machine and maps the outcome to an exit code of 0 or -1.
 */
using System;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class DisasterRecoveryCommand : IInstallUtilCommand
    {
        private enum Option
        {
            Undefined,
            GenerateInstallationInfo
        }

        private string targetFile;

        private Option GetOption(Args args)
        {
            // Index 1 must hold the option name. Parsing ignores case, so
            // "generateinstallationinfo" works, and a numeric string such as "1" maps to the
            // member with that value. Unknown names fall back to Undefined.
            if (args.UnnamedArgs.Count < 2) return Option.Undefined;

            string arg = args.UnnamedArgs[1];

            try
            {
                Option option = (Option)Enum.Parse(typeof(Option), arg, true);
                return Enum.IsDefined(typeof(Option), option) ? option : Option.Undefined;
            }
            catch (ArgumentException)
            {
                return Option.Undefined;
            }
        }

        public string Name
        {
            get { return "DisasterRecovery"; }
        }

        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " GenerateInstallationInfo [TargetFile]");
            Console.WriteLine("   - TargetFile is not required.  Use quotes if the file name includes spaces.");
            Console.WriteLine(@"   Default location is C:\Program Files\Talrelor\UNIFI\IQ\Talrelor.InstallationInfo.xml");
            Console.WriteLine("");
            Console.WriteLine("  Example:");
            Console.WriteLine(@"     Talrelor.Deployment.InstallUtil " + Name + @" GenerateInstallationInfo ""C:\temp dir\info.xml""");
            Console.WriteLine("");
        }

        public int DoCommand(Args args)
        {
            try
            {
                DisasterRecovery instance = new DisasterRecovery();
                bool result;

                switch (GetOption(args))
                {
                    case Option.Undefined:
                        return -1;

                    case Option.GenerateInstallationInfo:
                        // A missing third argument leaves the target null, which writes the
                        // encrypted default file; verbose logging is always on here.
                        targetFile = args.UnnamedArgs.Count > 2 ? args.UnnamedArgs[2] : null;
                        string machineName = Environment.MachineName;
                        result = instance.GenerateInstallationInfo(machineName, true, targetFile);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // GenerateInstallationInfo has already logged the specific failure, so this only
                // adds the overall outcome and picks the exit code.
                if (result)
                {
                    Logger.Info("Generated installation info.");
                    return 0;
                }
                else
                {
                    Logger.Error("Could not generate installation info.");
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised outside the generation itself, such as during argument
                // handling, are reported here and also give -1.
                Logger.ReportException("ERROR: Generation of installation information execution has FAILED. ", ex);
                return -1;
            }
        }

        public bool IsCommandLineOptionsValid(Args args)
        {
            // Fewer than two unnamed arguments means no option was given, so the command line is
            // rejected before parsing.
            if (args.UnnamedArgs.Count < 2) return false;

            switch (GetOption(args))
            {
                case Option.Undefined:
                    return false;

                case Option.GenerateInstallationInfo:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return true;
        }
    }
}
