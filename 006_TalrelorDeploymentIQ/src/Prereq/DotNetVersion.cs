/*
 * Treats the .NET runtime as present when the framework folder for Constants.DotNetVer exists
 * under the Windows directory. It picks Framework64 on a 64-bit machine and Framework otherwise.
 * Check tests only that the folder exists and returns Critical when it is missing. Any two
 * instances merge, since the only parameter they read is severity.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using System.Xml.Linq;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.Core;
using Talrelor.Lib;

namespace Talrelor.Deployment.IQ.Prereq
{
    class DotNetVersion : IPrerequisiteCheck
    {        
        private static string severityParamName = "severity";

        private PrereqCheckParams CheckParams;

        /// <summary>
        /// force32Bit selects the Framework folder even on a 64-bit machine; Check always passes
        /// false.
        /// </summary>
        private static string GetDotNetFolder(bool force32Bit)
        {
            // WINDIR comes from the environment. If it is unset, Path.Combine receives null and
            // throws ArgumentNullException.
            string winDir = Environment.GetEnvironmentVariable("WINDIR");
            string dotNetFolder;
            if (force32Bit || !SelralinEnvironment.Is64BitMachine)
            {
                // Produces WINDIR\Microsoft.NET\Framework\v followed by Constants.DotNetVer; the
                // 64-bit branch differs only in Framework64.
                dotNetFolder = Path.Combine(winDir, @"Microsoft.NET\Framework\v" + Constants.DotNetVer);

                Logger.Debug(string.Format("Using 32bit version of .Net framework: {0}", dotNetFolder));
                return dotNetFolder;
            }
            dotNetFolder = Path.Combine(winDir, @"Microsoft.NET\Framework64\v" + Constants.DotNetVer);

            Logger.Debug(string.Format("Using 64bit version of .Net framework: {0}", dotNetFolder));
            return dotNetFolder;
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

            // Starts at Success, and only a missing folder changes it, so Warning is never
            // returned.
            PrereqCheckResult result = PrereqCheckResult.Pass;
            string problemDetail = "";

            string dotNetFolder = GetDotNetFolder(false);

            // check folder existence
            if (!Directory.Exists(dotNetFolder))
            {
                result = PrereqCheckResult.Fail;
                problemDetail = string.Format("Could not find Microsoft .Net v{0}.", Constants.DotNetVer);
            }

            // A failure logs the problem detail. A success logs the expected version as detected,
            // because only the folder was checked.
            if (result != PrereqCheckResult.Pass)
            {
                Logger.Write(loglevel, string.Format("{0} {1}: {2}", ".NET Version", result, problemDetail));
            }
            else
            {
                Logger.Write(loglevel, string.Format(".NET Version {0}: {1} detected", result, Constants.DotNetVer));
            }                

            return result;
        }

        //Required.  Similar to Prereq.Run            
        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        /// <summary>
        /// Any two .NET checks are merged.
        /// </summary>
        public MergeResult Merge(IPrerequisiteCheck other)
        {
            // Type is the only test. Severities are not compared and neither instance is changed.
            DotNetVersion that = other as DotNetVersion;
            if (that != null)
            {
                return MergeResult.Merged;
            }

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<DotNetVersion>(checklist);
        }

        //Required.
        public string Description
        {
            // Describes the expected version taken from Constants.DotNetVer.
            get { return String.Format(Properties.Resource.PreRequisite_DotNetVersion_Description, Constants.DotNetVer); }
        }

        public System.Xml.Linq.XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        //Required
        public string Name
        {
            get { return "DotNetVersion"; }
        }

        //Required
        public Severity Severity
        {
            get
            {
                try
                {
                    // A missing severity defaults to Warning. An unrecognised name still throws.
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
