/*
 * Passes only when GetVersionEx reports major version 6 with minor version 1 on a workstation, or
 * minor version 1 or 0 on a non-workstation product type, and fails for anything else. Check first
 * fills an OSVERSIONINFOEX through GetOSVersionInfo. It then requires the installType and
 * installName parameters to be present, classifies the version with the two helper predicates and
 * logs the outcome either way. Parameters come from Build, which must run before Check, Severity
 * or ToXml.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ.Prereq
{
    /// <summary>
    /// Prerequisite check for checking if the OS is Windows 7
    /// </summary>
    class SupportedOSVersion : IPrerequisiteCheck
    {
        #region Private members

        #region XName

        readonly XName OSVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "osversion";

        #endregion

        #region OSVERSIONINFO
        /// <summary>
        /// Product type value the two predicates test wProductType against.
        /// </summary>
        const int VER_NT_WORKSTATION = 1;
        /// <summary>
        /// Fills the structure passed by reference with version data from kernel32.
        /// </summary>
        [DllImport("kernel32.Dll")]
        private static extern short GetVersionEx(ref OSVERSIONINFOEX o);

        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            /// <summary>
            /// Must hold the structure's size before the call; GetOSVersionInfo writes it.
            /// </summary>
            public int dwOSVersionInfoSize;
            readonly public int dwMajorVersion;
            readonly public int dwMinorVersion;
            readonly public int dwBuildNumber;
            readonly public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            readonly public string szCSDVersion;
            readonly public short wServicePackMajor;
            readonly public short wServicePackMinor;
            readonly public short wSuiteMask;
            readonly public byte wProductType;
            readonly public byte wReserved;
        }
        #endregion

        static string installNameParamName = "installName";
        static string installTypeParamName = "installType";
        static string severityParamName = "severity";
        PrereqCheckParams CheckParams;
        #endregion

        #region Properties

        /// <summary>
        /// Deploy build's install name to compare  
        /// </summary>
        private string InstallName
        {
            get
            {
                try
                {
                    // A missing installName is logged as an error and the KeyNotFoundException
                    // rethrown, so Check aborts instead of returning Failed.
                    return CheckParams.Params[installNameParamName];
                }
                catch (KeyNotFoundException)
                {
                    Logger.Error("SupportedOSVersion: installname must be specified");
                    throw;
                }

            }
            set
            {
                CheckParams.Params[installNameParamName] = value;
            }
        }

        /// <summary>
        /// Sets or gets the installType parameter
        /// </summary>
        private InstallType InstallType
        {
            get
            {
                try
                {
                    // Case-insensitive parse; a missing key is logged and rethrown below, while a
                    // value naming no InstallType member throws ArgumentException, which is not
                    // caught.
                    return (InstallType)Enum.Parse(
                        typeof(InstallType),
                        CheckParams.Params[installTypeParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    Logger.Error("SupportedOSVersion: InstallType must be specified");
                    throw;
                }
            }
            set
            {
                CheckParams.Params[installTypeParamName] = value.ToString();
            }
        }
        #endregion

        #region Private methods

        private static void GetOSVersionInfo(ref OSVERSIONINFOEX os)
        {
            // GetVersionEx uses dwOSVersionInfoSize to recognise which structure it was handed, so
            // the size must be written before the call; Marshal.SizeOf gives the unmanaged size,
            // including the 128-character inline string.
            os.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            GetVersionEx(ref os);
        }

        private bool IsWindows7(OSVERSIONINFOEX os)
        {
            return ((os.dwMajorVersion == 6) && (os.dwMinorVersion == 1) && (os.wProductType == VER_NT_WORKSTATION));
        }

        /// <summary>
        /// True for version 6.1 or 6.0 when the product type is anything but workstation; together
        /// with IsWindows7 this accepts every 6.1 system and 6.0 only off workstations.
        /// </summary>
        private bool IsWindowsServer2008OrLater(OSVERSIONINFOEX os)
        {
            return ((os.dwMajorVersion == 6) && (os.dwMinorVersion == 1) && (os.wProductType != VER_NT_WORKSTATION)) ||
                   ((os.dwMajorVersion == 6) && (os.dwMinorVersion == 0) && (os.wProductType != VER_NT_WORKSTATION));
        }

        #endregion

        #region IPrerequisiteCheck Members

        public void Build(XElement param)
        {
            CheckParams = new PrereqCheckParams(param);
        }

        /// <summary>
        /// This method checks if the system is configured with a valid Windows 7 OS version and returns
        /// a prerequisite check result of either Failed or Success.
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel)
        {
            if (null == CheckParams) throw new ArgumentNullException();

            var result = PrereqCheckResult.Pass;

            OSVERSIONINFOEX os = new OSVERSIONINFOEX();
            GetOSVersionInfo(ref os);

            // Reading these properties enforces that both parameters are present and that
            // installType parses; a missing or bad value throws before the version is classified.
            InstallType installType = this.InstallType;
            string installName = this.InstallName;

            // For example, a report of major 6, minor 0 with the workstation product type fails
            // both predicates and yields Failed, while the same version with any other product
            // type passes.
            if (IsWindows7(os) || IsWindowsServer2008OrLater(os))
                result = PrereqCheckResult.Pass;
            else
                result = PrereqCheckResult.Fail;

            if (!result.Equals(PrereqCheckResult.Pass))
            {
                Logger.Write(loglevel, string.Format("SupportedOSVersion {0}: system is not Windows 7 or Windows Server 2008 or later", result));
            }
            else
            {
                Logger.Write(loglevel, string.Format("SupportedOSVersion {0}: system is Windows 7 or Windows Server 2008 or later", result));
            }
            return result;
        }

        public PrereqCheckResult Check()
        {
            return Check(LogLevel.Debug);
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            // Any two SupportedOSVersion instances merge, whatever their install name or type.
            SupportedOSVersion merger = other as SupportedOSVersion;
            if (merger != null)
                return MergeResult.Merged;

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<SupportedOSVersion>(checklist);
        }

        public string Description
        {
            get { return Properties.Resource.SupportedOSVersion; }
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public string Name
        {
            get { return "SupportedOSVersion"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    // A missing severity defaults to HardFail; an unrecognised name still throws
                    // from Enum.Parse.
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
