/*
 * Passes when both the machine-level and the user-level TEMP environment variables name existing
 * folders that are not marked read-only. IsTempFolderValid does the work and records the first
 * problem in errorMessage, which Description folds into its text. Description re-runs the
 * validation on every read instead of reusing Check's outcome. Build only stores parameters for
 * Severity and ToXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.PrereqChecks
{
    /// <summary>
    /// Prerequisite check for checking whether the TEMP folder is ready
    /// </summary>
    class TempFolder : IPrerequisiteCheck
    {
        const string SeverityParamName = "severity";
        /// <summary>
        /// Holds the text of the most recent failure from IsTempFolderValid; it is not cleared on
        /// success, but Description only reads it right after a failing run.
        /// </summary>
        private string errorMessage = string.Empty;
        private PrereqCheckParams CheckParams;

        private bool IsTempFolderValid()
        {
            // The machine and user targets are read from their stored settings, not from the
            // process environment, so a TEMP set only for this process is not what gets tested.
            var folderList = new string[]
		    {
			    System.Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine),
			    System.Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User),
		    };

            // Stops at the first bad folder, so a problem with the user folder is only reported
            // once the machine folder passes.
            foreach (string folder in folderList)
            {
                // An unset variable yields null, and Directory.Exists returns false for null, so
                // an unset TEMP fails here with the folder name left blank in the message.
                if (!Directory.Exists(folder))
                {
                    errorMessage = String.Format(Properties.Resource.TempFolderDoesNotExsist, folder);
                    Logger.Warn(errorMessage);
                    return false;
                }
                try
                {
                    DirectoryInfo info = new DirectoryInfo(folder);

                    // Only the ReadOnly attribute decides here; an exception while reading
                    // attributes falls to the catch below and also fails.
                    if (info.Attributes.HasFlag(FileAttributes.ReadOnly))
                    {
                        errorMessage = String.Format(Properties.Resource.TempFolderIsReadOnly, folder);
                        Logger.Warn(errorMessage);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading the attributes counts as inaccessible; the
                    // exception text goes only to the warning log, not into errorMessage.
                    errorMessage = String.Format(Properties.Resource.TempFolderIsNotAccessible, folder);
                    Logger.Warn(errorMessage + " " + ex);
                    return false;
                }
            }

            return true;
        }

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public PrereqCheckResult Check(LogLevel loglevel)
        {
            // On failure IsTempFolderValid has already logged the specific reason as a warning;
            // this adds only the result at the caller's level.
            var result = IsTempFolderValid() ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;
            if (result.Equals(PrereqCheckResult.Fail))
            {
                Logger.Write(loglevel, string.Format("Temp folder problem: {0}", result));
            }
            return result;
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            TempFolder merger = other as TempFolder;
            if (merger != null)
                return MergeResult.Merged;

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return Prereq.PrerequisiteMerger.Merge<TempFolder>(checklist);
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public string Description
        {
            get { return IsTempFolderValid() ? Properties.Resource.TempFolder : String.Format(Properties.Resource.TempFolderInvalid, errorMessage); }
        }

        public string Name
        {
            get { return "TempFolder"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[SeverityParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    return Severity.Fail;
                }
            }
            set
            {
                CheckParams.Params[SeverityParamName] = value.ToString();
            }
        }
    }
}
