/*
 * Tears down an installation in one pass. CleanupAll reads the install folder, server bin folder
 * and install type from InstallationRegistrar once. It uses the type to choose which services,
 * components and print driver to unregister, then ends related processes and deletes message
 * queues, the operators group and firewall rules. Last it removes fonts, files, registry data, MSI
 * product entries and shortcuts. Most steps catch their own failures so later steps still run, and
 * NukeDB, UninstallDrivers and UninstallUNIFIProduct are separate entry points over the same
 * CommonDefs product lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Talrelor.Deployment.Core;
using Talrelor.Deployment.Core.MsiSupport;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
  public static class Cleanup
  {
    /// <summary>
    /// Runs every step in a fixed order; serverBinDir and instType are locals captured before any
    /// step runs, so every later branch sees the same values.
    /// </summary>
    public static void CleanupAll()
    {
      InstallationRegistrarAdmin registrarAdmin = new InstallationRegistrarAdmin();
      var usrAdmin = new UserAdministration();
      InstallationRegistrar registrar = new InstallationRegistrar();
      string serverBinDir = registrar.ServerBinDir;
      SelralinInstallType instType = DeploymentHelper.GetInstallTypeFromBase(registrar.BaseType);

      // Only a client install stops and removes the application and its services through
      // ApplicationController; other types skip this.
      if (instType == SelralinInstallType.Eclient)
      {
        var applicationController = new ApplicationController();
        applicationController.NukeApplication();
        applicationController.UnRegisterSelralinServices();
      }

      // Component unregistering and print driver removal need the install folder, so both are
      // skipped when the registrar has none.
      if (!string.IsNullOrEmpty(registrar.InstallDir))
      {
        // The DHCP service and the status client assembly are unregistered only for the three
        // plugin and print capture types; each has its own try, so one failure does not stop the
        // other.
        if ((instType == SelralinInstallType.PluginsOnly) ||
            (instType == SelralinInstallType.PrintCaptureOnly) ||
            (instType == SelralinInstallType.PluginsAndPrint))
        {
          try
          {
            ProcessUtils.LaunchAppAndWait(Path.Combine(serverBinDir, "WDHCPServerSvc.exe"), "-unregserver");
            Logger.Info("Talrelor DHCP unregistered");
          }
          catch (Exception ex)
          {
            Logger.Debug("Failed to unregister WDHCPServerSvc.exe: {0}", ex);
          }

          try
          {
            registrarAdmin.UnregisterAssembly(Path.Combine(serverBinDir, "Talrelor.Acquisition.Lib.RemoteStatusClient.dll"), true);
            Logger.Info("Talrelor.Acquisition.Lib.RemoteStatusClient.dll unregistered");
          }
          catch (Exception ex)
          {
            Logger.Debug("Failed to unregister Talrelor.Acquisition.Lib.RemoteStatusClient.dll: {0}", ex);
          }
        }

        // Client installs keep the driver under a client folder and all other types under server:
        // InstallDir C:\Talrelor with type PluginsOnly gives C:\Talrelor\server\PCDriver.
        string printDriveInstallDir = Path.Combine(registrar.InstallDir, instType == SelralinInstallType.Eclient ? "client" : "server", "PCDriver");
        try
        {
          if (Directory.Exists(printDriveInstallDir))
          {
            // The driver uninstaller runs for every type except PluginsAndPrint, and only when the
            // folder exists.
            if (instType != SelralinInstallType.PluginsAndPrint)
            {
              Logger.Info(string.Format("uninstall print from {0}", printDriveInstallDir));
              ProcessUtils.LaunchAppAndWait(Path.Combine(printDriveInstallDir, "TalrelorPrintCaptureDriverInstall.exe"), "-uninstall");
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Debug("Filaed to uninstall print driver from {0}: {1}", printDriveInstallDir, ex);
        }
      }

      // From here on every step runs for every install type, whether or not an install folder was
      // found.
      registrarAdmin.UnregisterMimeTypes();
      ProcessUtils.TerminateProcess("TalrelorPrintCaptureProxy");
      ProcessUtils.TerminateProcess("Talrelor.PrintCapture.Security");
      ProcessUtils.TerminateProcess("Talrelor.Acquisition.FirmwareLoaderHost.exe");

      var msmq = new MsmqAdministration();
      msmq.DeleteAllAppQueues();

      usrAdmin.RemoveOperatorsGroup();
      // Client installs remove only the two deployment client rules and all other types remove the
      // server rules; any exception is ignored, and one on an early rule skips the rules after it.
      try
      {
        if (instType == SelralinInstallType.Eclient)
        {
          FirewallUtil.RemoveRule("UNIFI Deployment Client");
          FirewallUtil.RemoveRule("UNIFI Deployment Client Service");
        }
        else
        {
          FirewallUtil.RemoveRule("UNIFI TCP Port");
          FirewallUtil.RemoveRule("UNIFI HTTP Port");
          FirewallUtil.RemoveRule("UNIFI Oracle Listener");
          FirewallUtil.RemoveRule("UNIFI Service Host");
          FirewallUtil.RemoveRule("Talrelor Database Manager inbound rule");
        }
      }
      catch
      {

      }
      // Ends the firmware loader host again by image name with a forced taskkill; the exit code is
      // not checked.
      ProcessUtils.LaunchAppAndWait("taskkill", " /f /im Talrelor.Acquisition.FirmwareLoaderHost.exe");

      // remove fonts
      CustomActionUtils.RemoveFonts(registrar.InstallDir);

      // cleanup product dirs
      if ((instType == SelralinInstallType.PrintCaptureOnly) || (instType == SelralinInstallType.PluginsAndPrint))
        CleanupServerInstalledFiles(true, serverBinDir);
      else if (instType == SelralinInstallType.PluginsOnly)
        CleanupServerInstalledFiles(false, serverBinDir);
      else
      {
        // Every type not handled above, Client included, has its whole install folder deleted
        // rather than a list of server folders.
        List<string> filesToDel = new List<string>() { registrar.InstallDir };
        FileUtils.DeleteFiles(filesToDel);
      }

      // cleanup registry
      try
      {
        // Passes true for every type except PluginsOnly; any exception is ignored so the MSI and
        // shortcut steps still run.
        DeploymentHelper.CleanupRegistry(instType != SelralinInstallType.PluginsOnly);
      }
      catch
      {
      }
      // MSI database entries are removed for every known driver and product code, installed or
      // not, after files and registry are gone.
      CleanupDriversProductCode();
      CleanupUNIFIProductCode();
      // delete desktop shortcuts
      DeleteDesktopShortcuts();
    }

    /// <summary>
    /// Deletes the server folders DeploymentHelper lists for the drive holding serverBinDir, with
    /// isAppServer choosing the list. A blank serverBinDir falls back to the system drive root such
    /// as C:\, while D:\Talrelor\bin gives D:\.
    /// </summary>
    public static void CleanupServerInstalledFiles(bool isAppServer, string serverBinDir)
    {
      string installDrive = Path.GetPathRoot(Environment.SystemDirectory);
      if (!string.IsNullOrWhiteSpace(serverBinDir))
        installDrive = Path.GetPathRoot(serverBinDir);
      List<string> installDirs = DeploymentHelper.GetServerInstalledDirs(installDrive, isAppServer);
      FileUtils.DeleteFiles(installDirs);
    }

    /// <summary>
    /// Removes the database, then the Oracle inventory, then the Oracle base folder; none of these
    /// calls is wrapped, so an exception stops the rest.
    /// </summary>
    public static void NukeDB()
    {
      var daLib = new DatabaseAdministration();
      daLib.UninstallDatabase(null);

      var oraUtil = new OracleUtil();
      oraUtil.CleanupOracleInventory(false);

      // Cleanup Oracle Base after Inventory DONT CHANGE THE ORDER OF OPERATION ITS DELIBERATE
      oraUtil.CleanupOracleBase();
    }

    /// <summary>
    /// Keys of Instruments_Products are parsed as GUID product codes, and a key that is not a GUID
    /// string throws FormatException. Only products MSI reports as installed are uninstalled, and
    /// exceptions are not caught, so one failure ends the loop.
    /// </summary>
    public static void UninstallDrivers()
    {
      foreach (KeyValuePair<string, string> instrumentProduct in CommonDefs.Instruments_Products)
      {
        Guid productCode = new Guid(instrumentProduct.Key);
        if (MsiUtil.IsProductInstalled(productCode))
          MsiUtil.UninstallProduct(productCode);
      }
    }

    /// <summary>
    /// Each installed product goes through UninstallMsiPackage, which also removes its MSI database
    /// entry and reports rather than throws on failure.
    /// </summary>
    public static void UninstallUNIFIProduct()
    {
      foreach (Guid full_Product in CommonDefs.UNIFI_Products)
      {
        if (MsiUtil.IsProductInstalled(full_Product))
          UninstallMsiPackage(full_Product);
      }
    }

    /// <summary>
    /// Deletes four fixed shortcut paths, then the Talrelor UNIFI programs folder; each path has
    /// its own try, so a failure is reported and the next path is still tried.
    /// </summary>
    internal static void DeleteDesktopShortcuts()
    {
      string publicDesktop = Shell32.GetFolderPath(Shell32.CSIDL_COMMON_DESKTOPDIRECTORY);
      string publicStartMenu = Shell32.GetFolderPath(Shell32.CSIDL_COMMON_STARTMENU);

      List<string> shortcutList = new List<string>()
      {
        Path.Combine(publicDesktop,"UNIFI Portal.lnk"),
        Path.Combine(publicDesktop, "UNIFI Help.lnk"),
        Path.Combine(publicStartMenu, "UNIFI Portal.lnk"),
        Path.Combine(publicStartMenu, "Restart Talrelor Printer Security.lnk")
      };

      foreach (string shortcutName in shortcutList)
      {
        try
        {
          if (File.Exists(shortcutName))
          {
            File.Delete(shortcutName);
            // The log label follows whether the fixed path lies under the common start menu.
            if (shortcutName.StartsWith(publicStartMenu))
              Logger.Info("Start Menu shortcut deleted: " + shortcutName);
            else
              Logger.Info("Desktop shortcut deleted: " + shortcutName);
            continue;
          }

          // When the fixed name is missing and the culture is not English, every UNIFI*.lnk in
          // that folder is deleted instead, covering shortcut names other than the fixed ones. The
          // printer security shortcut does not match this pattern.
          if (!"en".Equals(Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName, StringComparison.InvariantCultureIgnoreCase))
          {
            var shortcuts = new DirectoryInfo(Directory.GetParent(shortcutName).FullName).GetFiles("UNIFI*.lnk", SearchOption.TopDirectoryOnly);
            if (shortcuts.Length > 0)
            {
              foreach (var shortcutItem in shortcuts)
              {
                shortcutItem.Delete();
                if (shortcutName.StartsWith(publicStartMenu))
                  Logger.Info("Start Menu shortcut deleted: " + shortcutItem.FullName);
                else
                  Logger.Info("Desktop shortcut deleted: " + shortcutItem.FullName);
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logger.ReportException("Failed to delete desktop shortcut: " + shortcutName, ex);
        }
      }

      // Builds ALLUSERSPROFILE\Start Menu\Programs\Talrelor UNIFI, which is then deleted with all
      // its contents.
      string unifiMenuDir = Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"),
          "Start Menu", "Programs", "Talrelor UNIFI");

      try
      {
        if (Directory.Exists(unifiMenuDir))
        {
          Directory.Delete(unifiMenuDir, true);
          Logger.Info("Start Menu folder deleted: " + unifiMenuDir);
        }
      }
      catch (Exception ex)
      {
        Logger.ReportException("Failed to delete start menu folder: " + unifiMenuDir, ex);
      }
    }


    #region d-tor cleanup
    /// <summary>
    /// Each code has its own try, so every driver entry is attempted even when one delete fails.
    /// </summary>
    private static void CleanupDriversProductCode()
    {
      foreach (KeyValuePair<string, string> instrumentProduct in CommonDefs.Instruments_Products)
      {
        Guid productCode = new Guid(instrumentProduct.Key);
        try
        {
          // be sure to clean up msi product entries
          MsiUtil.DeleteMsiDatabaseEntry(productCode);
        }
        catch { }
      }
    }

    private static void CleanupUNIFIProductCode()
    {
      foreach (Guid full_Product in CommonDefs.UNIFI_Products)
      {
        try
        {
          // be sure to clean up msi product entries
          MsiUtil.DeleteMsiDatabaseEntry(full_Product);
        }
        catch { }
      }
    }

    /// <summary>
    /// Guid.Empty is skipped. The database entry delete runs even when the uninstall throws,
    /// because each call has its own try and failures are only reported.
    /// </summary>
    private static void UninstallMsiPackage(Guid productCode)
    {
      if (productCode != Guid.Empty)
      {
        try
        {
          // wrap delete with database entry so that if uninstall string not found
          // msi data is deleted to have changes take effect dont change this code
          MsiUtil.UninstallProduct(productCode);
        }
        catch (Exception ex)
        {
          Logger.ReportException("Failed to execute MSI uninstall", ex);
        }
        try
        {
          MsiUtil.DeleteMsiDatabaseEntry(productCode);
        }
        catch (Exception ex)
        {
          Logger.ReportException("Failed to delete MSI database entry", ex);
        }
      }
    }
    #endregion
  }

}
