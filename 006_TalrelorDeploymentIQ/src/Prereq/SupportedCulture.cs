/*
 * Fails when the current culture equals any culture listed in the comma-separated
 * unsupportedCultures parameter supplied through Build. Every match is logged at the caller's
 * level, and a single pass message is logged when none matches. Severity defaults to HardFail when
 * the XML gives none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.Prereq
{
    class SupportedCulture : IPrerequisiteCheck
    {
        /// <summary>
        /// Null until Build runs; Check throws ArgumentNullException in that state.
        /// </summary>
        private PrereqCheckParams _checkParams;
        static private string _severityParamName = "severity";
        
        public string Description
        {
            get { return Properties.Resource.SupportedCulture; }
        }

        public string Name
        {
            get { return "SupportedCulture"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    return (Severity)Enum.Parse(typeof(Severity), _checkParams.Params[_severityParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    return Severity.Fail;
                }
            }
            set
            {
                _checkParams.Params[_severityParamName] = value.ToString();
            }
        }

        public void Build(XElement param)
        {
            _checkParams = new PrereqCheckParams(param);
        }

        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (null == _checkParams) throw new ArgumentNullException();
            
            var result = PrereqCheckResult.Pass;

            // The parameter is required: a missing key is not caught here and aborts the check.
            // Entries are split on commas only, with no trimming, so each must be a culture name
            // that CultureInfo accepts exactly as written.
            string[] cultureList = _checkParams.Params["unsupportedCultures"].Split(',');

            CultureInfo currentCulture = CultureInfo.CurrentCulture;
            // The loop does not stop at the first match, so each listed culture equal to the
            // current one is logged; for a list "de-DE,fr-FR" on a fr-FR system only the second
            // entry logs and the result is Failed.
            foreach (string culture in cultureList)
            {
                if (currentCulture.Equals(new CultureInfo(culture)))
                {
                    result = PrereqCheckResult.Fail;
                    Logger.Write(loglevel, string.Format("SupportedCulture Fail: unsupported culture detected ({0})", culture));
                }
            }
            
            if(result==PrereqCheckResult.Pass)
            {
                Logger.Write(loglevel, string.Format("SupportedCulture Pass: Current system culture ({0}) is supported", currentCulture.Name));
            }  
          
            return result;
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            // All SupportedCulture instances merge, even when their culture lists differ.
            return other is SupportedCulture ? MergeResult.Merged : MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<SupportedCulture>(checklist);
        }

        public XElement ToXml()
        {
            return _checkParams.ToXml();
        }
    }
}
