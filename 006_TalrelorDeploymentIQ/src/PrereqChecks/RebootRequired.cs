/*
 * Fails the deployment prerequisite when DepEnvironment reports a pending reboot and passes
 * otherwise, logging only on failure. Build stores the XML parameters that Severity and ToXml
 * later read, so Build must run before either of them; Check itself reads no parameters.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.PrereqChecks
{
    /// <summary>
    /// Prerequisite check for checking whether the system is pending for a reboot.
    /// </summary>
    class RebootRequired : IPrerequisiteCheck
    {
        const string SeverityParamName = "severity";
        /// <summary>
        /// Set by Build; until then Severity and ToXml dereference null.
        /// </summary>
        private PrereqCheckParams CheckParams;

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        /// <summary>
        /// This method checks if the system needs a reboot and returns
        /// a prerequisite check result of either Failed or Success.
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            // Nothing is cached here; each call reads DepEnvironment.RebootRequired afresh.
            var result = DepEnvironment.RebootRequired ? PrereqCheckResult.Fail : PrereqCheckResult.Pass;
            if (result.Equals(PrereqCheckResult.Fail))
            {
                Logger.Write(loglevel, string.Format("Reboot required: {0}", result));
            }
            return result; ;
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            // Any other RebootRequired instance counts as a duplicate whatever its parameters,
            // severity included, since nothing distinguishes one instance from another; every
            // other type is rejected.
            RebootRequired merger = other as RebootRequired;
            if (merger != null)
                return MergeResult.Merged;

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<RebootRequired>(checklist);
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public string Description
        {
            get { return DepEnvironment.RebootRequired ? Properties.Resource.RebootFail : Properties.Resource.RebootPass; }
        }

        public string Name
        {
            get { return "RebootRequired"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    // Parsing ignores case, so "hardfail" and "HardFail" give the same value; a
                    // value naming no Severity member makes Enum.Parse throw ArgumentException,
                    // which is not caught, while a missing key falls back to HardFail.
                    return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[SeverityParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    return Severity.Fail;
                }
            }
            set
            {
                // Stored as the enum name, so ToXml writes back a value the getter can parse
                // again.
                CheckParams.Params[SeverityParamName] = value.ToString();
            }
        }
    }
}
