/*
 * Sets the maxTimeout attribute of machineSettings under system.transactions in both the 32-bit
 * and the 64-bit machine.config of the running .NET runtime. Each file that exists is loaded as
 * XML. Every system.transactions element is then updated or given a machineSettings child, a new
 * section is appended under the root when none exists, and the file is saved.
 */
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
        /// <summary>
        /// Missing files are skipped silently. Each file that exists is saved even when every value
        /// already matched.
        /// </summary>
        public static void SetWcfMaxTimeout(string timeout)
        {
            using (new LogFun(timeout))
            {
                // When the runtime path contains neither Framework segment, both helpers return
                // the same path and that file is processed twice.
                List<string> configFileList = new List<string>() { GetMachineConfigFileName32(), GetMachineConfigFileName64() };

                foreach (var configFile in configFileList)
                {
                    if (!System.IO.File.Exists(configFile))
                    {
                        continue;
                    }
                    XDocument doc = XDocument.Load(configFile);
                    // Pairs each system.transactions element with the first maxTimeout attribute
                    // found on its machineSettings children, or with null if there is none.
                    var tranTimeout = (from sysTran in doc.Descendants("system.transactions")
                                       select new
                                       {
                                           sysTran,
                                           maxTimeout = sysTran.Elements("machineSettings").Attributes("maxTimeout").FirstOrDefault()
                                       }).ToList();

                    if (tranTimeout.Any())
                    {
                        foreach (var item in tranTimeout)
                        {
                            // The cast yields null for a missing attribute, so a missing attribute
                            // always counts as different and reaches the creation branch.
                            if ((string)item.maxTimeout != timeout)
                            {
                                if (item.maxTimeout != null)
                                {
                                    item.maxTimeout.Value = timeout;
                                }
                                else
                                {
                                    XElement settings = item.sysTran.Element("machineSettings");
                                    if (settings == null)
                                    {
                                        settings = new XElement("machineSettings");
                                        item.sysTran.Add(settings);
                                    }
                                    settings.SetAttributeValue("maxTimeout", timeout);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Expects a root element named configuration. The new section holds only
                        // machineSettings with the given timeout.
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
            // Example: ...\Framework64\...\machine.config becomes
            // ...\Framework\...\machine.config, while a path already under Framework is returned
            // unchanged.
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
