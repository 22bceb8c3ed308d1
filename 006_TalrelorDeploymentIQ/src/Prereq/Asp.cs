/*
 * A prerequisite check that passes only when the local machine registry records an ASP.NET
 * installation for the version in Constants.DotNetVer, with both a Path and a DllFullPath value.
 * It keeps no result between calls. Build must run before ToXml or Severity, because they read the
 * stored parameters.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Core.MsiSupport;
using System.Security;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;


namespace Talrelor.Deployment.IQ.Prereq
{
    class Asp : IPrerequisiteCheck
    {
        #region fields
        private const string severityParamName = "severity";
        private PrereqCheckParams CheckParams;

        /// <summary>
        /// The version is placed before a literal .0, so a version value of 4 gives
        /// SOFTWARE\Microsoft\ASP.NET\4.0.
        /// </summary>
        private const string ASP_DOT_NET_KEY = @"SOFTWARE\Microsoft\ASP.NET\{0}.0";
        private const string ASP_DOT_NET_PATH = "Path";
        private const string ASP_DOT_NET_DLL_PATH = "DllFullPath";
        #endregion

        #region methods
        /// <summary>
        /// For a missing key, a missing or empty value, or a SecurityException while opening the
        /// key, it returns false instead of throwing, and logs which key or value failed.
        /// </summary>
        private bool IsCurrentAspInstalled()
        {
            string ASPdotNetKey = String.Format(ASP_DOT_NET_KEY, Constants.DotNetVer);
            using (RegistryKey HKLM = Registry.LocalMachine)
            {
                try
                {
                    // Opened read-only; a null result means the key is absent.
                    using (RegistryKey aspKey = HKLM.OpenSubKey(ASPdotNetKey, false))
                    {
                        if (aspKey != null)
                        {
                            // The as cast turns a value stored with a non-string type into null,
                            // so such a value counts as missing, just like an absent one.
                            string key_val = aspKey.GetValue(ASP_DOT_NET_PATH) as string;
                            if (string.IsNullOrEmpty(key_val))
                            {
                                Logger.Warn(string.Format(@"Value {0}\{1}\{2} does not exist", HKLM, ASPdotNetKey, ASP_DOT_NET_PATH));
                                return false;
                            }
                            key_val = aspKey.GetValue(ASP_DOT_NET_DLL_PATH) as string;
                            if (string.IsNullOrEmpty(key_val))
                            {
                                Logger.Warn(string.Format(@"Value {0}\{1}\{2} does not exist", HKLM, ASPdotNetKey, ASP_DOT_NET_DLL_PATH));
                                return false;
                            }
                            return true;
                        }
                        Logger.Error(string.Format(@"ASP.Net {0} is not installed (registry check  {1}\{2})", Constants.DotNetVer, HKLM, ASPdotNetKey));
                        return false;
                    }
                }
                catch (SecurityException ex)
                {
                    Logger.Warn(string.Format(@"Key {0}\{1} is not accessible. {2}", HKLM, ASPdotNetKey, ex));
                    return false;
                }
            }
        }
        #endregion

        #region IPrerequisiteCheck impl

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        /// <summary>
        /// The result depends only on the registry at call time; only Ok is logged.
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            PrereqCheckResult result = IsCurrentAspInstalled() ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;

            if (result.Equals(PrereqCheckResult.Pass))
            {
                Logger.Write(loglevel, string.Format("ASP.NET {0}", result));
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
                return Properties.Resource.Asp;
            }
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            // Any other Asp instance counts as a duplicate, whatever its parameters.
            Asp aP = other as Asp;
            if (aP != null)
            {
                return MergeResult.Merged;
            }

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<Asp>(checklist);
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public string Name
        {
            get { return "Asp"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    // A missing severity key gives Fail; the stored name is matched ignoring case.
                    return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[severityParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    return Severity.Fail;
                }
            }
            set { CheckParams.Params[severityParamName] = value.ToString(); }
        }
        #endregion
    }
}
