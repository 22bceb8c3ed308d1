/*
 * Compares the string form of one registry entry with the expected text in the value parameter.
 * Check resolves the hive, key and entry parameters first. Then, inside a SecurityException guard,
 * it tests that the key exists, reads the entry and compares it, and a missing key or entry or an
 * access failure yields Failed. The four Get helpers share one pattern: a missing parameter becomes
 * ArgumentException naming it, which Check, Description and Merge let propagate. Build must run
 * before any of them.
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
    /// Prerequisite check for comparing a value in the registry with
    /// the value specified in the installation configuration file.
    /// </summary>
    internal class RegistryValue : IPrerequisiteCheck
    {
        static string entryParamName = "entry";
        static string hiveParamName = "hive";
        static string keyParamName = "key";
        static string requiredParamMissingMsg = "Required parameter can't be null";
        static string severityParamName = "severity";
        PrereqCheckParams CheckParams;
        static string valueParamName = "value";

        #region Properties

        /// <summary>
        /// Each required-parameter getter rethrows a missing key as ArgumentException whose
        /// ParamName is the parameter's XML name.
        /// </summary>
        private string GetEntryName()
        {
            try
            {
                return CheckParams.Params[entryParamName];
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException(requiredParamMissingMsg, entryParamName);
            }
        }

        /// <summary>
        /// Check reads this only after a non-null entry value has been found, so the value
        /// parameter is not needed on the other paths through Check.
        /// </summary>
        private string GetExpectedValue()
        {
            try
            {
                return CheckParams.Params[valueParamName];
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException(requiredParamMissingMsg, valueParamName);
            }
        }

        private string GetHiveName()
        {
            try
            {
                return CheckParams.Params[hiveParamName];
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException(requiredParamMissingMsg, hiveParamName);
            }
        }

        private string GetKeyName()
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

        #endregion

        #region IPrerequisiteCheck Members

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        /// <summary>
        /// This method checks if the value of the registry entry matches
        /// the expected value specified in the installation config file.
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (null == CheckParams) throw new ArgumentNullException();
            
            // Only a present entry holding the expected value passes.
            var result = PrereqCheckResult.Fail;
            // These are read outside the try, so a missing parameter throws instead of producing
            // Failed.
            var hiveName = GetHiveName();
            var keyName = GetKeyName();
            var entryName = GetEntryName();

            // Parsed before the try block, so any exception from ParseRegistryHive is not caught
            // here.
            Microsoft.Win32.RegistryHive hive = RegistryUtil.ParseRegistryHive(hiveName);

            try
            {
                if (RegistryUtil.KeyExists(hive, keyName))
                {
                    var value = RegistryUtil.ReadValue(hive, keyName, entryName, null);
                    if (value != null)
                    {
                        var expectedValue = GetExpectedValue();
                        // Convert.ToString formats with the current culture and the comparison is
                        // ordinal and case-sensitive: a DWORD of 1 becomes "1" and matches an
                        // expected "1" but not "0x1" or " 1".
                        var valueAsString = Convert.ToString(value);

                        result = valueAsString == expectedValue ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;
                    }
                }
                else
                {
                    // Logged at the caller's level, then counted as failure.
                    Logger.Write(loglevel, string.Format("Key {0}\\{1}\\{2} does not exist", hive, keyName, entryName));
                    result = PrereqCheckResult.Fail;
                }
            }
            catch ( SecurityException ex )
            {
                result = PrereqCheckResult.Fail;
                // Reported regardless of log level; the failure is recorded as a result instead of
                // being thrown.
                Logger.ReportException(string.Format("Key {0}\\{1} is not accessible.", hive, keyName), ex);
            }
           
            return result;
        }

        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public string Description
        {
            get
            {
                // Needs all four parameters; the resource format receives hive, key, entry and
                // expected value as {0} to {3}.
                return String.Format(Properties.Resource.RegistryValue, GetHiveName(), GetKeyName(), GetEntryName(), GetExpectedValue());
            }
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            var otherRV = other as RegistryValue;

            if (otherRV != null)
            {
                if (otherRV.Severity == this.Severity)
                {
                    // Merging requires the same severity and identical hive, key, entry and
                    // expected value, all compared as case-sensitive strings; a missing parameter
                    // on either side throws ArgumentException instead of returning Fail.
                    if (this.GetHiveName() == otherRV.GetHiveName()
                        && this.GetKeyName() == otherRV.GetKeyName()
                        && this.GetEntryName() == otherRV.GetEntryName()
                        && this.GetExpectedValue() == otherRV.GetExpectedValue())
                        return MergeResult.Merged;
                }
            }

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<RegistryValue>(checklist);
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public string Name
        {
            get { return "RegistryValue"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    // A missing severity defaults to HardFail; an unknown name throws from
                    // Enum.Parse.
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
