using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core
{
    public class MachineConfigEditor
    {
        public static void SetWcfMaxTimeout(string timeout)
        {
            using (new LogFun(timeout))
            {
                List<string> configFileList = new List<string>() { GetMachineConfigFileName32(), GetMachineConfigFileName64() };

                foreach (var configFile in configFileList)
                {
                    XDocument doc = XDocument.Load(configFile);
                    var tranTimeout = (from sysTran in doc.Descendants("system.transactions")
                                       select new
                                       {
                                           maxTimeout = sysTran.Element("machineSettings").Attribute("maxTimeout")
                                       }).ToList();

                    if (tranTimeout.Any())
                    {
                        foreach (var item in tranTimeout)
                        {
                            if ((string)item.maxTimeout != timeout)
                            {
                                item.maxTimeout.Value = timeout;
                            }
                        }
                    }
                    else
                    {
                        doc.Element("configuration").Add(new XElement("system.transactions",
                            new XElement("machineSettings",
                                new XAttribute("maxTimeout", timeout))));
                    }

                    doc.Save(configFile);
                    Logger.Debug("Machine config file saved: " + configFile);
                }
            }
        }


        private static string GetMachineConfigFileName32()
        {
            var machineConfig = RuntimeEnvironment.SystemConfigurationFile;
            machineConfig = machineConfig.Replace(@"\Framework64\", @"\Framework\");
            return machineConfig;
        }

        private static string GetMachineConfigFileName64()
        {
            var machineConfig = RuntimeEnvironment.SystemConfigurationFile;
            machineConfig = machineConfig.Replace(@"\Framework\", @"\Framework64\");
            return machineConfig;
        }
    }
}
