using System;
using System.IO;
using Talrelor.Deployment.Core;
using System.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using System.Diagnostics;

namespace Talrelor.Deployment.InstallUtil
{
    public class InstallationRegistrarAdmin
    {
        private const string ECLIENT_CLIENT_NAME = @"client\Bin\Talrelor.Deployment.Client.exe";
        private const string ECLIENT_PROGID_VER_1 = "Talrelor.Client.1";
        private const string ECLIENT_SERVER_NAME = @"Server\Bin\Talrelor.Deployment.Client.exe";
        private const string UNIFI_FILE_EXTENSION_KEY = @"Software\Classes\.epl";
        private const string UNIFI_LINK_DISPLAY_NAME = "Unifi Portal Link";
        private const string UNIFI_MIME_TYPE = "application/talrelor-unifi";
        private const string UNIFI_SHELL_OPEN_KEY = @"\shell\open\command";

        private IDeploymentRepository _repository;
        private IDeploymentRepository Repository
        {
            get
            {
                if (_repository == null) _repository = ReflectionUtils.GetRepository();
                return _repository;
            }
        }

        /// <summary>
        /// Determines whether the we can install instrument drivers
        /// </summary>
        /// <returns>true if we can, false otherwise</returns>
        public bool CanInstallInstrumentDrivers()
        {
            using (var lf = new LogFun())
            {
                var reg = new InstallationRegistrar();
                var installed = reg.InstalledItems.FirstOrDefault(item => item.InstallType == InstallType.Mic);
                return installed != null;
            }
        }

