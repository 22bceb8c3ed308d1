/*
 * Decides whether installed physical memory in bytes meets a configured minimum. Build must run
 * first: the requirement and severity both live in its parameter dictionary, and the setters write
 * merged values back there. Check first gets the total from WMI by summing module capacities,
 * falling back to ComputerInfo if the query fails. It then compares the total with the requirement
 * and logs both as formatted sizes. Merge keeps the larger requirement, or folds a Warning into an
 * Error that requires more.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Management;
using Microsoft.VisualBasic.Devices;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.Prereq {
    class Memory : IPrerequisiteCheck {

        private PrereqCheckParams CheckParams;        //Contains the parameter list for this instance
    
        private static string minValueParamName = "minValue";
        private static string requiredParamMissingMsg = "Required parameter can't be null";
        private static string severityParamName = "severity";

        /// <summary>
        /// Requirement in bytes, compared directly with the byte total that GetTotalMemoryInBytes
        /// returns. A missing key or non-numeric text becomes an ArgumentException.
        /// </summary>
        private ulong RequiredPhysicalMemory {
            get {
                try {
                    return Convert.ToUInt64(CheckParams.Params[minValueParamName]);
                } catch (KeyNotFoundException) {
                    throw new ArgumentException(requiredParamMissingMsg, minValueParamName);
                } catch (FormatException) {
                    throw new ArgumentException(string.Format("Invalid number format for {0}, value was {1}",
                                                               minValueParamName, 
                                                               CheckParams.Params[minValueParamName]));
                }
            }
            set {
                CheckParams.Params[minValueParamName] = value.ToString();
            }
        }


        /// <summary>
        /// 
        /// Returns the total physical memory in bytes.
        /// Warning: the Microsoft.VisualBasic.Devices.ComputerInfo class actually reports physical memory available to the 
        /// operating system rather than total physical memory.
        /// 
        /// </summary>
        private static ulong GetTotalMemoryInBytes() {
            ulong totalmemory = 0;
            try {
                // Selects only the entries whose TypeDetail is not 4096. The sum therefore covers
                // every other module WMI reports.
                ObjectQuery winQuery = new ObjectQuery("SELECT * FROM Win32_PhysicalMemory where TypeDetail <> 4096");
                using (ManagementObjectSearcher winSearcher = new ManagementObjectSearcher(winQuery)) {
                    foreach (ManagementObject memObject in winSearcher.Get()) {
                        // Capacity is added as bytes. For example, two modules of 4294967296 bytes
                        // each give 8589934592.
                        totalmemory += Convert.ToUInt64(memObject["Capacity"]); 
                        // Each WMI object is disposed as soon as its capacity has been read, and
                        // the searcher is disposed by the using block.
                        memObject.Dispose();
                    }
                }
            }
            catch (Exception ex) {
                Logger.ReportException("Unable to query WMI for total physical memory, falling back to less precise method ", ex);
                // Any failure, even partway through the loop, replaces the partial sum with
                // ComputerInfo's figure instead of adding to it.
                totalmemory = new ComputerInfo().TotalPhysicalMemory;
            }
            return totalmemory;
        }


        /// <summary>
        /// Build the prereq
        /// </summary>
        /// <param name="param">Prereq parameters</param>
        public void Build(XElement param) {
            CheckParams = new PrereqCheckParams(param);
        }


        /// <summary>
        /// Check whether physical memory is greater then, or equal to, the minimum memory requirement
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel) {
            // Build has not run, so there are no parameters to read.
            if (CheckParams == null) throw new ArgumentNullException();

            ulong totalmemory = GetTotalMemoryInBytes();

             // Equality passes: 8589934592 bytes required with 8589934592 bytes installed gives
             // Passed.
             PrereqCheckResult passed = RequiredPhysicalMemory <= totalmemory ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;

             Logger.Write(loglevel, string.Format("Memory {0}: {1} required, {2} installed",
                 passed.ToString("G"),
                 StringFormatter.FormatSizeString(RequiredPhysicalMemory),
                 StringFormatter.FormatSizeString(totalmemory)));
            
            return passed;
        }


        public PrereqCheckResult Check() {
            return (Check(LogLevel.Info));
        }


        /// <summary>
        /// Merge checks with this one.
        /// </summary>
        /// <param name="other">The variable to be merged with this one.</param>
        /// <returns>Whether or not the merge succeeded.</returns>
        public MergeResult Merge(IPrerequisiteCheck other) {
            Memory osOther = other as Memory;
            if (osOther != null) {
                // With equal severity, the larger byte requirement is kept.
                if (osOther.Severity == Severity) {
                    this.RequiredPhysicalMemory = Math.Max(RequiredPhysicalMemory, osOther.RequiredPhysicalMemory);
                    return MergeResult.Merged;
                } else {
                    // The Error side is the stronger check and the Warning side the weaker one. If
                    // the Error needs more memory, it covers the Warning: this check adopts the
                    // Error's value and becomes an Error. Otherwise both remain.
                    Memory strongerCheck = Severity == Severity.Fail ? this : osOther;
                    Memory weakerCheck = Severity == Severity.Warn ? this : osOther;
                    if (strongerCheck.RequiredPhysicalMemory > weakerCheck.RequiredPhysicalMemory) {
                        this.RequiredPhysicalMemory = strongerCheck.RequiredPhysicalMemory;
                        this.Severity = Severity.Fail;
                        return MergeResult.Merged;
                    }
                }
            }
            return MergeResult.CantMerge;
        }


        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist) {
            return PrerequisiteMerger.Merge<Memory>(checklist);
        }


        public XElement ToXml() {
            return CheckParams.ToXml();
        }


        public string Name {
            get { return "Memory"; }
        }

        /// <summary>
        /// Read from the severity parameter and parsed case-insensitively. A missing key means
        /// Warning, while an unrecognised name throws from Enum.Parse.
        /// </summary>
        public Severity Severity {
            get {
                try {
                    return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[severityParamName], true);
                } catch (KeyNotFoundException) {
                    return Severity.Warn;
                }
            }
            set {
                CheckParams.Params[severityParamName] = value.ToString();
            }
        }

        public string Description {
            // Integer division converts bytes to whole gigabytes, so a 3758096384-byte (3.5 GB)
            // requirement is shown as 3.
            get { return string.Format(Properties.Resource.Memory,RequiredPhysicalMemory/1024/1024/1024); }
        }
    }
}
