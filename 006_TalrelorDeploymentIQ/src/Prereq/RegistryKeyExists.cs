/*
 * Fails when the registry key named by the key parameter is absent from the hive named by the hive
 * parameter, or when reading it raises SecurityException. Hive and key are required, and their
 * getters turn a missing entry into ArgumentException. Check, Description and Merge therefore all
 * throw on incomplete configuration. Build supplies the parameters and must run first.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.Prereq
{
    /// <summary>
    /// Prerequisite check for checking for existence of a key in the registry
    /// </summary>
    internal class RegistryKeyExists : IPrerequisiteCheck
    {
        static string hiveParamName = "hive";
        static string keyParamName = "key";
        /// <summary>
        /// Shared message for both ArgumentExceptions; the missing parameter's name travels in the
        /// exception's ParamName.
        /// </summary>
        static string requiredParamMissingMsg = "Required parameter can't be null";
        static string severityParamName = "severity";
        PrereqCheckParams CheckParams;
        #region Properties

        private string HiveName
        {
            get
            {
                try
                {
                    return CheckParams.Params[hiveParamName];
                }
                catch (KeyNotFoundException)
                {
                    // Rethrown as ArgumentException naming the missing parameter, so callers see
                    // which XML entry is absent.
                    throw new ArgumentException(requiredParamMissingMsg, hiveParamName);
                }
            }
            set
            {
                CheckParams.Params[hiveParamName] = value;
            }
        }

        private string KeyName
        {
            get
            {
                try
                {
                    return CheckParams.Params[keyParamName];
                }
                catch (KeyNotFoundException)
                {
                    throw new ArgumentException(requiredParamMissingMsg, keyParamName);
                }
            }
            set
            {
                CheckParams.Params[keyParamName] = value;
            }
        }

        #endregion
        
        #region IPrerequisiteCheck Members

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (null == CheckParams) throw new ArgumentNullException();
            
            var result = PrereqCheckResult.Pass;
            // Both names are read before the try block, so a missing parameter propagates as
            // ArgumentException and is not turned into a Failed result.
            var hiveName = HiveName;
            var keyName = KeyName;

            // Only SecurityException is caught; any other exception from hive parsing or the key
            // lookup propagates to the caller.
            try
            {
                if (RegistryUtil.KeyExists(RegistryUtil.ParseRegistryHive(hiveName), keyName))
                    result = PrereqCheckResult.Pass;
                else
                {
                    result = PrereqCheckResult.Fail;
                    Logger.Write(loglevel, string.Format("Key {0}\\{1} does not exist", hiveName, keyName));
                }
            }
            catch ( SecurityException ex )
            {
                result = PrereqCheckResult.Fail;
                // Access problems are reported through ReportException, independent of the level
                // passed in, and count as failure instead of ending the check with an exception.
                Logger.ReportException(string.Format("Key {0}\\{1} is not accessible.", hiveName, keyName), ex);
            }
            return result;
        }

        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public string Description
        {
            // The resource string is used as a format with the hive as {0} and the key as {1}, so
            // both parameters must be present to read the description.
            get { return string.Format(Properties.Resource.RegistryKeyExists, HiveName, KeyName); }
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            var otherRKE = other as RegistryKeyExists;

            if (otherRKE != null)
            {
                // Two instances merge only when their severities match and their hive and key names
                // are equal under ordinal, case-sensitive string comparison.
                if (otherRKE.Severity == this.Severity)
                {
                    if (this.HiveName == otherRKE.HiveName && this.KeyName == otherRKE.KeyName)
                        return MergeResult.Merged;
                }
            }
            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<RegistryKeyExists>(checklist);
        }

        public string Name
        {
            get { return "RegistryKeyExists"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    // A missing severity defaults to HardFail; a value naming no member throws
                    // ArgumentException from Enum.Parse.
                    return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[severityParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    return Severity.Fail;
                }
            }
            set
            {
                CheckParams.Params[severityParamName] = value.ToString();
            }
        }

        #endregion
    }
}
