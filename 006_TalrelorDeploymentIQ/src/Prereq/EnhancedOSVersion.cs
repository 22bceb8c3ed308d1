/*
 * Decides whether the running Windows version and edition suit the configured install type. Check
 * reads the OS version string from the WMI object returned by WmiHelper and parses it into a
 * Version. It then switches on InstallType: AppServer uses the server rule, while Workstation, LND
 * and Client share the client rule, and any other type is Critical. Each rule returns Success for
 * the exact supported versions, Warning for newer ones, and Critical for older versions or the
 * wrong edition. Check stores the result in _checkResult so Description can report supported or
 * not supported. The call order is therefore Build, then Check, then Description.
 */
using System;
using System.Resources;
using System.Collections.Generic;
using System.Management;
using System.Xml.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.Prereq
{
    class EnhancedOSVersion : IPrerequisiteCheck
    {
        /// <summary>
        /// These thresholds carry only major and minor parts. Windows81 and WindowsServer2012R2
        /// both hold 6.3, so the client and server rules share that boundary.
        /// </summary>
        private readonly Version Windows7 = new Version(6, 1);
        private readonly Version Windows80 = new Version(6, 2);
        private readonly Version Windows81 = new Version(6, 3);
        private readonly Version WindowsServer2012R2 = new Version(6, 3);        

        private const string productInstallTypeParamName = "productInstallType";
        private const string severityParamName = "severity";

        private string _description = String.Empty;

        private PrereqCheckParams CheckParams;      

        public ProductInstallType InstallType
        {
            get
            {
                try
                {
                    // The raw value is logged before parsing, so a bad string still appears in the
                    // log when Enum.Parse throws.
                    Logger.Debug("ProductInstallType: {0}", CheckParams.Params[productInstallTypeParamName]);
                    ProductInstallType installType = (ProductInstallType)Enum.Parse(typeof(ProductInstallType), CheckParams.Params[productInstallTypeParamName], true);
                    Logger.Debug("Enum Parsed ProductInstallType: {0}", installType);
                    return installType;                    
                }
                catch (KeyNotFoundException ex)
                {
                    ArgumentException ae = new ArgumentException("InstallType is missing", ex);
                    Logger.ReportException("EnhancedOSVersion - Failed to read Installtype from prereq XML file", ae);
                    throw ae;
                }
            }
            set
            {
                CheckParams.Params[productInstallTypeParamName] = value.ToString();
            }
        }

        //Windows 8.1, Server 2012 r2 (6.3)
        //No other version (2012r1) is supported
        private PrereqCheckResult checkWin2012R2OrGreater(Version currOsVersion)
        {
            // Server rule. Only major 6, minor 3 succeeds, later versions warn, and anything
            // earlier or any client edition is Critical.
            using (new LogFun())
            {
                // The edition is tested first, so a client OS is Critical whatever its version.
                if (!WindowsVersion.IsWindowsServer())
                {
                    Logger.Debug("EnhancedOSVersion: Fail: Expected Windows Server OS.  Operating system is not a Windows Server version");
                    return PrereqCheckResult.Fail;
                }

                // WMI reports a build part, for example 6.3.9600. A Version with no build sorts
                // below any Version with one, so 6.3.9600 passes this test, while 6.2.9200 fails
                // here as Critical.
                if (currOsVersion < WindowsServer2012R2)
                {
                    Logger.Debug("EnhancedOSVersion: Current OS is less than Windows Server 2012R2.  Current Operating system version reports {0}.{1}",
                        currOsVersion.Major,
                        currOsVersion.Minor);

                    return PrereqCheckResult.Fail;
                }

                // Exactly 6.3 with any build is Success. A higher version such as 10.0.17763 falls
                // through to Warning.
                if (currOsVersion.Major == WindowsServer2012R2.Major &&
                    currOsVersion.Minor == 3)
                {
                    return PrereqCheckResult.Pass;
                }

                Logger.Debug("EnhancedOSVersion: Current OS is greater than Windows Server 2012R2.  Current Operating system version reports {0}.{1}, thus warn.",
                    currOsVersion.Major,
                    currOsVersion.Minor);

                return PrereqCheckResult.Warn;                
            }
        }

        //Windows 7 (6.1) and Windows 8.1 (6.3)
        //No other version is supported
        private PrereqCheckResult checkWin7Win81OrGreater(Version currOsVersion)
        {
            // Starts at Critical, so any version outside both accepted ranges keeps that result
            // through the final else.
            PrereqCheckResult opResult = PrereqCheckResult.Fail;

            using (new LogFun())
            {
                if (WindowsVersion.IsWindowsServer())
                {
                    Logger.Debug("EnhancedOSVersion: Fail: Expected Windows Client OS. Operating system is a Windows Server version");
                    return PrereqCheckResult.Fail;
                }

                
                // With build parts, 6.1.7601 lies in [6.1, 6.2) and succeeds. 6.2.9200 is below
                // 6.3, so it reaches the else branch and stays Critical.
                if (currOsVersion >= Windows7 && currOsVersion < Windows80)
                {
                    Logger.Debug("EnhancedOSVersion: Current OS is Windows 7.  Current Operating system version reports {0}.{1}",
                        currOsVersion.Major,
                        currOsVersion.Minor);

                    opResult = PrereqCheckResult.Pass;
                }
                else if (currOsVersion >= Windows81)
                {
                    // Reached for 6.3 and every later version, such as 10.0. These only warn.
                    Logger.Debug("EnhancedOSVersion: Current OS is greater than or equal to Windows 8.1.  Current Operating system version reports {0}.{1}",
                        currOsVersion.Major,
                        currOsVersion.Minor);

                    opResult = PrereqCheckResult.Warn;
                }
                else
                {
                    Logger.Debug("EnhancedOSVersion: Operating system is pre-Windows 7, or Windows 8.0.  Current Operating system version reports {0}.{1}",
                        currOsVersion.Major,
                        currOsVersion.Minor);
                }

                return opResult;
            }
        }

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        PrereqCheckResult _checkResult;
        //Required.  Similar to Prereq.Run
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (CheckParams == null)
                throw new ArgumentNullException();

            PrereqCheckResult result;
            // Only major and minor decide the outcome. A malformed version string makes the
            // Version constructor throw out of Check.
            System.Management.ManagementObject mo = WmiHelper.GetOsDetailsFromWmi();

            Version currOsVersion = new Version(mo["Version"].ToString());

            // InstallType is read here. A missing key throws out of Check instead of producing a
            // Critical result.
            switch(InstallType)
            {
                case ProductInstallType.Workstation:
                {
                    Logger.Debug("Enhanced OS Prereq Check determined InstallType is Workstation");
                    result = checkWin7Win81OrGreater(currOsVersion);
                    break;
                }
                case ProductInstallType.AppServer:
                {
                    Logger.Debug("Enhanced OS Prereq Check determined InstallType is AppServer");
                    result = checkWin2012R2OrGreater(currOsVersion);
                    break;
                }
                case ProductInstallType.LND:
                {
                    Logger.Debug("Enhanced OS Prereq Check determined InstallType is LND");
                    result = checkWin7Win81OrGreater(currOsVersion);
                    break;
				}
                case ProductInstallType.Client:
                {
                    Logger.Debug("Enhanced OS Prereq Check determined InstallType is Client");
                    result = checkWin7Win81OrGreater(currOsVersion);
                    break;
                }
                // Reached by any install type that has no case above.
                default:
                    result = PrereqCheckResult.Fail;
                    Logger.Debug("EnhancedOSVersion failed to determine Product Install Type");
                    break;
            }

            // Saved before logging because Description, used in the log line, depends on it.
            _checkResult = result;

            Logger.Write(loglevel, string.Format("EnhancedOSVersion {0}: {1}", result, Description));
            return result;
        }

        //Required.  Similar to Prereq.Run            
        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public Talrelor.Deployment.Interfaces.MergeResult Merge(IPrerequisiteCheck other)
        {
            // Two instances never combine pairwise.
            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<EnhancedOSVersion>(checklist);
        }

        //Required.
        public string Description
        {
            get 
            {
                // Warning and Critical both map to the not-supported message. A newer OS that only
                // warns is therefore still described as not supported.
                if (_checkResult == PrereqCheckResult.Pass)
                {
                    _description = Properties.Resource.OSSupported;
                }
                if (_checkResult == PrereqCheckResult.Warn ||
                    _checkResult == PrereqCheckResult.Fail)
                {
                    _description = Properties.Resource.OSNotSupported;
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
            get { return "EnhancedOSVersion"; }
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
