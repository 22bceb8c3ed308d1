/*
 * Passes when the MSMQ service key exists under HKEY_LOCAL_MACHINE and a numeric SP value under
 * the NDP v3.5 setup key is at least 1. No parameter takes part in the test. The parameter set
 * from Build is read only by Severity and ToXml. Failures are logged from inside the registry
 * probe, and Check itself logs only a pass. Any two MSMQ checks merge.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;


namespace Talrelor.Deployment.IQ.Prereq {
    class MSMQ : IPrerequisiteCheck {
        PrereqCheckParams CheckParams;        //Contains the parameter list for this instance

        /// <summary>
        /// Registry paths are relative to HKEY_LOCAL_MACHINE. The version key sits apart from the
        /// service key and is opened separately from the same root.
        /// </summary>
        static string MSMQ_KEY = @"SYSTEM\CurrentControlSet\Services\MSMQ";
        static string MSMQ_VERSION_KEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";
        static string MSMQ_VERSION_VALUE = "SP";

        static string severityParamName = "severity";

        /// <summary>
        /// Determine whether MSMQ is installed.
        ///</summary>
        bool IsMSMQInstalled() {
            // Only one path returns true: the service key is present, the version key is present,
            // and its SP value is 1 or more. An SP of 0, or a missing version key, returns false
            // and logs nothing.
            using (RegistryKey rootKey = Registry.LocalMachine)
            {
                try
                {
                    // Opened read-only. A null result means the key is absent, which leads to the
                    // Error log below.
                    using (RegistryKey subKey = rootKey.OpenSubKey(MSMQ_KEY, false))
                    {
                        if (subKey != null) 
                        {
                            using (RegistryKey versionKey = rootKey.OpenSubKey(MSMQ_VERSION_KEY, false))
                            {
                                if (versionKey == null) return false;
                                else
                                {
                                    //Check the service pack version
                                    object val = versionKey.GetValue(MSMQ_VERSION_VALUE);
                                    if (val != null)
                                    {
                                        string spVersion = Convert.ToString(val);
                                        // The raw registry object is converted to an integer, so
                                        // an SP value of 1 passes and 0 fails.
                                        return Convert.ToInt32(val) >= 1;
                                    }
                                    else
                                    {
                                        Logger.Warn(string.Format(@"Value {0}\{1}\{2} does not exist",rootKey, MSMQ_VERSION_KEY, MSMQ_VERSION_VALUE));
                                        return false;
                                    }
                                }
                            }
                        }
                        else {
                            Logger.Error(string.Format(@"MSMQ is not installed (registry check  {0}\{1})",rootKey,MSMQ_KEY));
                            return false;
                        }
                    }
                }
                catch (System.Security.SecurityException ex) {
                    Logger.ReportException(string.Format(@"Key {0}\{1} is not accessible.",rootKey, MSMQ_KEY), ex);
                    return false;
                }
            }
        }


        /// <summary>
        /// Determine whether a certain service pack is installed for MSMQ.
        ///</summary>
        bool IsMSMQServicePackInstalled(int spVersion) {
            return false;
        }


        /// <summary>
        /// Build the prereq
        /// </summary>
        /// <param name="param">Prereq parameters</param>
        public void Build (XElement param) {
            CheckParams = new PrereqCheckParams(param); 
        }


        /// <summary>
        ///  Verify if MSMQ exists
        /// </summary>
        /// <returns>Whether or not MSMQ exists on the system</returns>
        public PrereqCheckResult Check(LogLevel loglevel) {
            // CheckParams is not read, so this works even before Build. A failure is not logged
            // here; any message about it comes from IsMSMQInstalled.
            PrereqCheckResult prereqCheckResult = IsMSMQInstalled() ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;
            if (prereqCheckResult.Equals(PrereqCheckResult.Pass)) { 
                Logger.Write(loglevel, string.Format("MSMQ {0}", prereqCheckResult));
            }
            return prereqCheckResult;
        }
        

        public PrereqCheckResult Check() {
            return (Check(LogLevel.Info));
        }


        public string Description {
            get { return Properties.Resource.MSMQ; }
        }


       /// <summary>
        /// Merge checks with this one.
        /// </summary>
        /// <param name="other">The variable to be merged with this one.</param>
        /// <returns>Whether or not the merge succeeded.</returns>
        public MergeResult Merge(IPrerequisiteCheck other) {
            // MSMQ checks carry no requirement to compare, so any pair merges without looking at
            // severity or parameters.
            MSMQ osOther = other as MSMQ;
            if (osOther != null) {
                return MergeResult.Merged;
            }
            return MergeResult.CantMerge;
        }


        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist) {
            return PrerequisiteMerger.Merge<MSMQ>(checklist);
        }


        public XElement ToXml() {
            return CheckParams.ToXml();
        }


        public string Name {
            get { return "MSMQ"; }
        }


        /// <summary>
        /// A missing severity key means Warning. The getter needs Build to have run, because it
        /// reads CheckParams.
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
    }
}
