/*
 * Upgrades the database schema. It reads the server bin folder and database type from
 * InstallationRegistrar, unpacks the script archive to a temp folder and copies the Import tool
 * into the server bin folder. It decrypts the passwords, resets the everest password through
 * SQL*Plus as sysdba, and runs Update.bat with the credentials, versions and mode. Upgrade logs
 * are written to the log, a nonzero exit throws, and on success the copied tool and the temp
 * folder are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;

using Talrelor.Lib;

namespace Talrelor.Deployment.InstallUtil
{
  public class DatabaseConverter
  {
    public void ConvertDatabase(
        string compressedConversionScripts,
        string unifiUser, string unifiPwd,
        string oraUser, string oraPwd,
        string srcVersion, string tgtVersion)
    {
      using (LogFun logger = new LogFun(compressedConversionScripts, unifiUser, unifiPwd, oraUser, oraPwd, srcVersion, tgtVersion))
      {
        InstallationRegistrar registrar = new InstallationRegistrar();
        string installPath = registrar.ServerBinDir;

        // Any DbType other than WKG gives Workstation; the compare is case-sensitive.
        string dbMode = "Workstation";
        if (registrar.DbType.Equals("WKG"))
          dbMode = "Workgroup";

        string tempScriptDir = Path.Combine(Path.GetTempPath(), "SelralinDBUpgradeScripts");
        UnZipDBScript(compressedConversionScripts, tempScriptDir);

        string destinationConfigFile = Path.Combine(tempScriptDir, "Talrelor.Content.Import.exe.config");
        string destinationExeFile = Path.Combine(tempScriptDir, "Talrelor.Content.Import.exe");

        string sourceConfigFilePath = Path.Combine(installPath, "Talrelor.Content.Import.exe.config");
        string sourceExeFilePath = Path.Combine(installPath, "Talrelor.Content.Import.exe");

        // Overwrites the Import tool and its config in the server bin folder with the extracted
        // copies; they are deleted again only after the batch file succeeds.
        File.Copy(destinationExeFile, sourceExeFilePath, true);
        File.Copy(destinationConfigFile, sourceConfigFilePath, true);

        // Passwords are decrypted only when given, and each plain value is added to LogCensor
        // before the command line carrying it is built.
        if (!string.IsNullOrEmpty(unifiPwd))
        {
          unifiPwd = Crypto.Decrypt(unifiPwd);
          Lib.LogCensor.AddCensorItem(unifiPwd);
        }
        if (!string.IsNullOrEmpty(oraPwd))
        {
          oraPwd = Crypto.Decrypt(oraPwd);
          Lib.LogCensor.AddCensorItem(oraPwd);
        }
        // Must follow the decryption, since it signs in with oraUser and the plain oraPwd.
        string newEverestPwd = ResetEverestPwd(oraUser, oraPwd);

        string scriptFile = Path.Combine(tempScriptDir, "DB_Everest\\Update.bat");
        Version shortSrcVersion = VersionUtils.GetShortVersionFromString(srcVersion);
        // The batch file gets, in order: everest credentials, Oracle credentials, quoted UNIFI
        // credentials, short source version, target version and database mode.
        string commandline = string.Format("everest/{0}@UNIFI {1}/{2}@UNIFI \"{3}/{4}\" {5} {6} {7}",
                    newEverestPwd, oraUser, oraPwd, unifiUser, unifiPwd,
                    shortSrcVersion, tgtVersion, dbMode);

        Dictionary<string, string> extendedEnv = new Dictionary<string, string>();
        // The batch process gets the Oracle client character set AL32UTF8 and has the server bin
        // folder first on PATH.
        extendedEnv["NLS_LANG"] = ".AL32UTF8";
        extendedEnv["PATH"] = installPath + ";" + Environment.GetEnvironmentVariable("PATH");
        int ret = ProcessUtils.LaunchAppAndWait(scriptFile, commandline, extendedEnv);

        // Logs are collected before the exit code is checked, so a failed run still leaves its
        // output in the log.
        CollectSchemaUpgradeLog(tgtVersion, tempScriptDir, shortSrcVersion);

        if (ret != 0)
        {
          Logger.Info("WARNING: The database conversion batch file returned: " + ret);
          throw new Exception("Failed to run database upgrade scripts");
        }

        // Cleanup failures only warn, since the upgrade itself has already succeeded.
        try
        {
          File.Delete(sourceExeFilePath);
          File.Delete(sourceConfigFilePath);

          var tempDirInfo = new DirectoryInfo(tempScriptDir);
          tempDirInfo.DeleteFolderRecursive(DirectoryInfoExtensions.FolderDeleteOptions.DeleteEvenNotEmpty);
        }
        catch (Exception ex)
        {
          Logger.Warn("Failed to cleanup database upgrade scripts: " + ex.Message);
        }
      }
    }

    private static void CollectSchemaUpgradeLog(string tgtVersion, string tempScriptDir, Version shortSrcVersion)
    {
      string[] upgradeLog = Directory.GetFiles(tempScriptDir, "Update_*_To_*.log");
      // There might have more than 1 log file generated if upgrade from beta version.
      // The upgradation may happening one by one based on version order. 
      Array.Sort(upgradeLog);
      foreach (var curLog in upgradeLog)
      {
        using (var sr = new StreamReader(curLog))
        {
          Logger.Debug("Database Upgrade Log: {0}\r\n{1}", curLog, sr.ReadToEnd());
        }
      }
    }

    /// <summary>
    /// The new password is un1Fi plus the first eight characters SelralinGuid.ToString gives for a fresh
    /// GUID, so each run differs; it is censored before the SQL is built.
    /// </summary>
    private string ResetEverestPwd(string oraUser, string oraPwd)
    {
      string newEverestPwd = "un1Fi" + SelralinGuid.ToString(Guid.NewGuid()).Substring(0, 8);
      Lib.LogCensor.AddCensorItem(newEverestPwd);
      string clause = string.Format("alter user everest identified by {0};", newEverestPwd);
      SqlPlusUtils.LaunchSqlScript(clause, oraUser, oraPwd, true, null, null, null, "sysdba", null, null, true);

      return newEverestPwd;
    }

    /// <summary>
    /// Extraction goes through CompressionAdmin.Unpack, so files already in the temp folder are
    /// overwritten and an entry outside it fails the conversion.
    /// </summary>
    private void UnZipDBScript(string scriptszip, string targetDir)
    {
      if (!Directory.Exists(targetDir))
      {
        Directory.CreateDirectory(targetDir);
      }
      CompressionAdmin zipExtr = new CompressionAdmin();
      zipExtr.Unpack("unpack DBScripts", scriptszip, targetDir);
    }
  }
}
