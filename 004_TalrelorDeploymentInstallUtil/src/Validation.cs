/*
 * Checks the machine state after an install or uninstall. The install check requires every listed
 * Windows service and HKLM registry key to exist. The uninstall check requires them all to be
 * gone, and every file and folder under the product folders must be gone or scheduled for deletion
 * at reboot in a workable order. Each check logs one line per item, keeps going after a failure
 * and returns true only if nothing failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    class Validation
    {
        /// <summary>
        /// Folder paths relative to the install drive; ValidateUninstall combines each one with the
        /// drive it is given.
        /// </summary>
        readonly List<string> folders = new List<string>()
		{
			"Program Files\\Talrelor\\UNIFI",
			"Program Files\\startlistener",
			"Program Files (x86)\\Talrelor",
            "Talrelor"
		};

        /// <summary>
        /// Snapshot taken when the object is built; services added or removed later are not seen by
        /// this instance.
        /// </summary>
        readonly ServiceController[] installedServices = ServiceController.GetServices();

        /// <summary>
        /// Subkeys of HKEY_LOCAL_MACHINE; a key counts as present when OpenSubKey returns non-null.
        /// </summary>
        readonly List<string> registryKeys = new List<string>()
        {
            @"SOFTWARE\Talrelor\UNIFI\",
            @"SOFTWARE\ORACLE\KEY_UNIFI\",
            @"SOFTWARE\ORACLE\KEY_UNIFI12C\"
        };

        readonly List<string> services = new List<string>()
        {
            "Talrelor DHCP Server",
            "Talrelor Metrics Publisher",
            "SelralinServiceHost",
            "Talrelor.Acquisition.FileService",
            "OracleRESTListener"
        };

        public bool ValidateInstall()
        {
            var rc = true;
            foreach (var service in services)
            {
                
                var installed = installedServices.Any(s => s.ServiceName == service);
                if (!installed)
                {
                    Logger.Debug("Install not valid - Service not installed: " + service);
                    rc = false;
                }
                else
                {
                    Logger.Debug("Service installed: " + service);
                }
            }
            foreach (var registryKey in registryKeys)
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey);
                if (key == null)
                {
                    Logger.Info("Install not valid - Registry key not installed: " + registryKey);
                    rc = false;
                }
                else
                {
                    Logger.Info("Registry key installed: " + registryKey);
                    key.Close();
                }
            }
            Logger.Info(rc ? "Install valid" : "Install not valid");
            return (rc);
        }

        public bool ValidateUninstall(string installDrive)
        {
            var rc = true;

            const string PendingFileRenameKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager";

            // Windows stores this value as pairs of paths, source then destination. An empty
            // destination means the source is deleted at the next reboot.
            var pendingDelFiles = (string[]) Registry.GetValue(PendingFileRenameKey, "PendingFileRenameOperations", null);
            var regList = new List<string>();
            if (pendingDelFiles != null)
            {
                // Keeps only delete entries, where the even index i has an empty partner at i+1.
                // It lowercases the path and drops the four-character "\??\" prefix, so
                // "\??\C:\Data\a.dll" becomes "c:\data\a.dll" and can be compared with the
                // lowercased leftovers.
                for (var i = 0; i < pendingDelFiles.Length; i += 2) if (string.IsNullOrEmpty(pendingDelFiles[i + 1])) regList.Add(pendingDelFiles[i].ToLower().Substring(4, pendingDelFiles[i].Length - 4));
            }

            // Collects every file and folder still on disk under the product folders that exist.
            var leftoverList = new List<string>();
            foreach (var path in folders)
            {
                var tmpFolder = Path.Combine(installDrive, path);
                var exists = Directory.Exists(tmpFolder);
                if (exists) ParsePath(tmpFolder, leftoverList);
            }

            // Any path on disk with no pending delete entry survives the reboot, so it fails the
            // check.
            var allDiffs = leftoverList.Except(regList).ToList();
            foreach (var item in allDiffs)
            {
                var leftover = item;
                rc = false;
                Logger.Warn("File or Folder will not be removed: " + leftover);
            }

            // Pending deletes run in list order, and a folder cannot be removed while it still has
            // contents. A parent scheduled ahead of its own child therefore fails the check.
            foreach (var item in leftoverList)
            {
                var leftover = item;
                var index = regList.IndexOf(leftover);
                if (index + 1 <= regList.Count)
                {
                    var parent = Directory.GetParent(leftover).ToString();
                    var parentIndex = regList.IndexOf(parent);
                    // A parent that is not scheduled for deletion has no order to check.
                    if (parentIndex == -1)
                    {
                        continue;
                    }
                    if (parentIndex < index)
                    {
                        rc = false;
                        Logger.Warn("PendingFileRenameRegistry key is in the wrong order: {1} comes before {0}", leftover, parent);
                    }
                }
            }

            if (rc)
            {
                Logger.Info("All folders/files have been removed or are marked for deletion on Reboot.");
            }

            // The reverse of the install checks: each service or key still present makes the
            // uninstall invalid.
            foreach (var service in services)
            {

                var installed = installedServices.Any(s => s.ServiceName == service);
                if (installed)
                {
                    Logger.Info("Uninstall not valid - Service still installed: " + service);
                    rc = false;
                }
                else
                {
                    Logger.Info("Service uninstalled: " + service);
                }
            }

            foreach (var registryKey in registryKeys)
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey);
                if (key != null)
                {
                    Logger.Info("Uninstall not valid - Registry key still installed: " + registryKey);
                    key.Close();
                    rc = false;
                }
                else
                {
                    Logger.Info("Registry key uninstalled: " + registryKey);
                }
            }
            Logger.Info(rc ? "Uninstall valid" : "Uninstall not valid");
            return (rc);
        }

        private static void ParsePath(string folder, List<string> leftoverList)
        {
            // Depth-first, adding a folder only after its subfolders and files. For c:\x holding
            // sub\f.txt and g.txt, the order is f.txt, sub, g.txt, then x. This
            // child-before-parent order is the one the pending delete list needs.
            var dirList = Directory.GetDirectories(folder);
            foreach (var dir in dirList) ParsePath(dir, leftoverList);
            leftoverList.AddRange(Directory.GetFiles(folder).Select(file => file.ToLower()));
            leftoverList.Add(folder.ToLower());
        }

        /// <summary>
        /// Checks the system path for folders left behind by the Talrelor software.
        /// </summary>
        /// <returns>True if no Talrelor folders in System path</returns>
        private static bool ValidateSystemPath()
        {
            var sysPath = Environment.GetEnvironmentVariable("Path");
            if (string.IsNullOrEmpty(sysPath))
                return true;
            // Entries are compared after uppercasing, so the name is found in any letter case.
            var paths = sysPath.Split(';');
            return !paths.Any(p => p.ToUpper().Contains("TALRELOR"));
        }
    }
}
