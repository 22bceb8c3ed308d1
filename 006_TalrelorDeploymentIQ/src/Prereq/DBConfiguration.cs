/*
 * Fails the install with Critical when the TNS_NAME environment variable is set, except for Client
 * installs, and otherwise reports Success. Build must run first, because InstallType and Severity
 * both read their values from the parsed CheckParams. Check stores its result in _checkResult. The
 * Description getter reads that field to pick a resource message, so Description reflects a result
 * only after Check has run. Duplicate checks go through PrerequisiteMerger, and the pairwise Merge
 * never combines two instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.Core;

namespace Talrelor.Deployment.IQ.Prereq
{
    class DBConfiguration : IPrerequisiteCheck
    {
        /// <summary>
        /// The check looks only at whether this variable exists; its value plays no part.
        /// </summary>
        private const string EnvVar = "TNS_NAME";
        private const string productInstallTypeParamName = "productInstallType";
        private const string severityParamName = "severity";

        /// <summary>
        /// Holds the last text built. It keeps its previous value when _checkResult is none of
        /// Success, Warning or Critical.
        /// </summary>
        string _description = String.Empty;

        /// <summary>
        /// Stays null until Build runs. Check throws ArgumentNullException in that state, and every
        /// property that reads a parameter dereferences this field.
        /// </summary>
        private PrereqCheckParams CheckParams;

        public ProductInstallType InstallType
        {
            get
            {
                try
                {
                    // Parsing ignores case, so "client" and "Client" both match. A value that
                    // names no member makes Enum.Parse throw ArgumentException, which the catch
                    // below does not handle.
                    return (ProductInstallType)Enum.Parse(typeof(ProductInstallType), CheckParams.Params[productInstallTypeParamName], true);
                }
                catch (KeyNotFoundException ex)
                {
                    // A missing key is logged and rethrown as ArgumentException, so the check
                    // cannot run without an install type.
                    ArgumentException ae = new ArgumentException("InstallType is missing", ex);
                    Logger.ReportException("DBConfiguration Failed to read Installtype from prereq XML file", ae);
                    throw ae;
                }
            }
            set
            {
                CheckParams.Params[productInstallTypeParamName] = value.ToString();
            }
        }

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }


        /// <summary>
        /// Last result produced by Check. Description reads it.
        /// </summary>
        PrereqCheckResult _checkResult;
        //Required.  Similar to Prereq.Run
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (CheckParams == null)
                throw new ArgumentNullException();

            PrereqCheckResult result = PrereqCheckResult.Pass;

            // Client installs skip the variable test and always return Success.
            if (InstallType != ProductInstallType.Client)
            {
                string envValue = Environment.GetEnvironmentVariable(EnvVar);

                // Any non-null value makes the result Critical, whatever its content. This check
                // never returns Warning.
                if (envValue != null)
                {
                    result = PrereqCheckResult.Fail;
                }
            }

            // The result is stored before logging because Description, used in the log line,
            // chooses its message from it.
            _checkResult = result;

            Logger.Write(loglevel, string.Format("DBConfiguration {0}: {1}", result, Description));
            return result;
        }

        //Required.  Similar to Prereq.Run            
        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public Talrelor.Deployment.Interfaces.MergeResult Merge(IPrerequisiteCheck other)
        {
            // Two DBConfiguration instances never combine pairwise.
            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<DBConfiguration>(checklist);
        }

        //Required.
        public string Description
        {
             
            get 
            {
                // Success picks the not-set message. Warning or Critical puts the variable name
                // into the set message.
                if (_checkResult == PrereqCheckResult.Pass)
                {
                    _description = Properties.Resource.DBConfiguration_NotExists;
                }
                
                if (_checkResult == PrereqCheckResult.Warn || _checkResult == PrereqCheckResult.Fail)
                {
                    string EnvVarDesc = String.Format(Properties.Resource.DBConfiguration_VarSet, EnvVar);
                    _description = String.Format(Properties.Resource.DBConfiguration_Exists, EnvVarDesc);
                }
           

                return _description;
            }
        }

        public System.Xml.Linq.XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        //Required
        public string Name
        {
            get { return "DBConfiguration"; }
        }

        //Required
        public Severity Severity
        {
            get
            {
                try
                {
                    // A missing severity defaults to Warning. An unrecognised name still throws
                    // from Enum.Parse.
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
