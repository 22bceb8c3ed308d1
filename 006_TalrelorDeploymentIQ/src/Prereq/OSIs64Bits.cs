/*
 * Passes when SelralinEnvironment.Is64BitMachine is true, and logs the result either way. There is no
 * threshold, so the parameter set created by Build only supplies Severity and ToXml, which must
 * not be read before Build. Any two instances count as duplicates when merged.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.Lib;

namespace Talrelor.Deployment.IQ.Prereq {
    class OSIs64Bits : IPrerequisiteCheck {
        private const string severityParamName = "severity";
        private PrereqCheckParams CheckParams; //Contains the parameter list for this instance


        public string Description {
            get { return Properties.Resource.OSIs64Bits; }
        }


        public string Name {
            get { return "OSIs64Bits"; }
        }


        /// <summary>
        /// Read from the severity parameter and parsed case-insensitively. A missing key means
        /// Warning, while an unrecognised name throws from Enum.Parse.
        /// </summary>
        public Severity Severity {
            get {
                try {
                    return (Severity) Enum.Parse(typeof (Severity), CheckParams.Params[severityParamName], true);
                } catch (KeyNotFoundException) {
                    return Severity.Warn;
                }
            }
            set { CheckParams.Params[severityParamName] = value.ToString(); }
        }


        /// <summary>
        /// Build the prereq
        /// </summary>
        /// <param name="param">Prereq parameters</param>
        public void Build(XElement param) {
            CheckParams = new PrereqCheckParams(param);
        }


        public PrereqCheckResult Check() {
            return Check(LogLevel.Info);
        }


        /// <summary>
        /// Check if the Operating System is 64 bits
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel) {
            PrereqCheckResult prereqCheckResult;
            if (SelralinEnvironment.Is64BitMachine) {
                prereqCheckResult = PrereqCheckResult.Pass;
                Logger.Write(loglevel, "OSIs64Bits Pass: x64 operating system detected");
            } else {
                prereqCheckResult = PrereqCheckResult.Fail;
                Logger.Write(loglevel, "OSIs64Bits Fail: x64 operating system not detected");
            }
            return prereqCheckResult;
        }


        /// <summary>
        /// Merge checks with this one.
        /// </summary>
        /// <param name="other">The variable to be merged with this one.</param>
        /// <returns>Whether or not the merge succeeded.</returns>
        public MergeResult Merge(IPrerequisiteCheck other) {
            // Any other OSIs64Bits merges whatever its severity, and this instance is left
            // unchanged.
            OSIs64Bits osOther = other as OSIs64Bits;
            if (osOther != null) {
                return MergeResult.Merged;
            }
            return MergeResult.CantMerge;
        }


        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist) {
            return PrerequisiteMerger.Merge<OSIs64Bits>(checklist);
        }


        public XElement ToXml() {
            return CheckParams.ToXml();
        }
    }
}
