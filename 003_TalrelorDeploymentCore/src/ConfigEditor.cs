/*
 * Rewrites the suite's XML configuration files and related settings so that installed components
 * point at a given application server host and ports, and sets logging and metrics switches in
 * every config found. Each entry point asks InstallationRegistrar which install type and
 * directories apply, refuses install types it does not support, then loads each file into the
 * private ConfigFile wrapper, edits it in memory and saves it. ConfigFile holds one parsed XML
 * tree per file, so a change reaches disk only when Save is called on that instance. The rename
 * path also rewrites tnsnames.ora as text and updates the ServiceUris row of cor_setting through
 * SQL*Plus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core
{
    public class ConfigEditor
    {
        /// <summary>
        /// Reads the configUri app setting that GetServerUri picks for this install type and
        /// returns its host as parsed by UriBuilder.
        /// </summary>
        public static string GetAppServerName()
        {
            var serverUri = GetServerUri();
            var builder = new UriBuilder(serverUri);

            return builder.Host;
        }

        /// <summary>
        /// Same lookup as GetAppServerName, but returns the port that UriBuilder reports for the
        /// configUri value.
        /// </summary>
        public static int GetAppServerTcpPort()
        {
            var serverUri = GetServerUri();
            var builder = new UriBuilder(serverUri);

            return builder.Port;
        }

        /// <summary>
        /// Reads without saving. Throws when the file has no configuration root, no appSettings
        /// section, no such key or no value attribute on it.
        /// </summary>
        public static string GetAppSettingValue(string fileName, string keyName)
        {
            var configFile = new ConfigFile(fileName);
            return configFile.GetAppSettingValue(keyName);
        }

        /// <summary>
        /// Adds the key when it is absent instead of failing, and writes the file at once,
        /// including the port placeholder tokens that LoadFile replaced.
        /// </summary>
        public static void SetAppSettingValue(string fileName, string keyName, string newValue)
        {
            var configFile = new ConfigFile(fileName);
            configFile.SetAppSettingValue(keyName, newValue);
            configFile.Save();
        }

        /// <summary>
        /// Visits only the config files that GetAllConfigs found on disk. Each one is loaded,
        /// changed and saved on its own, so an exception part way through leaves the earlier files
        /// already written.
        /// </summary>
        public static void SetLogLevelAll(LogLevel logLevel)
        {
            using (new LogFun(logLevel))
            {
                IEnumerable<string> allConfigs = GetAllConfigs();
                foreach (string configFile in allConfigs)
                {
                    var file = new ConfigFile(configFile);
                    file.SetLogLevel(logLevel);
                    file.Save();
                }
            }
        }

        /// <summary>
        /// Files without a SelralinLogging/metrics element are left unchanged in content but are still
        /// saved, so LoadFile's placeholder substitutions are written back to them too.
        /// </summary>
        public static void SetMetricStateAll(bool enabled)
        {
            using (new LogFun(enabled))
            {
                IEnumerable<string> allConfigs = GetAllConfigs();
                foreach (string configFile in allConfigs)
                {
                    var file = new ConfigFile(configFile);
                    file.SetMetricsState(enabled);
                    file.Save();
                }
            }
        }

        /// <summary>
        /// Only a client install is accepted. Any other install type logs its base type and device
        /// type id and throws before any file is touched.
        /// </summary>
        public void UpdateClientConfigs(string appServerName, int appServerTcpPort, int appServerHttpPort)
        {
            using (new LogFun(appServerName, appServerTcpPort, appServerHttpPort))
            {
                var reg = new InstallationRegistrar();
                if (reg.IsClient == false)
                {
                    Logger.Info("BASETYPE=" + reg.BaseType);
                    Logger.Info("DEVICETYPEID=" + reg.DeviceTypeId);
                    throw new Exception("UpdateClientConfig only allowed to run on a Client system");
                }

                var file = new ConfigFile(reg.ClientBinDir + @"\Talrelor.Deployment.Client.exe.config");
                var file2 = new ConfigFile(reg.ClientServiceBinDir + @"\Talrelor.Deployment.Client.exe.config");

                file.SetAppSettingValue("serverName", appServerName);
                // serverPort takes the HTTP port as a decimal string, while configUri takes the
                // TCP port. For example, host lab01, TCP 8000 and HTTP 8080 give serverPort "8080"
                // and a configUri on lab01 port 8000.
                file.SetAppSettingValue("serverPort", appServerHttpPort.ToString("D"));
                file.UpdateAppSettingUriValue("configUri", appServerName, appServerTcpPort);

                file2.SetAppSettingValue("serverName", appServerName);
                file2.SetAppSettingValue("serverPort", appServerHttpPort.ToString("D"));
                file2.UpdateAppSettingUriValue("configUri", appServerName, appServerTcpPort);

                // The print capture files are saved inside this call, before file and file2 below,
                // so a failure in those two saves leaves the print capture files already changed.
                UpdatePrintDriverConfigFiles(appServerName, appServerTcpPort);

                file.Save();
                file2.Save();
            }
        }

        /// <summary>
        /// Accepted only on an LND server. The service host config gets the application server host
        /// and TCP port in configUri, and its SelralinServices element gets the local LND port and the
        /// server bin directory.
        /// </summary>
        public void UpdateLndConfigs(string appServerName, int tcpPort, int lndTcpPort)
        {
            var reg = new InstallationRegistrar();
            if (reg.IsLNDServer == false)
            {
                throw new Exception("UpdateLndConfig only allowed to run on an LND system");
            }

            var file = new ConfigFile(reg.ServerBinDir + @"\Talrelor.ServiceHost.exe.config");
            file.UpdateAppSettingUriValue("configUri", appServerName, tcpPort);
            file.UpdateSelralinServicesDefaultPort(lndTcpPort);
            file.UpdateSelralinServicesDefaultPath(reg.ServerBinDir);

            string tnsNamesPath = Path.Combine(reg.OracleClientDir, "tnsnames.ora");
            // tnsnames.ora is written to disk here, with the default port 1521, before either XML
            // file is saved.
            this.UpdateTnsName(tnsNamesPath, appServerName);

            // The instrument server config is optional. When present it is saved at once with the
            // same host and TCP port.
            if (File.Exists(reg.ServerBinDir + @"\InstrumentServer.exe.config"))
            {
                var iSrv = new ConfigFile(reg.ServerBinDir + @"\InstrumentServer.exe.config");
                iSrv.UpdateAppSettingUriValue("configUri", appServerName, tcpPort);
                iSrv.Save();
            }

            file.Save();

            InstallationSummaryLog.WriteLog("LND configuration updated to connect to Application Server: " + appServerName);
        }

        public void UpdatePrintDriverConfigFiles(string appServerName, int appServerTcpPort)
        {
            using (new LogFun(appServerName, appServerTcpPort))
            {
                var reg = new InstallationRegistrar();
                var files = new List<ConfigFile>();

                if (reg.IsLNDServer)
                {
                    throw new Exception("Operation not supported on LND system.");
                }

                if (reg.IsClient)
                {
                    files.Add(new ConfigFile(reg.ClientPrintCaptureDir + @"\Talrelor.PrintCapture.Client.exe.config"));
                    files.Add(new ConfigFile(reg.ClientPrintCaptureDir + @"\Talrelor.PrintCapture.Security.exe.config"));
                }

                if (reg.IsWorkstation || reg.IsAppServer)
                {
                    files.Add(new ConfigFile(reg.ServerBinDir + @"\Talrelor.PrintCapture.Client.exe.config"));
                    files.Add(new ConfigFile(reg.ServerBinDir + @"\Talrelor.PrintCapture.Security.exe.config"));
                }

                foreach (ConfigFile file in files)
                {
                    file.UpdateAppSettingUriValue("configUri", appServerName, appServerTcpPort);
                    file.UpdateAppSettingUriValue("serverUri", appServerName, appServerTcpPort);
                    file.Save();
                }
            }
        }

        /// <summary>
        /// Points a workstation or application server install at its own machine name. It rejects
        /// only client and LND installs, edits four files in the server bin directory plus the
        /// print capture and instrument server configs, and then updates the database service URIs
        /// with the fixed ports 58070 and 58080.
        /// </summary>
        public void UpdateUnifiConfigs()
        {
            var reg = new InstallationRegistrar();
            string dir = reg.ServerBinDir;

            if (reg.IsClient || reg.IsLNDServer)
            {
                throw new Exception("UpdateWorkstationConfig only allowed to run on Workstation");
            }

            string newMachineName = Environment.MachineName;
            Logger.Info("Renaming host to {0}...\n", newMachineName);

            try
            {
                var file = new ConfigFile(dir + @"\Talrelor.Deployment.Client.exe.config");
                var file2 = new ConfigFile(dir + @"\Talrelor.Capture.TransportEngine.Upload.exe.config");
                var file3 = new ConfigFile(dir + @"\Talrelor.Portal.exe.config");
                var file4 = new ConfigFile(dir + @"\Settings.xml");

                Logger.Info("Editing config files...");
                file.SetAppSettingValue("serverName", newMachineName);
                // AlterAppSettingUriValue changes only the host and keeps each URI's existing
                // port.
                file.AlterAppSettingUriValue("configUri", newMachineName);
                file2.AlterAppSettingUriValue("configUri", newMachineName);
                file3.AlterAppSettingUriValue("configUri", newMachineName);
                // Settings.xml is loaded through ConfigFile only for its parsed tree. Its
                // AppServerURI values are edited by character position with
                // UpdateHostValue_OldStyle, not with UriBuilder.
                EditSettingsXml(file4.XmlRoot, newMachineName);
                // This call and the instrument server block below save their files before the four
                // saves that follow.
                UpdatePrintDriverConfigFiles(newMachineName, Constants.DefaultTcpPort);

                if (File.Exists(reg.ServerBinDir + @"\InstrumentServer.exe.config"))
                {
                    var iSrv = new ConfigFile(reg.ServerBinDir + @"\InstrumentServer.exe.config");
                    iSrv.UpdateAppSettingUriValue("configUri", newMachineName, Constants.DefaultTcpPort);
                    iSrv.Save();
                }

                file.Save();
                file2.Save();
                file3.Save();
                file4.Save();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                Logger.Error("\nRename aborted.\nPlease fix the errors listed above and run the utility again.");
                return;
            }

            Logger.Info("Updating database...");

            // Runs only after every file save has succeeded. An exception from the SQL*Plus step
            // is not caught here.
            UpdateServiceUris(newMachineName, Constants.DefaultTcpPort, Constants.DefaultHttpPort);

            Logger.Info("\nRename complete.\nYou must reboot your machine in order to ensure that all services get updated.");
        }

        internal void EditSettingsXml(XElement setConfig, string currentName)
        {
            // Covers AppServerURI elements at any depth. Each value must have a colon after the
            // host, as UpdateHostValue_OldStyle requires.
            IEnumerable<XElement> xs = setConfig.Descendants("AppServerURI").Select(e => e);
            foreach (XElement x in xs)
            {
                string oldValue = x.Value;
                string newValue = ConfigFile.UpdateHostValue_OldStyle(oldValue, currentName);
                x.Value = newValue;
            }
        }

        /// <summary>
        /// Replaces the whole ServiceUris setting with an XML block and then commits and exits
        /// SQL*Plus. In that block the default prefix is net.tcp on the TCP port, and the three
        /// named service URIs are http on the HTTP port.
        /// </summary>
        public static void UpdateServiceUris(string machineName, uint serverTcpPort, uint httpPort)
        {
            // Doubling single quotes keeps the name inside the SQL string literal, so O'Neil
            // becomes O''Neil. A null name becomes empty.
            string safeMachineName = (machineName ?? string.Empty).Replace("'", "''");
            string qry = string.Format(@"update cor_setting
                            set setting = '
                            <xmlSetting>
	                              <serviceUriSetup defaultPrefix=""net.tcp://{0}:{1}/"">
		                            <serviceUri name=""DeploymentWeb"" uri=""http://{0}:{2}//DeploymentWeb""/>
		                            <serviceUri name=""DeploymentClientDownloadService"" uri=""http://{0}:{2}//DeploymentClientDownloadService""/>
		                            <serviceUri name=""DeploymentServerFileListService"" uri=""http://{0}:{2}//DeploymentServerFileListService""/>
	                              </serviceUriSetup>
	                            </xmlSetting>'
                            where KEY='ServiceUris';
                            commit;
                            exit;",
                safeMachineName, serverTcpPort, httpPort);

            string output;
            int res = SqlPlusUtils.LaunchSqlScriptAsSelralinStaticUser(qry, DatabaseUtils.GetDbPassword(), out output);
            // Any non-zero result from SqlPlusUtils is reported as one generic exception, and the
            // output text is not inspected.
            if (res != 0) throw new Exception("Failed to update service uris");
        }

        /// <summary>
        /// Builds a fixed list of candidate config paths from the server, client and client service
        /// bin directories, in a fixed order, and keeps only those that exist. An install with none
        /// of them yields an empty list.
        /// </summary>
        private static IEnumerable<string> GetAllConfigs()
        {
            List<string> configFiles = new List<string>();
            InstallationRegistrar reg = new InstallationRegistrar();
            string file;

            file = Path.Combine(reg.ServerBinDir, "Talrelor.ServiceHost.exe.config");

            if (File.Exists(file))
                configFiles.Add(file);

            file = Path.Combine(reg.ServerBinDir, "Talrelor.Portal.exe.config");

            if (File.Exists(file))
                configFiles.Add(file);

            file = Path.Combine(reg.ClientBinDir, "Talrelor.Portal.exe.config");

            if (File.Exists(file))
                configFiles.Add(file);

            file = Path.Combine(reg.ClientBinDir, "Talrelor.Deployment.Client.exe.config");

            if (File.Exists(file))
                configFiles.Add(file);

            file = Path.Combine(reg.ClientServiceBinDir, "Talrelor.Deployment.Client.exe.config");

            if (File.Exists(file))
                configFiles.Add(file);

            file = Path.Combine(reg.ServerBinDir, "Talrelor.PrintCapture.Security.exe.config");

            if (File.Exists(file))
                configFiles.Add(file);

            file = Path.Combine(reg.ServerBinDir, "Talrelor.PrintCapture.Client.exe.config");

            if (File.Exists(file))
                configFiles.Add(file);

            return configFiles;
        }

        /// <summary>
        /// The install type checks run in sequence and a later match replaces an earlier one, so a
        /// system flagged both client and workstation reads the service host config. An install of
        /// none of these types throws with its base type.
        /// </summary>
        private static string GetServerUri()
        {
            InstallationRegistrar reg = new InstallationRegistrar();
            ConfigFile configFile = null;

            if (reg.IsClient)
            {
                configFile = new ConfigFile(reg.ClientServiceBinDir + @"\Talrelor.Deployment.Client.exe.config");
            }

            if (reg.IsLNDServer)
            {
                configFile = new ConfigFile(reg.ServerBinDir + @"\Talrelor.ServiceHost.exe.config");
            }

            if (reg.IsWorkstation || reg.IsAppServer)
            {
                configFile = new ConfigFile(reg.ServerBinDir + @"\Talrelor.ServiceHost.exe.config");
            }

            if (configFile == null)
                throw new Exception("The current install type is not supported: " + reg.BaseType);

            return configFile.GetAppSettingValue("configUri");
        }

        /// <summary>
        /// Edits the UNIFI entry as plain text rather than XML and writes the whole file back.
        /// </summary>
        private void UpdateTnsName(string fileName, string serverName, int port = 1521)
        {
            var sTnsNames = File.ReadAllText(fileName);
            // The block runs from UNIFI = (not LISTENER_UNIFI =) up to the next line that starts
            // in column 1, so it holds the whole UNIFI entry and no later entry.
            var uniMatch = Regex.Match(sTnsNames, @"\bUNIFI\s*=(?:(?!^\S).)*",
                RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);
            var unifiBlock = uniMatch.Value;
            var newBlock = unifiBlock;
            // Every HOST and PORT pair inside the block is rewritten. For example, (HOST = old)
            // becomes (HOST = lab01) and (PORT=1522) becomes (PORT = 1521).
            newBlock = Regex.Replace(newBlock, @"\(\s*HOST\s*=\s*.*?\)", "(HOST = " + serverName + ")");
            newBlock = Regex.Replace(newBlock, @"\(\s*PORT\s*=\s*.*?\)", @"(PORT = " + port.ToString("D") + ")");
            // This match ignores case, like the match that built newBlock.
            var newTnsNames = Regex.Replace(sTnsNames, @"\bUNIFI\s*=(?:(?!^\S).)*", newBlock,
                RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.IgnoreCase);
            File.WriteAllText(fileName, newTnsNames);
            Logger.Debug("Updated TNS Names: " + fileName + "\r\n" + newTnsNames);
        }

        /// <summary>
        /// Wraps one config file. LoadFile reads and parses it once at construction, the edit
        /// methods change only the in-memory tree, and Save overwrites the original path. Most
        /// edits need a root element named configuration and throw otherwise.
        /// </summary>
        private class ConfigFile
        {
            public ConfigFile(string fileName)
            {
                LoadFile(fileName);
            }

            private string _fileDisplayName;
            private string _fileName;

            private XElement _xmlRoot;

            public XElement XmlRoot
            {
                get { return _xmlRoot; }
            }

            public static string UpdateHostValue_OldStyle(string value, string currentName)
            {
                int delimFirstPos = value.IndexOf("://") + 2;
                int hostFirstPos = delimFirstPos + 1;
                int delimLastPos = value.IndexOf(":", hostFirstPos);
                string temp = value.Remove(hostFirstPos, delimLastPos - hostFirstPos);
                return temp.Insert(hostFirstPos, currentName);
            }

            /// <summary>
            /// Passing -1 tells UpdateAppSettingUriValue to keep the URI's current port.
            /// </summary>
            public void AlterAppSettingUriValue(string keyName, string newMachineName)
            {
                UpdateAppSettingUriValue(keyName, newMachineName, -1);
            }

            public string GetAppSettingValue(string keyName)
            {
                if (_xmlRoot.Name != "configuration")
                {
                    throw new Exception("Failed to parse config file (invalid root name): " + _fileName);
                }

                XElement xAppSettings = _xmlRoot.Element("appSettings");
                if (xAppSettings == null)
                {
                    throw new Exception("Failed to parse config file (could not find appSettings section): " + _fileName);
                }

                // The first add element with the key wins. Every add element scanned before it
                // must carry a key attribute.
                IEnumerable<XElement> matches = xAppSettings
                    .Elements("add")
                    .Where(x => x.Attribute("key").Value == keyName);

                XElement e = matches.FirstOrDefault();
                if (e == null)
                    throw new Exception("Specified app setting key name was not found in the config file: " + keyName);

                XAttribute att = e.Attribute("value");
                if (att == null)
                    throw new Exception("Specified app setting value was not found in the config file: " + keyName);

                return att.Value;
            }

            public void Save()
            {
                // The saved file carries LoadFile's placeholder substitutions, so the tokens are
                // replaced on disk as well.
                _xmlRoot.Save(_fileName);
                Logger.Debug("Config file saved: " + _fileName);
            }

            /// <summary>
            /// A missing key is appended as a new add element at the end of appSettings. An
            /// existing one has only its value attribute changed.
            /// </summary>
            public void SetAppSettingValue(string keyName, string newValue)
            {
                if (_xmlRoot.Name != "configuration")
                {
                    throw new Exception("Failed to parse config file (invalid root name): " + _fileName);
                }

                XElement xAppSettings = _xmlRoot.Element("appSettings");
                if (xAppSettings == null)
                {
                    throw new Exception("Failed to parse config file (could not find appSettings): " + _fileName);
                }

                IEnumerable<XElement> matches = xAppSettings.Elements("add").Where(x => x.Attribute("key").Value == keyName);
                XElement eleTarget = matches.FirstOrDefault();

                if (eleTarget == null)
                {
                    eleTarget = new XElement("add");
                    eleTarget.SetAttributeValue("key", keyName);
                    eleTarget.SetAttributeValue("value", newValue);
                    xAppSettings.Add(eleTarget);
                }
                else
                {
                    eleTarget.SetAttributeValue("value", newValue);
                }

                Logger.Write(LogLevel.Debug, Constants.LogArea, _fileDisplayName + " - Updated AppSetting:" + keyName + ".  New value=" + newValue);
            }

            public void SetLogLevel(LogLevel logLevel)
            {
                // The level name is written in the enum's general format, for example Debug.
                SetAppSettingValue("Talrelor.Lib.Logging.Level", logLevel.ToString("G"));
            }

            /// <summary>
            /// Changes only the tree, and the caller saves. The attribute is written as True or
            /// False, from bool.ToString.
            /// </summary>
            public void SetMetricsState(bool enabled)
            {
                // Get the metric element
                if (_xmlRoot.Name != "configuration")
                {
                    throw new Exception("Failed to parse config file: " + _fileName);
                }

                XElement eleLogging = _xmlRoot.Element("SelralinLogging");

                if (eleLogging == null)
                {
                    Logger.Debug("Skipping config file.  No logging section.");
                    return; // Some config files don't have logging configuration
                }

                XElement eleMetric = eleLogging.Element("metrics");

                if (eleMetric == null)
                {
                    Logger.Debug("Skipping file.  No metrics section.");
                    return;
                }

                eleMetric.SetAttributeValue("enabled", enabled.ToString());
            }

            /// <summary>
            /// The host is always replaced. The port is replaced only when port is zero or more,
            /// and the key must already exist.
            /// </summary>
            public void UpdateAppSettingUriValue(string keyName, string newMachineName, int port)
            {
                if (_xmlRoot.Name != "configuration")
                {
                    throw new Exception("Failed to parse config file (invalid root name): " + _fileName);
                }

                XElement xAppSettings = _xmlRoot.Element("appSettings");
                if (xAppSettings == null)
                {
                    throw new Exception("Failed to parse config file (could not find appSettings): " + _fileName);
                }

                IEnumerable<XElement> matches = xAppSettings.Elements("add").Where(x => x.Attribute("key").Value == keyName);
                XElement eleTarget = matches.FirstOrDefault();

                if (eleTarget == null)
                    throw new Exception("Could not find appSetting to update: " + keyName);

                // The matched element must have a value attribute.
                var value = eleTarget.Attribute("value").Value;
                var uri = UpdateUriHost(value, newMachineName);
                if (port >= 0)
                    uri = UpdateUriPort(uri, port);
                eleTarget.SetAttributeValue("value", uri);

                Logger.Write(LogLevel.Debug, Constants.LogArea, _fileDisplayName + " - Updated AppSetting:" + keyName + ".  New value=" + uri);
            }

            /// <summary>
            /// A missing SelralinServices element is logged as a warning and skipped instead of thrown.
            /// </summary>
            public void UpdateSelralinServicesDefaultPath(string newPath)
            {
                var service = _xmlRoot.Element("SelralinServices");
                if (service == null)
                {
                    Logger.Warn("Could not find XML element: SelralinServices");
                    return;
                }

                service.SetAttributeValue("defaultPath", newPath);
                Logger.Write(LogLevel.Debug, Constants.LogArea, _fileDisplayName + " - Updated SelralinServices:defaultPath.  New value=" + newPath);
            }

            /// <summary>
            /// Follows the same skip rule as UpdateSelralinServicesDefaultPath and writes the port in
            /// decimal.
            /// </summary>
            public void UpdateSelralinServicesDefaultPort(int newPort)
            {
                var service = _xmlRoot.Element("SelralinServices");
                if (service == null)
                {
                    Logger.Warn("Could not find XML element: SelralinServices");
                    return;
                }

                service.SetAttributeValue("defaultPort", newPort.ToString("D"));
                Logger.Write(LogLevel.Debug, Constants.LogArea, _fileDisplayName + " - Updated SelralinServices:defaultPort.  New value=" + newPort);
            }

            /// <summary>
            /// UriBuilder parses the stored value, so the value must be a URI it accepts. The
            /// string is rebuilt around the new host.
            /// </summary>
            private static string UpdateUriHost(string uri, string currentName)
            {
                var builder = new UriBuilder(uri);
                builder.Host = currentName;
                return builder.ToString();
            }

            private static string UpdateUriPort(string uri, int port)
            {
                var builder = new UriBuilder(uri);
                builder.Port = port;
                return builder.ToString();
            }

            /// <summary>
            /// Reads the raw text and swaps placeholder tokens for fixed port numbers before
            /// parsing, so neither the tree nor any later Save keeps those tokens.
            /// </summary>
            private void LoadFile(string fileName)
            {
                _fileName = fileName;
                _fileDisplayName = Path.GetFileName(fileName);
                string s = File.ReadAllText(fileName);
                // The four TCP-style tokens all become 58070 and HTTP_PORT becomes 58080.
                s = s.Replace("APPSERVER_PORT", Constants.DefaultTcpPort.ToString("D"));
                s = s.Replace("DB_SERVER_PORT", 58070.ToString("D"));
                s = s.Replace("SERVER_TCP_PORT", Constants.DefaultTcpPort.ToString("D"));
                s = s.Replace("LOCAL_PORT", 58070.ToString("D"));
                s = s.Replace("HTTP_PORT", Constants.DefaultHttpPort.ToString("D"));
                // XElement.Parse throws on malformed XML, and callers let that exception
                // propagate.
                _xmlRoot = XElement.Parse(s);
                Logger.Debug("Config file loaded: " + fileName);
            }
        }
    }
}
