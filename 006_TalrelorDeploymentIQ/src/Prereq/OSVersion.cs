/*
 * Compares the running system's major and minor version and its service pack with a configured
 * minimum. Build creates the parameter dictionary that all four version properties and Severity
 * read and write. Check fills an OSVERSIONINFOEX through GetVersionEx and passes it to the "or
 * greater" comparers, which test each field in turn. It then logs the required and installed
 * versions. Merge orders two requirements by major, minor, service-pack major and service-pack
 * minor, keeps the stricter one through assign, and folds a Warning into a higher Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;


namespace Talrelor.Deployment.IQ.Prereq {
    class OSVersion : IPrerequisiteCheck {
        PrereqCheckParams CheckParams;        //Contains the parameter list for this instance

        static string majorVersionParamName = "majorVersion";
        static string minorVersionParamName = "minorVersion";
        static string severityParamName = "severity";
        static string spMajorVersionParamName = "spMajorVersion";
        static string spMinorVersionParamName = "spMinorVersion";

        
        readonly XName OSVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "osversion";

        /// <summary>
        /// Required major version. A missing key logs an error and rethrows the
        /// KeyNotFoundException, whereas non-numeric text becomes an ArgumentException.
        /// </summary>
        private int MajorVersion {
            get {
                try {
                    return Convert.ToInt32(CheckParams.Params[majorVersionParamName]);
                } catch (KeyNotFoundException) {
                    Logger.Error("OSVersion: major version must be specified");
                    throw;
                } catch (FormatException) {
                    throw new ArgumentException(string.Format("Invalid number format for {0}, value was {1}",
                                                               majorVersionParamName, 
                                                               CheckParams.Params[majorVersionParamName]));
                }
            }
            set {
                CheckParams.Params[majorVersionParamName] = value.ToString();
            }
        }


        /// <summary>
        /// Required minor version, with the same missing-key and bad-format handling as
        /// MajorVersion.
        /// </summary>
        private int MinorVersion {
            get {
                try {
                    return Convert.ToInt32(CheckParams.Params[minorVersionParamName]);
                } catch (KeyNotFoundException) {
                    Logger.Error("OSVersion: minor version must be specified");
                    throw;
                } catch (FormatException) {
                    throw new ArgumentException(string.Format("Invalid number format for {0}, value was {1}",
                                                               minorVersionParamName, 
                                                               CheckParams.Params[minorVersionParamName]));
                }
            }
            set {
                CheckParams.Params[minorVersionParamName] = value.ToString();
            }
        }


        /// <summary>
        /// Optional service-pack major. A missing key reads as 0, which the comparers treat as no
        /// service pack required.
        /// </summary>
        private int SPMajorVersion {
            get {
                try {
                    if (!CheckParams.Params.ContainsKey(spMajorVersionParamName)) return 0;
                    return Convert.ToInt32(CheckParams.Params[spMajorVersionParamName]);
                } catch (FormatException) {
                    throw new ArgumentException(string.Format("Invalid number format for {0}, value was {1}",
                                                               spMajorVersionParamName, 
                                                               CheckParams.Params[spMajorVersionParamName]));
                }
            }
            set {
                CheckParams.Params[spMajorVersionParamName] = value.ToString();
            }
        }


        /// <summary>
        /// Optional service-pack minor. A missing key reads as 0, which the comparers treat as any
        /// minor level under the required major.
        /// </summary>
        private int SPMinorVersion {
            get {
                try {
                    if (!CheckParams.Params.ContainsKey(spMinorVersionParamName)) return 0;
                    return Convert.ToInt32(CheckParams.Params[spMinorVersionParamName]);
                } catch (FormatException) {
                    throw new ArgumentException(string.Format("Invalid number format for {0}, value was {1}",
                                                               spMinorVersionParamName, 
                                                               CheckParams.Params[spMinorVersionParamName]));
                }
            }
            set {
                CheckParams.Params[spMinorVersionParamName] = value.ToString();
            }
        }


        /// <summary>
        /// Field order and types follow the OSVERSIONINFOEX layout that GetVersionEx fills. The
        /// string is marshalled inline as a fixed buffer of 128 characters, so reordering or
        /// resizing fields would corrupt the values read back.
        /// </summary>
        private struct OSVERSIONINFOEX {
            public int dwOSVersionInfoSize;
            public readonly int dwMajorVersion;
            public readonly int dwMinorVersion;
            public readonly int dwBuildNumber;
            public readonly int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public readonly string szCSDVersion;
            public readonly short wServicePackMajor;
            public readonly short wServicePackMinor;
            public readonly short wSuiteMask;
            public readonly byte wProductType;
            public readonly byte wReserved;
        }

        static void GetOSVersionInfo(ref OSVERSIONINFOEX os) {
            // GetVersionEx reads this size field to find out which structure layout it was given,
            // so the size must be set before the call.
            os.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            GetVersionEx(ref os);
        }

        [DllImport("kernel32.Dll", EntryPoint = "GetVersionEx")]
        private static extern short GetVersionEx(ref OSVERSIONINFOEX o);

        /// <summary>
        /// Check whether the service pack of the operating system is an exact match for the required version
        ///</summary>
        private PrereqCheckResult CompareServicePackExact(OSVERSIONINFOEX os, int spMajorVersion, int spMinorVersion) {
            // Exact match. A required SP major of 0 passes any system. For example, requiring SP
            // 2.0 passes SP 2.0 and SP 2.3 but fails SP 3.
            if (spMajorVersion == 0) return PrereqCheckResult.Pass;//Not required to have service pack
            if (os.wServicePackMajor != spMajorVersion) return PrereqCheckResult.Fail;
            if (spMinorVersion == 0) return PrereqCheckResult.Pass;//Only required to have the major version of service pack
            if (os.wServicePackMinor == spMinorVersion) return PrereqCheckResult.Pass;
            return PrereqCheckResult.Fail;
        }


        /// <summary>
        ///Check whether the service pack of the operating system is greater than the required version
        ///</summary>
        private PrereqCheckResult CompareServicePackOrGreater(OSVERSIONINFOEX os, int spMajorVersion, int spMinorVersion) {
            // Or-greater match. For example, requiring SP 1.2 fails SP 1.1, passes SP 1.2, and
            // passes SP 2.0 because a higher SP major settles it before the minor is looked at.
            if (spMajorVersion == 0) return PrereqCheckResult.Pass;//Not required to have service pack
            if (os.wServicePackMajor < spMajorVersion) return PrereqCheckResult.Fail;
            if (os.wServicePackMajor > spMajorVersion) return PrereqCheckResult.Pass;
            if (spMinorVersion == 0) return PrereqCheckResult.Pass;//Only required to have the major version of service pack
            if (os.wServicePackMinor >= spMinorVersion) return PrereqCheckResult.Pass;
            return PrereqCheckResult.Fail;
        }


        private PrereqCheckResult CompareVersionInfoExact(OSVERSIONINFOEX os, 
                                                                 int majorVersion, int minorVersion, 
                                                                 int spMajorVersion, int spMinorVersion) {
            // Major and minor must be equal before the exact service-pack test runs.
            if (os.dwMajorVersion != majorVersion) return PrereqCheckResult.Fail;
            if (os.dwMinorVersion != minorVersion) return PrereqCheckResult.Fail;                                            
            return CompareServicePackExact(os, spMajorVersion, spMinorVersion);
        }


        private PrereqCheckResult CompareVersionInfoOrGreater(OSVERSIONINFOEX os, 
                                                              int majorVersion, int minorVersion, 
                                                              int spMajorVersion, int spMinorVersion) {
            // Fields are compared from most to least significant. With a requirement of 6.1 SP
            // 1.0, a 6.2 system passes whatever its service pack, while 6.1 with SP 0 fails at the
            // service-pack step.
            if (os.dwMajorVersion < majorVersion) return PrereqCheckResult.Fail;
            if (os.dwMajorVersion > majorVersion) return PrereqCheckResult.Pass;
            if (os.dwMinorVersion < minorVersion) return PrereqCheckResult.Fail;
            if (os.dwMinorVersion > minorVersion) return PrereqCheckResult.Pass;
            return CompareServicePackOrGreater(os, spMajorVersion, spMinorVersion);
        }


        /// <summary>
        /// Copy the version info from the source to this prereq
        /// </summary>
        private void assign(OSVersion src) {
            // Goes through the setters, so all four keys are written. A missing SP key on the
            // source is copied as an explicit "0".
            MajorVersion = src.MajorVersion;
            MinorVersion = src.MinorVersion;
            SPMajorVersion = src.SPMajorVersion;
            SPMinorVersion = src.SPMinorVersion;
        }


        /// <summary>
        /// Build the prereq
        /// </summary>
        /// <param name="param">Prereq parameters</param>
        public void Build(XElement param) {
            CheckParams = new PrereqCheckParams(param); 
        }


        /// <summary>
        /// Get the version and service pack of the current operating system and compare it to the minimum required 
        /// operating system
        /// </summary>
        public PrereqCheckResult Check(LogLevel loglevel) {
            // Build has not run, so there are no parameters to read.
            if (CheckParams == null) throw new ArgumentNullException();

            PrereqCheckResult prereqCheckResult = PrereqCheckResult.Fail;

            OSVERSIONINFOEX os = new OSVERSIONINFOEX();
            
            GetOSVersionInfo(ref os);
            // Always uses the or-greater comparison, so any newer version passes. A missing major
            // or minor key throws here, after the version query.
            prereqCheckResult = CompareVersionInfoOrGreater(os, MajorVersion, MinorVersion, SPMajorVersion, SPMinorVersion);
                  

            // Both strings use the same v{major}.{minor} SP {spMajor}.{spMinor} form, for example
            // "v6.1 SP 1.0", so the log line can be compared by eye.
            string 
            version = string.Format("v{0}.{1} SP {2}.{3}",
                os.dwMajorVersion, os.dwMinorVersion, os.wServicePackMajor, os.wServicePackMinor);

            string 
            minReq = string.Format("v{0}.{1} SP {2}.{3}",
                MajorVersion, MinorVersion, SPMajorVersion, SPMinorVersion);

            Logger.Write(loglevel, 
                string.Format("OSVersion {0}: {1} required, {2} installed", prereqCheckResult, minReq, version));
            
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
            OSVersion osOther = other as OSVersion;
            if (osOther != null) {
                // With equal severity, the first field that differs decides. If this is higher, it
                // is kept as is; if the other is higher, it is copied in. For example, 6.0 SP 2
                // merged with 6.1 becomes 6.1 SP 0.0, because minor 1 beats 0 before the service
                // pack is compared.
                if (this.Severity == osOther.Severity) {
                    //Check major version number
                    if (MajorVersion > osOther.MajorVersion) return MergeResult.Merged;
                    if (MajorVersion < osOther.MajorVersion) {
                        this.assign(osOther);
                        return MergeResult.Merged;
                    }
                    //Check minor version number
                    if (MinorVersion > osOther.MinorVersion) return MergeResult.Merged;
                    if (MinorVersion < osOther.MinorVersion) {
                        this.assign(osOther);
                        return MergeResult.Merged;
                    }
                    //Check service pack major version
                    if (SPMajorVersion > osOther.SPMajorVersion) return MergeResult.Merged;
                    if (SPMajorVersion < osOther.SPMajorVersion) {
                        this.assign(osOther);
                        return MergeResult.Merged;
                    }
                    //Check service pack minor version
                    if (SPMinorVersion > osOther.SPMinorVersion) return MergeResult.Merged;
                    if (SPMinorVersion < osOther.SPMinorVersion) {
                        this.assign(osOther);
                        return MergeResult.Merged;
                    }
                } else {
                    // The Error side is the stronger check and the Warning side the weaker one. If
                    // the Warning requirement is higher at the first field that differs, both
                    // remain. If the Error is higher, it covers the Warning: this takes the Error's
                    // version and becomes an Error.
                    OSVersion strongerCheck = Severity == Severity.Fail ? this : osOther;
                    OSVersion weakerCheck = Severity == Severity.Warn ? this : osOther;
                    // For example, Error 6.1 with Warning 6.0 merges into a single Error at 6.1,
                    // while Error 6.0 with Warning 6.1 stays as two checks.
                    if (strongerCheck.MajorVersion < weakerCheck.MajorVersion) return MergeResult.CantMerge;
                    if (strongerCheck.MajorVersion > weakerCheck.MajorVersion) {
                        this.assign(strongerCheck);
                        this.Severity = Severity.Fail;
                        return MergeResult.Merged;
                    }
                    if (strongerCheck.MinorVersion < weakerCheck.MinorVersion) return MergeResult.CantMerge;
                    if (strongerCheck.MinorVersion > weakerCheck.MinorVersion) {
                        this.assign(strongerCheck);
                        this.Severity = Severity.Fail;
                        return MergeResult.Merged;
                    }
                    if (strongerCheck.SPMajorVersion < weakerCheck.SPMajorVersion) return MergeResult.CantMerge;
                    if (strongerCheck.SPMajorVersion > weakerCheck.SPMajorVersion) {
                        this.assign(strongerCheck);
                        this.Severity = Severity.Fail;
                        return MergeResult.Merged;
                    }
                    if (strongerCheck.SPMinorVersion < weakerCheck.SPMinorVersion) return MergeResult.CantMerge;
                    if (strongerCheck.SPMinorVersion > weakerCheck.SPMinorVersion) {
                        this.assign(strongerCheck);
                        this.Severity = Severity.Fail;
                        return MergeResult.Merged;
                    }
                }
            }
            // Also reached when all four fields are equal, whatever the severities, so exact
            // duplicates are reported as NotComparable.
            return MergeResult.CantMerge;
        }


        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist) {
            return PrerequisiteMerger.Merge<OSVersion>(checklist);
        }


        public string Description {
            get { 
                string minRequired = string.Format("{0}.{1}", MajorVersion, MinorVersion);
                // A service pack is mentioned only when one is required, giving for example "6.1
                // SP 1.0" or just "6.0".
                if (SPMajorVersion != 0) minRequired += string.Format(" SP {0}.{1}", SPMajorVersion, SPMinorVersion);
                return string.Format(Properties.Resource.OSVersion, minRequired);
            }
        }


        public XElement ToXml() {
            return CheckParams.ToXml();
        }


        public string Name {
            get { return "OSVersion"; }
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