        /// <summary>
        /// Returns the database version
        /// </summary>
        /// <returns></returns>
        public string GetDBVersion()
        {
            using (var lf = new LogFun())
            {
                try
                {
                    return Repository.ReadDBVersion();
                }
                catch
                {
                    Logger.Debug("Failed to get database version");
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns the application version
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            using (var lf = new LogFun())
            {
                try
                {
                var reg = new InstallationRegistrar();
                    return reg.Version;
                }
                catch
                {
                    Logger.Debug("Failed to get install version");
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Registers a .Net assembly using REGASM
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="force32Bit"></param>
        public void RegisterAssembly(string assembly, bool force32Bit)
        {
            DotNetUtils.RegisterAssembly(assembly, force32Bit);
        }

        /// <summary>
        /// Registers an installation with the specified details
        /// </summary>
        /// <param name="installName"></param>
        /// <param name="installType"></param>
        /// <param name="displayName"></param>
        /// <param name="msiId"></param>
        /// <param name="version"></param>
        public void RegisterInstall(string installName, string installType, string displayName, string msiId, string version)
        {
            var reg = new InstallationRegistrar();
            reg.RegisterInstall(installName, installType, displayName, msiId, version);
        }

        /// <summary>
        /// Register UNIFI as the default MIME type handler, assumes the server is installed on the local machine
        /// </summary>
        public void RegisterMimeTypes()
        {
            RegisterMimeTypes(true);
        }

        /// <summary>
        /// Register UNIFI as the default MIME type handler
        /// </summary>
        public void RegisterMimeTypes(bool isServerSide)
        {
            try
            {
                using (var lf = new LogFun())
                {
                    var ireg = new InstallationRegistrar();
                    var command = String.Format("\"{0}\" \"%1\"", Path.Combine(ireg.InstallDir, isServerSide ? ECLIENT_SERVER_NAME : ECLIENT_CLIENT_NAME));
                    RegistryUtil.WriteValue(RegistryHive.LocalMachine, UNIFI_FILE_EXTENSION_KEY, String.Empty, ECLIENT_PROGID_VER_1);
                    RegistryUtil.WriteValue(RegistryHive.LocalMachine, UNIFI_FILE_EXTENSION_KEY, "Content Type", UNIFI_MIME_TYPE);

                    var key = String.Format(@"Software\Classes\{0}", ECLIENT_PROGID_VER_1);
                    RegistryUtil.WriteValue(RegistryHive.LocalMachine, key, String.Empty, UNIFI_LINK_DISPLAY_NAME);
                    RegistryUtil.WriteValue(RegistryHive.LocalMachine, key, "EditFlags", 0x00010000u);

                    key = String.Format(@"Software\Classes\{0}\CurVer", ECLIENT_PROGID_VER_1);
                    RegistryUtil.WriteValue(RegistryHive.LocalMachine, key, String.Empty, ECLIENT_PROGID_VER_1);

                    key = String.Format(@"Software\Classes\{0}{1}", ECLIENT_PROGID_VER_1, UNIFI_SHELL_OPEN_KEY);
                    RegistryUtil.WriteValue(RegistryHive.LocalMachine, key, String.Empty, command);
                }
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: Failed to register UNIFI MIME type: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Registers performance counters
        /// </summary>
        /// <param name="consolidatedExports"></param>
        /// <param name="assemblyFolder"></param>
        public void RegisterPerformanceCounters(string consolidatedExports, string assemblyFolder)
        {
            using (var lf = new LogFun(consolidatedExports, assemblyFolder))
            {
                InstallationRegistrar.DoPerformanceCounterRegistration(consolidatedExports, assemblyFolder, false);
            }
        }

        /// <summary>
        /// Installs a service from the specified assembly
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="force32Bit"></param>
        public void RegisterService(string assembly, bool force32Bit)
        {
            assembly = assembly.TrimEnd('\0');
            using (var lf = new LogFun(assembly, force32Bit))
            {
                DotNetUtils.RegisterService(assembly, force32Bit);
            }
        }

        /// <summary>
        /// Sets the script host for CScript/WScript, which can cause problems with the UNIFI installer
        /// </summary>
        /// <param name="scriptHost"></param>
        public void SetScriptHost(string scriptHost)
        {
            if (!scriptHost.Equals("cscript", StringComparison.InvariantCultureIgnoreCase) &&
                !scriptHost.Equals("wscript", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("Invalid script host", "scriptHost");
            }
            var result = ProcessUtils.LaunchAppAndWait("cscript.exe", "//h:" + scriptHost);
            if (result != 0)
            {
                var message = "Failed to set scripting host: " + scriptHost;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Sets the version for this installation.
        /// </summary>
        /// <param name="version">version number</param>
        /// <param name="versionComment">build comment</param>
        public void SetVersion(string version, string versionComment)
        {
            version = version.TrimEnd('\0');
            versionComment = versionComment.TrimEnd('\0');

            using (var lf = new LogFun(version, versionComment))
            {
                var reg = new InstallationRegistrar();
                reg.SetVersion(version, versionComment);
            }
        }

        /// <summary>
        /// Unregisters a .Net assembly using REGASM
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="force32Bit"></param>
        public void UnregisterAssembly(string assembly, bool force32Bit)
        {
            DotNetUtils.UnregisterAssembly(assembly, force32Bit);
        }

        /// <summary>
        /// Removes information about the installation with the specified name
        /// </summary>
        /// <param name="installName"></param>
        public void UnregisterInstall(string installName)
        {
            installName = installName.TrimEnd('\0');
            using (new LogFun(installName))
            {
                try
                {
                    var reg = new InstallationRegistrar();
                    reg.UnregisterInstallation(installName);
                }
                catch (Exception ex)
                {
                    Logger.ReportException("ERROR: Failed to unregister installation: " + ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Restores any MIME types that were registered
        /// </summary>
        public void UnregisterMimeTypes()
        {
            try
            {
                using (new LogFun())
                {
                    RegistryUtil.DeleteKey(RegistryHive.LocalMachine, UNIFI_FILE_EXTENSION_KEY);
                    RegistryUtil.DeleteKey(RegistryHive.LocalMachine, String.Format(@"Software\Classes\{0}", ECLIENT_PROGID_VER_1));
                }
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: Failed to register UNIFI MIME type: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Unregisters performance counters
        /// </summary>
        /// <param name="consolidatedExports"></param>
        /// <param name="assemblyFolder"></param>
        public void UnregisterPerformanceCounters(string consolidatedExports, string assemblyFolder)
        {
            var reg = new InstallationRegistrar();
            reg.UnregisterPerformanceCounters(consolidatedExports, assemblyFolder);
        }

        /// <summary>
        /// Un-installs a service with the specified assembly name
        /// </summary>
        /// <param name="assembly"></param>
        public void UnregisterService(string assembly, bool force32Bit)
        {
            DotNetUtils.UnregisterService(assembly, force32Bit);
        }

        #region Internal Methods

        /// <summary>
        /// Register install directory by product code
        /// </summary>
        /// <param name="productCode"></param>
        /// <param name="pathKey"></param>
        /// <param name="path"></param>
        internal void RegisterInstallDir(Guid productCode, string pathKey, string path)
        {
            var reg = new InstallationRegistrar();
            reg.SetInstallPath(productCode, pathKey, path);
        }

        /// <summary>
        /// Saves an audit event about the upgrade from one version to another
        /// </summary>
        /// <param name="name">Name of the component being upgraded</param>
        /// <param name="oldVersion">Previous version of the component</param>
        /// <param name="newVersion">New version of the component</param>
        internal void SaveUpgradeNotification(string name, string oldVersion, string newVersion)
        {
            name = name.TrimEnd('\0');
            oldVersion = oldVersion.Trim('\0');
            newVersion = newVersion.TrimEnd('\0');

            var method = Repository.GetType().GetMethod("SaveNotification", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            var parameters = new object[] {
                "DepUpgradeInstaller",
                new[] {
                    "name", name, "false",
                    "oldVersion", oldVersion, "false",
                    "newVersion", newVersion, "false"
                }
            };

            method.Invoke(Repository, parameters);
            Logger.Debug("Audit upgrade event saved");
        }

        /// <summary>
        /// Write database version to the repository
        /// </summary>
        internal void SetDBVersion(string dbVersion)
        {
            Repository.SaveDBVersion(dbVersion);
            Logger.Info("DB Version updated to: {0}", dbVersion);
        }

        #endregion
    }
}
