/*
 * Fails when the TNS_ADMIN environment variable is set in the process environment and passes when
 * it is absent. Check stores its outcome in _checkResult, and Description picks the pass or fail
 * resource text from that stored value, so Description reflects the last Check call. Build must
 * run first, since Check throws ArgumentNullException without parameters.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.PrereqChecks
{
    class TNSAdminEnv : IPrerequisiteCheck
    {
        const string SeverityParamName = "severity";
        private string tnsAdmin = "TNS_ADMIN";
        private PrereqCheckParams CheckParams;
		private PrereqCheckResult _checkResult;
		private string _description = string.Empty;

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (null == CheckParams) throw new ArgumentNullException();

            var result = PrereqCheckResult.Pass;


            // Any value at all fails the check; only an absent variable passes.
            if( System.Environment.GetEnvironmentVariable(tnsAdmin) != null ) result = PrereqCheckResult.Fail;

            _checkResult = result;

            return result;
        }

        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            TNSAdminEnv merger = other as TNSAdminEnv;
            if (merger != null)
                return MergeResult.Merged;

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return Prereq.PrerequisiteMerger.Merge<TNSAdminEnv>(checklist);
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public string Description
        {
			get 
			{
				
				// When _checkResult matches neither branch, the text last assigned is returned,
				// starting as an empty string.
				if( _checkResult == PrereqCheckResult.Fail )

					_description = Properties.Resource.TNSAdminEnv_Failed;
				
				if( _checkResult == PrereqCheckResult.Pass )

					_description = Properties.Resource.TNSAdminEnv_Pass;

				return _description;
			}
        }

        public string Name
        {
            get { return "TNSAdminEnv"; }
        }

        public Severity Severity
        {
			get
			{
				// A missing severity falls back to HardFail through a key test instead of a caught
				// exception, the same outcome as the other checks; an unknown name still makes
				// Enum.Parse throw.
				if (!this.CheckParams.Params.ContainsKey(SeverityParamName))
					return Severity.Fail;

				return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[SeverityParamName], true);
			}
			set 
			{ 
				CheckParams.Params[SeverityParamName] = value.ToString(); 
			}
        }
    }
}
