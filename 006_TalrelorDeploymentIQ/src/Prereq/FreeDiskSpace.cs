/*
 * Requires a minimum number of whole gigabytes free on a configured drive, and otherwise accepts
 * any fixed drive with enough room. Check measures the Drive parameter first. If that drive falls
 * short, it walks the logical drives and stops at the first fixed one with enough space, rewriting
 * Drive to that drive's letter. Later Description, ToXml and Merge calls therefore see the
 * substitute drive. Merge combines checks whose drive strings match, keeping the larger
 * requirement, or folding a Warning into a Critical check that asks for more.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Talrelor.Deployment.Interfaces;
using System.Xml.Linq;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.IQ.Prereq
{
    class FreeDiskSpace : IPrerequisiteCheck
    {
        private static string driveParamName = "drive";
        private static string minValueParamName = "minValueGB";
        private static string severityParamName = "severity";
        private static string requiredParamMissingMsg = "Required parameter can't be null";

        private PrereqCheckParams CheckParams;

        /// <summary>
        /// Passed to DriveInfo as given. Merge compares it as an exact, case-sensitive string, so C
        /// and c do not merge.
        /// </summary>
        private string Drive
        {
            get
            {
                try
                {
                    return CheckParams.Params[driveParamName];
                }
                catch (KeyNotFoundException)
                {
                    throw new ArgumentException(requiredParamMissingMsg, driveParamName);
                }
            }
            set
            {
                CheckParams.Params[driveParamName] = value;
            }
        }

        /// <summary>
        /// Whole gigabytes. A missing key and a non-numeric string both surface as
        /// ArgumentException.
        /// </summary>
        private long RequiredFreeSpace
        {
            get
            {
                try
                {
                    return Convert.ToInt64(CheckParams.Params[minValueParamName]);
                }
                catch (KeyNotFoundException)
                {
                    throw new ArgumentException(requiredParamMissingMsg, minValueParamName);
                }
                catch (FormatException)
                {
                    throw new ArgumentException(String.Format("Invalid number format for {0}, value was {1}", minValueParamName, CheckParams.Params[minValueParamName]));
                }
            }
            set
            {
                CheckParams.Params[minValueParamName] = value.ToString();
            }
        }

        
        //Required.  building from config
        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        //Required.  Similar to Prereq.Run
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (CheckParams == null)
                throw new ArgumentNullException();

            PrereqCheckResult result = PrereqCheckResult.Fail;

            DriveInfo diskParam = new DriveInfo(Drive);
            // Bytes are divided by 1073741824 (2^30) using integer division. For example,
            // 53,687,091,199 bytes counts as 49 GB, one byte short of 50.
            long currentSpace = diskParam.AvailableFreeSpace / 1073741824;
            result = currentSpace >= RequiredFreeSpace ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;

            Logger.Write(loglevel, string.Format("System Drive Free Space {0}: {1}GB required, {2} GB available", result, RequiredFreeSpace, currentSpace));

            if (result == PrereqCheckResult.Fail)
            {
                // Fallback scan over every logical drive. Only fixed drives are measured, in the
                // order Environment.GetLogicalDrives returns them.
                var drives = Environment.GetLogicalDrives();
                foreach (string drive in drives)
                {
                    diskParam = new DriveInfo(drive);
                    if (diskParam.DriveType == DriveType.Fixed)
                    {
                        currentSpace = diskParam.AvailableFreeSpace / 1073741824;
                        result = currentSpace >= RequiredFreeSpace ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;
                        if (result == PrereqCheckResult.Pass)
                        {
                            // Drive names look like D:\, so removing :\ stores just the letter D.
                            // This matches the form used in the parameter and in Description.
                            if(!String.IsNullOrWhiteSpace(diskParam.Name))
                                Drive = diskParam.Name.Replace(@":\","");

                            // Logged only for the substitute drive. When nothing qualifies, the
                            // result stays Critical with no further log line.
                            Logger.Write(loglevel, string.Format("{0} Drive Free Space {1}: {2}GB required, {3} GB available", Drive, result, RequiredFreeSpace, currentSpace));
                            break;
                        }
                    }
                }                
            }            

            return result;
        }

        //Required.  Similar to Prereq.Run            
        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            FreeDiskSpace that = other as FreeDiskSpace;
            if (that != null)
            {
                // if it is for the same disk, it can be merged.

                if (this.Drive == that.Drive )
                {
                    // Same drive and same severity keep the larger requirement, so 20 and 50 GB
                    // merge to 50.
                    if (that.Severity == this.Severity)
                    {
                        RequiredFreeSpace = Math.Max(this.RequiredFreeSpace, that.RequiredFreeSpace);
                        return MergeResult.Merged;
                    }
                    else
                    {
                        // With mixed severities, the pair merges only when the Critical check needs
                        // more space than the Warning one. This instance then takes the Critical
                        // amount and severity: Critical 50 with Warning 20 becomes Critical 50.
                        FreeDiskSpace critical = this.Severity == Severity.Fail ? this : that;
                        FreeDiskSpace warn = this.Severity == Severity.Warn ? this : that;

                        if (critical.RequiredFreeSpace > warn.RequiredFreeSpace)
                        {
                            RequiredFreeSpace = critical.RequiredFreeSpace;
                            Severity = Interfaces.Severity.Fail;
                            return MergeResult.Merged;
                        }
                    }
                }
            }
            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<FreeDiskSpace>(checklist);
        }

        public System.Xml.Linq.XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        //Required.
        public string Description
        {
            // Shows the drive in upper case and the required gigabytes. It throws through Drive or
            // RequiredFreeSpace if either parameter is missing.
            get { return String.Format(Properties.Resource.FreeDiskSpace, Drive.ToUpper(), RequiredFreeSpace); }
        }

        //Required
        public string Name
        {
            get { return "FreeDiskSpace"; }
        }

        //Required
        public Severity Severity
        {
            get
            {
                // Tests for the key with ContainsKey rather than catching KeyNotFoundException.
                // The default is still Warning, and an unrecognised name still throws.
                if (!CheckParams.Params.ContainsKey(severityParamName))
                    return Severity.Warn;
                
                return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[severityParamName], true);
            }
            set
            {
                CheckParams.Params[severityParamName] = value.ToString();
            }
        }
    }
}
