/*
 * Runs the kit-tools check as a command. It requires exactly four unnamed arguments, the first
 * being the command name, and passes the other three as current folder, saved folder and output
 * file. The exit code is 0 when nothing differs and -1 for differences, missing files or any
 * exception.
 */
using System;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.IQ;

namespace Talrelor.Deployment.InstallUtil
{
    class VerifyKitToolsCommand : IInstallUtilCommand
    {
        public string Name { get { return "VerifyKitTools"; } }

        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " currentFile, savedFile, outputFile");
        }

        public bool IsCommandLineOptionsValid(Args args)
        {
            if (args.UnnamedArgs.Count != 4)
                return false;

            return true;
        }

        public int DoCommand(Args args)
        {
            try
            {
                string curFolder = args.UnnamedArgs[1];
                string savedFolder = args.UnnamedArgs[2];
                string writeout = args.UnnamedArgs[3];

                VerifyKitToolsAdmin kitToolsAdmin = new VerifyKitToolsAdmin();
                var result = kitToolsAdmin.VerifyKitTools(curFolder, savedFolder, writeout);
                // The empty result alone means success; "missing file" or any listed name ends
                // with -1.
                if (result.Equals(string.Empty))
                {
                    Console.WriteLine("Curent files is same with saved files");
                    return 0;
                }
                Console.WriteLine("Changed files are: \r\n" + result);
                return -1;
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: VerifyKitTools execution has FAILED.", ex);
                return -1;
            }
        }
    }
}
