using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.InstallUtil;
using Talrelor.Lib.Logging;

namespace CollectServiceInfo
{
    class Program
    {
        static void Main(string[] args)
        {
            // Resolves any assembly the runtime can't find by loading it from an embedded resource
            // named "CollectServiceInfo.imports.<simple name>.dll", then ".exe"; it is hooked up
            // before Worker is touched, because DoWork's referenced assemblies are bound when that
            // method is first compiled.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, a) =>
            {
                Stream stream = null;
                try
                {
                    var name = new AssemblyName(a.Name);
                    var eName = "CollectServiceInfo.imports." + name.Name + ".dll";
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(eName);
                    if (stream == null)
                    {
                        eName = "CollectServiceInfo.imports." + name.Name + ".exe";
                        stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(eName);
                    }
                    // Returning null lets resolution fail as usual when neither resource exists.
                    if (stream == null) return null;
                    var block = new byte[stream.Length];
                    stream.Read(block, 0, block.Length);
                    return Assembly.Load(block);
                }
                finally
                {
                    // Runs on every path, so the resource stream is released whether loading
                    // succeeds, returns null or throws.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            };

            Worker worker = new Worker();
            worker.DoWork(args);
        }

    }

    internal class Worker
    {
        public void DoWork(string[] args)
        {
            try
            {
                Console.WriteLine("Northwind UNIFI Collect Service Information Utility.  Version {0}", GetMyVersion());
                Console.WriteLine("Copyright (c) Northwind Corporation.  All rights reserved.");
                Console.WriteLine();

                var arguments = args.ToList();
                // Any argument containing "?" anywhere shows usage and exits before logging is set
                // up.
                if (arguments.Any(a => a.Contains("?")))
                {
                    ShowUsage();
                    return;
                }

                // Matches any argument starting with "/V" in any case, so "/verbose" also counts;
                // only the first such argument is removed from the list.
                bool verbose = arguments.Any(a => a.StartsWith("/V", StringComparison.InvariantCultureIgnoreCase));
                if (verbose)
                {
                    arguments.Remove(arguments.First(a => a.StartsWith("/V", StringComparison.InvariantCultureIgnoreCase)));
                }

                InitializeLogging(verbose);

                string userName = string.Empty, password = string.Empty;
                // After the verbose switch is removed, exactly one argument is rejected; none
                // leaves both credentials empty, and two or more use the first two, ignoring the
                // rest. For example, "/v user1 pw1" gives verbose logging, user "user1" and
                // password "pw1".
                if (arguments.Count == 1)
                {
                    Console.WriteLine("*** Invalid argument count ***");
                    ShowUsage();
                    return;
                }
                if (arguments.Count >= 2)
                {
                    userName = arguments.First();
                    arguments.Remove(arguments.First());
                    password = arguments.First();
                }
                // Loads the named assembly before the collection step runs; if normal probing
                // can't find it, the embedded-resource resolver above is tried.
                Assembly.Load("LndDiagnostic");
                var ci = new Talrelor.Deployment.InstallUtil.CollectServiceInfo();
                ci.CollectInfo(userName, password);
            }
            catch (Exception ex)
            {
                // Every failure, including argument and logging setup errors, ends here: only the
                // message is logged, and the exception is not rethrown.
                Logger.Write(LogLevel.Error, "ERROR: " + ex.Message);
            }
        }

        public void ShowUsage()
        {
            Console.WriteLine("");
            Console.WriteLine("DESCRIPTION: This utility collects various information about the");
            Console.WriteLine("  system and the UNIFI installation on this system.  The information");
            Console.WriteLine("  is then written to a zip file in the UNIFI Logs directory.");
            Console.WriteLine("");
            Console.WriteLine("USAGE:");
            Console.WriteLine("  Northwind.CollectServiceInfo [ora_user] [ora_pass]");
            Console.WriteLine("  Optionally include /v for verbose logging");
            Console.WriteLine("");

            Console.WriteLine("Output is written to:");
            Console.WriteLine("  " + GetLogFolder());
            Console.WriteLine("");
        }

        private static string GetMyVersion()
        {
            AssemblyFileVersionAttribute[] attributes = (AssemblyFileVersionAttribute[])
                Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);

            if (attributes.Length == 0) return "0.0.0.0";
            return attributes[0].Version;
        }

        private static void InitializeLogging(bool verbose)
        {
            // The log file takes the executable's file name plus ".log", for example
            // "app.exe.log", inside Logger.DefaultPath.
            var logFile = Path.Combine(Logger.DefaultPath, Path.GetFileName(Assembly.GetExecutingAssembly().Location) + ".log");
            InstallLogging.InitializeLogging(TalrelorLibLogger.Instance(), verbose, true, logFile, false);
        }

        private string GetLogFolder()
        {
            // Builds the folder path shown in usage from the machine-wide application data folder,
            // not from Logger.DefaultPath.
            var commonADFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonADFolder, "Northwind\\Logs");
        }
    }
}
