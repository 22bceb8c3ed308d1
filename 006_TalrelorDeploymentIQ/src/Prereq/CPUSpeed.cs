/*
 * Compares the processor count and per-processor clock speed that Windows records in the registry
 * against minimums from the parameters, and folds duplicate CPU checks into one. Check counts the
 * subkeys under the CentralProcessor key and reads each subkey's ~MHz value. It becomes Critical
 * if any reading is below the speed floor or the subkey count is below the core floor. Merge
 * writes the combined thresholds and severity into one instance's CheckParams. That instance then
 * reports and serialises the combined requirement through Description and ToXml.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using Talrelor.Deployment.Interfaces;
using System.Xml.Linq;
using Talrelor.Deployment.Models;
using System.Xml;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Core;

namespace Talrelor.Deployment.IQ.Prereq
{
    class CPUSpeed : IPrerequisiteCheck
    {
        private static string cpuPath = @"HARDWARE\DESCRIPTION\System\CentralProcessor";

        private static string minCoresParamName = "minCores";
        private static string minValueParamName = "minValueMhz";
        private static string severityParamName = "severity";
        private static string requiredParamMissingMsg = "Required parameter can't be null";

        /// <summary>
        /// Required parameter. A missing key becomes an ArgumentException naming it, while a
        /// non-numeric value throws FormatException from int.Parse.
        /// </summary>
        private int MinimumCPUCount
        {
            get
            {
                try
                {
                    return int.Parse(CheckParams.Params[minCoresParamName]);
                }
                catch (KeyNotFoundException)
                {
                    throw new ArgumentException(requiredParamMissingMsg, minCoresParamName);
                }
            }
            set
            {
                CheckParams.Params[minCoresParamName] = value.ToString();
            }
        }

        /// <summary>
        /// Megahertz, compared directly with each ~MHz registry value. For example, 2400 appears in
        /// the log as 2.4 GHz.
        /// </summary>
        private int MinimumCPUSpeed
        {
            get
            {
                try
                {
                    return int.Parse(CheckParams.Params[minValueParamName]);
                }
                catch (KeyNotFoundException)
                {
                    throw new ArgumentException(requiredParamMissingMsg, minValueParamName);
                }
            }
            set
            {
                CheckParams.Params[minValueParamName] = value.ToString();
            }
        }
        private PrereqCheckParams CheckParams;      

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        //Required.  Similar to Prereq.Run
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (CheckParams == null)
                throw new ArgumentNullException();

            PrereqCheckResult result = PrereqCheckResult.Pass;
            
            int minCPUCount = MinimumCPUCount;
            int minCPUSpeed = MinimumCPUSpeed;
            int cpuCount = 0;
            int reportedCPUCount = 0;
            int cpuSpeed = 0;
            using (RegistryKey reg = Registry.LocalMachine)
            {
                using (RegistryKey key = reg.OpenSubKey(cpuPath, false))
                {
                    if (key != null)
                    {
                        // Each processor appears as a numbered subkey, so the subkey count serves
                        // as the core count. For example, 4 subkeys against minCores 8 gives
                        // Critical below.
                        reportedCPUCount = key.SubKeyCount;
                        for (cpuCount = 0; cpuCount < key.SubKeyCount; cpuCount++)
                        {
                            using (RegistryKey subkey = reg.OpenSubKey(cpuPath + @"\" + cpuCount, false))
                            {
                                // A subkey whose ~MHz value does not parse as an integer is
                                // skipped and does not fail the check.
                                if (subkey != null && Int32.TryParse(subkey.GetValue("~MHz").ToString(), out cpuSpeed))
                                {
                                    if (cpuSpeed < minCPUSpeed)
                                    {
                                        result = PrereqCheckResult.Fail;
                                        // Stops at the first processor below the floor. cpuCount
                                        // is left at that processor's index and cpuSpeed at its
                                        // speed, and the log line prints those values.
                                        break;
                                    }                                    
                                }
                            }
                        }
                    }
                }
            }

            // The core floor is applied after the loop and does not depend on speed. Without the
            // CentralProcessor key the count stays 0, so any positive minimum fails.
            if (minCPUCount > reportedCPUCount)
            {
                result = PrereqCheckResult.Fail;
            }

            // Speeds are divided by 1000.0 to print GHz, so 2400 prints as 2.4.
            Logger.Write(loglevel, string.Format("CPUSpeed {0}: {1} cores and {2}Ghz required, {3} cores and {4}Ghz detected", result, minCPUCount, minCPUSpeed / 1000.0, cpuCount, cpuSpeed / 1000.0));
            return result;
        }

        //Required.  Similar to Prereq.Run            
        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public Talrelor.Deployment.Interfaces.MergeResult Merge(IPrerequisiteCheck other)
        {
            CPUSpeed that = other as CPUSpeed;
            if (that != null)
            {
                // With equal severity, the merged check requires the higher core count and the
                // higher speed of the two. For example, 2 cores at 3000 and 4 cores at 2000 end as
                // 4 at 3000, and 4/2000 and 4/2500 become 4/2500.
                if (this.Severity == that.Severity)
                {
                    // merge
                    if (MinimumCPUCount < that.MinimumCPUCount)
                    {
                        MinimumCPUCount = that.MinimumCPUCount;
                        MinimumCPUSpeed = Math.Max(MinimumCPUSpeed, that.MinimumCPUSpeed);
                        return MergeResult.Merged;
                    }
                    else if (MinimumCPUCount > that.MinimumCPUCount)
                    {
                        that.MinimumCPUCount = MinimumCPUCount;
                        that.MinimumCPUSpeed = MinimumCPUSpeed = Math.Max(MinimumCPUSpeed, that.MinimumCPUSpeed);
                        return MergeResult.Merged;
                    }
                    else
                    {
                        MinimumCPUSpeed = Math.Max(MinimumCPUSpeed, that.MinimumCPUSpeed);
                        return MergeResult.Merged;
                    }
                }
                else
                {
                    // With mixed severities, this instance takes the Critical thresholds and
                    // severity when the Warning check asks for no more cores and no more speed
                    // than the Critical one, since the Critical check then covers it. Otherwise
                    // the pair stays separate.
                    CPUSpeed critical = this.Severity == Severity.Fail ? this : that;
                    CPUSpeed warn = this.Severity == Severity.Warn ? this : that;

                    if (warn.MinimumCPUCount <= critical.MinimumCPUCount &&
                        warn.MinimumCPUSpeed <= critical.MinimumCPUSpeed)
                    {
                        MinimumCPUCount = critical.MinimumCPUCount;
                        MinimumCPUSpeed = critical.MinimumCPUSpeed;
                        Severity = Interfaces.Severity.Fail;
                        return MergeResult.Merged;
                    }
                }
            }

            return MergeResult.CantMerge;
        }


        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<CPUSpeed>(checklist);
        }

        //Required.
        public string Description
        {
            // Reports the configured minimums, not the measured values, with speed in GHz.
            get { return String.Format(Properties.Resource.CPUSpeed, MinimumCPUCount, MinimumCPUSpeed/1000.0); }
        }

        public System.Xml.Linq.XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        //Required
        public string Name
        {
            get { return "CPUSpeed"; }
        }

        //Required
        public Severity Severity
        {
            get
            {
                try
                {
                    // A missing severity defaults to Warning. An unrecognised name still throws.
                    return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[severityParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    return Severity.Warn;
                }
            }
            set
            {
                CheckParams.Params[severityParamName] = value.ToString();
            }
        }

    }
}
