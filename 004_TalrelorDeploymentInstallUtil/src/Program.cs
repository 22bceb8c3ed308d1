/*
 * Entry point of the command-line tool. Main prints a banner with the file version and parses the
 * arguments into CommandLineOptions. It then sets up file logging, attaches an unhandled-exception
 * logger, and validates and runs the chosen command. The exit code is -1 for invalid options and
 * otherwise whatever DoCommand returns.
 */
using System;
using System.IO;
using System.Reflection;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;
using Talrelor.Lib.Logging.Metrics;

namespace Talrelor.Deployment.InstallUtil
{
    class Program
    {
        private static string GetMyVersion()
        {
            // Reads the AssemblyFileVersion attribute; when none is present, it reports 0.0.0.0.
            var v = (AssemblyFileVersionAttribute[])Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);

            if (v.Length == 0)
                return "0.0.0.0";

            return v[0].Version;
        }

        private static void InitializeLogging(bool verbose)
        {
            // The log is named after the executable plus .log in the logger's default folder; for
            // example, Tool.exe gives Tool.exe.log.
            String logPathName = Path.Combine(Talrelor.Lib.Logging.Logger.DefaultPath, Path.GetFileName(Assembly.GetExecutingAssembly().Location) + ".log");
            InstallLogging.InitializeLogging(TalrelorLibLogger.Instance(), verbose, true, logPathName, true);
        }

        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("Talrelor UNIFI Installation Utility.  Version {0}", GetMyVersion());
            Console.WriteLine("Copyright (c) Talrelor Corporation.  All rights reserved.");
            Console.WriteLine();
            var commandLine = new CommandLineOptions(args);

            InitializeLogging(commandLine.Verbose);

            if (commandLine.Verbose)
                commandLine.LogCommands();

            // Logging is initialized before this handler is attached, so it can log anything that
            // escapes; thrown objects that are not Exceptions are ignored.
            AppDomain.CurrentDomain.UnhandledException += 
                delegate(object sender, UnhandledExceptionEventArgs obj) 
                {
                    Exception e = obj.ExceptionObject as Exception;
                    if (e == null)
                        return;

                    Logger.ReportException("ERROR: Unhandled exception occured: ", e);
                    if (MetricsLoggerFactory.MetricsEnabled)
                    {
                        MetricReportingUtil.ReportUnhandledException(e, null, null);                    
                    }
                };

            if (!commandLine.IsCommandLineOptionsValid())
            {
                commandLine.DisplayUsage();
                Environment.Exit(-1);
            }

            // IntPtr.Size is 4 or 8, so this logs 32 or 64.
            Logger.Debug(String.Format("Running as {0} bit process", IntPtr.Size * 8));
            // exitCode should already indicate success or failure, depending on whether DoCommand succeeds or not
            int exitCode = commandLine.DoCommand();
            Environment.Exit(exitCode);
        }
    }
}
