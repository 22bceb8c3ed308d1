/*
 * Applies host-rename, log-level and metrics changes to the installed configuration, driven by
 * command-line arguments. The caller must run IsCommandLineOptionsValid first. It stores the
 * arguments in _args, which the three option properties read, and it rejects options that are
 * missing or cannot be parsed. DoCommand then chooses the config updates from the installation
 * roles the registrar reports, applies the log-level and metrics changes, and returns 0, or -1 on
 * any exception.
 */
using System;
using DepCore = Talrelor.Deployment.Core;
using DepLib = Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class RenameHostCommand : IInstallUtilCommand
    {
        /// <summary>
        /// Set only by IsCommandLineOptionsValid, which must run before any of the properties below
        /// are read.
        /// </summary>
        private Args _args;
        public bool? MetricsEnabled
        {
            get
            {
                // Null means the option is absent or is not a bool. bool.TryParse accepts true or
                // false in any case, so "False" gives false, while "no" or "1" gives null, which
                // validation then rejects.
                if (string.IsNullOrEmpty(_args["MetricsEnabled"])) return null;

                bool enabled;
                if (bool.TryParse(_args["MetricsEnabled"], out enabled)) return enabled;

                return null;
            }
        }

        public bool UpdateHost
        {
            // Any non-empty value turns the host update on; the value itself is never parsed.
            get { return !string.IsNullOrEmpty(_args["UpdateHost"]); }
        }

        public DepLib.LogLevel? UpdateLogLevel
        {
            get
            {
                if (string.IsNullOrEmpty(_args["Logging"])) return null;

                DepLib.LogLevel level;
                // Name matching ignores case; a value that matches no member gives null, which
                // validation rejects.
                if (Enum.TryParse(_args["Logging"], true, out level)) return level;

                return null;
            }
        }

        #region IInstallUtilCommand Implementation

        public string Name
        {
            get { return "ConfigEditor"; }
        }

        public int DoCommand(Args args)
        {
            try
            {
                var configEditor = new DepCore.ConfigEditor();
                var registrar = new DepCore.InstallationRegistrar();
                // Each role the registrar reports is handled on its own, so a machine with several
                // roles gets several updates.
                if (UpdateHost)
                {
                    if (registrar.IsClient) configEditor.UpdateClientConfigs(args["server"], Constants.DefaultTcpPort, Constants.DefaultHttpPort);
                    if (registrar.IsLNDServer) configEditor.UpdateLndConfigs(args["server"], Constants.DefaultTcpPort, 58070);
                    if (registrar.IsWorkstation) configEditor.UpdateUnifiConfigs();
                    if (registrar.IsAppServer)
                    {
                        // The AppServer update needs a manual Oracle change first, so it goes
                        // ahead only on y or yes in any case. Empty input or end of input (null)
                        // aborts just this step.
                        Console.WriteLine("Prior to updating hostname on AppServer, Oracle must be manually configured to accept the new hostname.  Do you wish to proceed? (y/n)");
                        string userResponse = Console.ReadLine();
                        if (!string.IsNullOrEmpty(userResponse) && (userResponse.Equals("y", StringComparison.InvariantCultureIgnoreCase) || userResponse.Equals("yes", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            configEditor.UpdateUnifiConfigs();
                        }
                        else Console.WriteLine("UpdateHost aborted.");
                    }
                }

                // Log level and metrics are applied even when the AppServer host update was
                // declined, and the command still returns 0.
                if (UpdateLogLevel != null) DepCore.ConfigEditor.SetLogLevelAll(UpdateLogLevel.Value);
                if (MetricsEnabled != null) DepCore.ConfigEditor.SetMetricStateAll(MetricsEnabled.Value);

                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, from the registrar or the config editor alike, is logged and turned
                // into -1.
                DepLib.Logger.ReportException("ERROR: Config Editor Administration FAILED.", ex);
                return (-1);
            }
        }

        //Check that we have a valid command line for this command. If we do not, generate meaningful
        //error messages and return false;
        public bool IsCommandLineOptionsValid(Args args)
        {
            _args = args;
            // More than two unnamed arguments are refused without an error message.
            if (args.UnnamedArgs.Count > 2) return false;

            var registrar = new DepCore.InstallationRegistrar();
            // A server name is needed only for client and LND server updates; workstation and
            // AppServer updates take none.
            if (UpdateHost && (registrar.IsLNDServer || registrar.IsClient))
            {
                if (string.IsNullOrEmpty(args["server"]))
                {
                    DepLib.Logger.Error("Server not specified on command line");
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(_args["Logging"]) && UpdateLogLevel == null)
            {
                DepLib.Logger.Error("Failed to parse loglevel value");
                return false;
            }

            if (!string.IsNullOrEmpty(_args["MetricsEnabled"]) && MetricsEnabled == null)
            {
                DepLib.Logger.Error("Failed to parse MetricsEnabled value");
                return false;
            }

            // At least one of the three options must be requested.
            if (MetricsEnabled == null && UpdateLogLevel == null && !UpdateHost)
            {
                DepLib.Logger.Error("No options selected.");
                return false;
            }

            return true;
        }

        //Display the command line structure for the command
        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " /UpdateHost /server=[servername]");
            Console.WriteLine("NOTE: The servername is not required when configuring a Workstation");
        }
        #endregion
    }
}
