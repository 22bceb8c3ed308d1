/*
 * Decides whether the drive holding the temp folder has at least a set number of whole gigabytes
 * free. Build must run first, because every property reads or writes the parameter set it creates.
 * The setters write back into that same dictionary, so a requirement or severity changed by Merge
 * is what Check and Description read afterwards. Check measures the free space, compares it with
 * the requirement and logs both figures. Merge folds a duplicate check into this one.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.Prereq {
    class FreeTempSpace : IPrerequisiteCheck {

        private PrereqCheckParams CheckParams;        //Contains the parameter list for this instance
    
        private static string minValueParamName = "minValueGB";
        private static string requiredParamMissingMsg = "Required parameter can't be null";
        private static string severityParamName = "severity";

        /// <summary>
        /// Minimum free space in whole gigabytes, parsed again on every read. A missing key or
        /// non-numeric text becomes an ArgumentException. The setter stores the decimal string back
        /// under the same key.
        /// </summary>
        private long RequiredFreeSpace {
            get {
                try {
                    return Convert.ToInt64(CheckParams.Params[minValueParamName]);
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
        /// Build the prereq
        /// </summary>
        /// <param name="param">Prereq parameters</param>
        public void Build(XElement param) {
            CheckParams = new PrereqCheckParams(param);
        }


        /// <summary>
        /// Check whether the min value of space is available in Temp Dir
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel) {
            // Build has not run, so there are no parameters to read.
            if (CheckParams == null) throw new ArgumentNullException();

            PrereqCheckResult prereqCheckResult = PrereqCheckResult.Fail;
            // DriveInfo accepts the full temp path and reports on the drive at its root, so the
            // free space measured is for that whole drive.
            string tempDirectory = Path.GetTempPath(); //When the user is not an administrator, the temp dir will be %UserFolder%/AppData/Local/Temp
            DriveInfo info = new DriveInfo(tempDirectory);
            // Integer division truncates to whole gigabytes. For example, 2040109465 bytes (about
            // 1.9 GB) gives 1, which fails a requirement of 2.
            long freeSpaceGB = info.AvailableFreeSpace / (1024 * 1024 * 1024);
               
            //Check step    
            if (freeSpaceGB >= RequiredFreeSpace) {
                prereqCheckResult = PrereqCheckResult.Pass;
            } else {
                prereqCheckResult = PrereqCheckResult.Fail;
            }            

            Logger.Write(loglevel, string.Format("FreeTempSpace {0}: {1}GB required, {2}GB available", prereqCheckResult, RequiredFreeSpace, freeSpaceGB));
            
            return prereqCheckResult;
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
            FreeTempSpace osOther = other as FreeTempSpace;
            if (osOther != null) {
                // With equal severity the larger requirement wins: 5 and 8 merge into 8.
                if (osOther.Severity == Severity) {
                    this.RequiredFreeSpace = Math.Max(RequiredFreeSpace, osOther.RequiredFreeSpace);
                    return MergeResult.Merged;
                } else {
                    // The Error side is the stronger check and the Warning side the weaker one,
                    // whichever object each of them is.
                    FreeTempSpace strongerCheck = Severity == Severity.Fail ? this : osOther;
                    FreeTempSpace weakerCheck = Severity == Severity.Warn ? this : osOther;
                    // This check absorbs the other only when the Error asks for more, since the
                    // Error then covers the Warning. Error 20 GB with Warning 10 GB becomes one
                    // Error at 20 GB. Error 10 GB with Warning 20 GB falls through, so both
                    // checks remain.
                    if (strongerCheck.RequiredFreeSpace > weakerCheck.RequiredFreeSpace) {
                        this.RequiredFreeSpace = strongerCheck.RequiredFreeSpace;
                        this.Severity = Severity.Fail;
                        return MergeResult.Merged;
                    }
                }
            }
            // Reached for other check types, and for mixed severities where the Warning requirement
            // is at least as large as the Error one.
            return MergeResult.CantMerge;
        }


        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist) {
            return PrerequisiteMerger.Merge<FreeTempSpace>(checklist);
        }


        public XElement ToXml() {
            return CheckParams.ToXml();
        }


        public string Description {
            // The requirement is inserted in whole gigabytes, as stored.
            get { return string.Format(Properties.Resource.FreeTempSpace, RequiredFreeSpace); }
        }

        public string Name {
            get { return "FreeTempSpace"; }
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
    }
}
