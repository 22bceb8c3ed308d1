/*
 * Runs the Compression command: the second unnamed argument selects Pack or Unpack, and the third
 * and fourth give the archive and the folder. DoCommand hands them to CompressionAdmin and returns
 * 0 on success and -1 otherwise.
 */
using System;

using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
  internal class CompressionCommand : IInstallUtilCommand
  {
    enum Option
    {
      Undefined = 0x0,
      Pack = 0x1,
      Unpack
    }

    /// <summary>
    /// Needs at least four unnamed arguments. The option is parsed case-insensitively, so pack and
    /// PACK both give Pack, and a word that names no member gives Undefined.
    /// </summary>
    Option GetOption(Args args)
    {
      if (args.UnnamedArgs.Count < 4)
        return Option.Undefined;

      string optionStr = args.UnnamedArgs[1];

      try
      {
        return (Option)Enum.Parse(typeof(Option), optionStr, true);
      }
      catch (ArgumentException)
      {
        return Option.Undefined;
      }
    }

    public string Name
    {
      get { return "Compression"; }
    }

    public void DisplayUsage()
    {
      Console.WriteLine("The syntax of this command is:");
      Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " Pack <archiveFile> <folder>");
      Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " Unpack <archiveFile> <folder>");
      Console.WriteLine();
      Console.WriteLine("Required Parameters:");
      Console.WriteLine("  archiveFile    Full name including drive letter to Oracle media location / destination.");
      Console.WriteLine("  archiveFolder  Full path including drive letter to Oracle media location / destination.");
      Console.WriteLine();
      Console.WriteLine("Example:");
      Console.WriteLine("  Talrelor.Deployment.InstallUtil Compression Pack c:\\\\installers\\\\UNIFIX64.exe c:\\\\OracleMedia");
      Console.WriteLine("  Talrelor.Deployment.InstallUtil Compression Unpack c:\\\\installers\\\\UNIFIX64.exe c:\\\\OracleMedia");
    }

    /// <summary>
    /// Valid only with exactly four unnamed arguments and a Pack or Unpack option.
    /// </summary>
    public bool IsCommandLineOptionsValid(Args args)
    {
      if (args.UnnamedArgs.Count != 4)
        return false;

      switch (GetOption(args))
      {
        case Option.Pack:
          return (args.UnnamedArgs.Count == 4);
        case Option.Unpack:
          return (args.UnnamedArgs.Count == 4);
      }

      return false;
    }

    /// <summary>
    /// Every exception from the admin calls is logged and turned into -1. A numeric option string
    /// outside the enum, such as 7, parses without error, reaches default and also ends as -1.
    /// </summary>
    public int DoCommand(Args args)
    {
      try
      {
        switch (GetOption(args))
        {
          case Option.Undefined:
            return -1;

          case Option.Pack:
            {
              var admin = new CompressionAdmin();
              string archiveFile = args.UnnamedArgs[2];
              string folder = args.UnnamedArgs[3];
              admin.Pack("Launched via Talrelor.Deployment.InstallUtil", archiveFile, folder);
              return 0;
            }

          case Option.Unpack:
            {
              var admin = new CompressionAdmin();
              string archiveFile = args.UnnamedArgs[2];
              string folder = args.UnnamedArgs[3];
              admin.Unpack("Launched via Talrelor.Deployment.InstallUtil", archiveFile, folder);
              return 0;
            }

          default:
            {
              throw new ArgumentOutOfRangeException();
            }
        }
      }
      catch (Exception ex)
      {
        Logger.ReportException("ERROR: Oracle Package execution has FAILED.", ex);
        return -1;
      }
    }
  }
}
