/*
 * Picks and runs one subcommand from the command line. On construction, every type in this
 * assembly that implements IInstallUtilCommand is created, and the arguments are parsed into Args.
 * The first unnamed argument chooses a command by its Name, ignoring case. Usage display,
 * validation and execution each resolve the command again and pass the same Args on. The verbose
 * switch is read and removed here, so commands never see it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal class CommandLineOptions
    {
        private readonly List<IInstallUtilCommand> _commands;
        private readonly Args _args;
        private readonly bool _verbose;

        /// <summary>
        /// Constructs the Command Line Options set
        /// </summary>
        /// <param name="rawArgs"></param>
        public CommandLineOptions(string[] rawArgs)
        {
            _commands = LoadCommands();
            _args = new Args(rawArgs);

            // Ease log level acquiring rather than relying on it being set in SetUnifiEnvironmentVars() 
            if (_args["v"] != null || _args["verbose"] != null)
            {
                // Removing /v and /verbose keeps them out of each command's named-argument checks
                // and out of LogCommands.
                _verbose = true;
                if (_args["v"] != null) _args.Remove("v");
                if (_args["verbose"] != null) _args.Remove("verbose");
            }
        }

        public bool Verbose { get { return _verbose; } }

        /// <summary>
        /// Without a recognised command, lists all loaded command names joined with " | ";
        /// otherwise defers to that command's own usage text.
        /// </summary>
        public void DisplayUsage()
        {
            var cmd = GetCommand();
            if (cmd == null)
            {
                var cmds = String.Empty;
                foreach (var imp in _commands)
                {
                    cmds = String.IsNullOrEmpty(cmds) ? imp.Name : String.Format("{0} | {1}", cmds, imp.Name);
                }
                Console.WriteLine("The syntax of this command is:");
                Console.WriteLine();
                Console.WriteLine("Talrelor.Deployment.InstallUtil");
                Console.WriteLine();
                Console.WriteLine("     [/v] [ " + cmds + " ] ");
                Console.WriteLine();
                Console.WriteLine("     /v = Verbose output");
                Console.WriteLine("     For help regarding specific command syntax type:");
                Console.WriteLine("         Talrelor.Deployment.InstallUtil [command] /?");
            }
            else
            {
                cmd.DisplayUsage();
            }
        }

        public int DoCommand()
        {
            var cmd = GetCommand();
            // -1 signals that the first unnamed argument is missing or matched no command.
            if (cmd == null) return -1;
            return cmd.DoCommand(_args);
        }

        public bool IsCommandLineOptionsValid()
        {
            var cmd = GetCommand();
            if (cmd == null) return false;
            return cmd.IsCommandLineOptionsValid(_args);
        }

        internal void LogCommands()
        {
            // Builds one multi-line debug message listing named args as KEY=value (keys already
            // upper-cased) and unnamed args by zero-based index.
            var debug = "Command line parameters: ";
            foreach (var key in _args.NamedArgs) debug += String.Format("\r\n  Named Arg {0}={1}", key.Key, key.Value);
            if (_args.NamedArgs.Count == 0) debug += "\r\n  No named arguments";
            int count;
            for (count = 0; count < _args.UnnamedArgs.Count; count++) debug += String.Format("\r\n  Unnamed Arg {0}={1}", count, _args.UnnamedArgs[count]);
            if (_args.UnnamedArgs.Count == 0) debug += "\r\n  No unnamed arguments";
            Logger.Debug(debug);
        }

        private IInstallUtilCommand GetCommand()
        {
            // Returns null when there are no unnamed arguments or the first one matches no Name;
            // if two commands share a Name, the first found wins.
            if (_args.UnnamedArgs.Count == 0) return null;
            return _commands.FirstOrDefault(x => x.Name.Equals(_args.UnnamedArgs[0], StringComparison.InvariantCultureIgnoreCase));
        }

        private List<IInstallUtilCommand> LoadCommands()
        {
            var commands = new List<IInstallUtilCommand>();

            foreach (var t in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (t.GetInterfaces().Contains(typeof(IInstallUtilCommand)))
                {
                    // Each command type needs a parameterless constructor, since
                    // Activator.CreateInstance(Type) calls it; a failure here propagates out of
                    // the CommandLineOptions constructor.
                    commands.Add((IInstallUtilCommand)Activator.CreateInstance(t));
                }
            }

            return commands;
        }
    }
}
