/*
 * Lets installer custom actions, which cannot load the deployment core, use the installation
 * registrar through the Talrelor.Deployment.InstallUtil program ("Registrar" command) that lives in
 * the registered install folder (HKLM\SOFTWARE\Talrelor\UNIFI, INSTALLDIR). Whether the database
 * is local is read from the registrar's registry entry (HKLM\SOFTWARE\Talrelor\UNIFI\Db, HomePath).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Registers and unregisters installations through the InstallUtil program.
    /// </summary>
    public static class InstallUtilWrapper
    {
        private const string RegRootKey = @"SOFTWARE\Talrelor\UNIFI";
        private const string RegDbKey = @"SOFTWARE\Talrelor\UNIFI\Db";
        private const string InstallUtilExe = "Talrelor.Deployment.InstallUtil.exe";

        /// <summary>
        /// True when this machine holds the database (the registrar recorded a database home path).
        /// </summary>
        public static bool DbIsLocal
        {
            get { return !string.IsNullOrEmpty(RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegDbKey, "HomePath", string.Empty) as string); }
        }

        /// <summary>
        /// Removes the registration of the installation named <paramref name="installType"/>.
        /// </summary>
        public static void UnregisterInstall(string installType)
        {
            RunRegistrar(string.Format("Registrar UnregisterInstall \"/name={0}\"", installType));
        }

        /// <summary>
        /// Registers an instrument driver installation and each of its named install paths.
        /// </summary>
        public static void RegisterDriverInstall(string installType, string productName, string productCode, string productVersion,
                                                 Dictionary<string, string> installPaths)
        {
            RunRegistrar(string.Format("Registrar RegisterInstall \"/name={0}\" \"/productName={1}\" \"/productCode={2}\" \"/version={3}\" /type=InstrumentDriver",
                                       installType, productName, productCode, productVersion));
            if (installPaths == null)
                return;
            foreach (var pair in installPaths)
            {
                RunRegistrar(string.Format("Registrar RegisterInstallDir \"/productCode={0}\" \"/pathName={1}\" \"/path={2}\"",
                                           productCode, pair.Key, pair.Value));
            }
        }

        /// <summary>
        /// Runs InstallUtil with the arguments; a non-zero exit code throws.
        /// </summary>
        private static void RunRegistrar(string args)
        {
            string installDir = RegistryUtil.ReadValue(RegistryHive.LocalMachine, RegRootKey, "INSTALLDIR", string.Empty) as string;
            if (string.IsNullOrEmpty(installDir))
                throw new InvalidOperationException("The install folder is not registered (HKLM\\" + RegRootKey + " INSTALLDIR).");

            string exe = Path.Combine(installDir, InstallUtilExe);
            int rc = ProcessUtils.LaunchAppAndWait(exe, installDir, args);
            if (rc != 0)
                throw new Exception(string.Format("{0} {1} failed with exit code {2}", InstallUtilExe, args, rc));
        }
    }
}
