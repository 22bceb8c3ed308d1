/*
 * Grants one LSA account right or privilege to a named Windows account through P/Invoke into
 * advapi32. AddPrivilege resolves the account name to a SID with a two-pass LookupAccountName,
 * opens the local policy object with LsaOpenPolicy, and passes the SID plus a single
 * LSA_UNICODE_STRING to LsaAddAccountRights. The private structs mirror the native layouts these
 * calls expect, and the access-flag enum supplies the desired-access mask. Results come back as
 * Win32 error codes, with NTSTATUS values converted by LsaNtStatusToWinError, and 0 means every
 * step succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core
{
    public class LsaUtility
    {
        /// <summary>
        /// Returns an NTSTATUS rather than a Win32 error, which is why its result goes through
        /// LsaNtStatusToWinError before it is tested.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LsaOpenPolicy")]
        private static extern UInt32 LsaOpenPolicy(ref LSA_UNICODE_STRING systemName,
                                                       ref LSA_OBJECT_ATTRIBUTES objectAttributes,
                                                       Int32 desiredAccess,
                                                       out IntPtr policyHandle);

        /// <summary>
        /// Also returns an NTSTATUS; rights are passed as an array of counted UTF-16 strings
        /// together with their count.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LsaAddAccountRights", SetLastError = true)]
        private static extern UInt32 LsaAddAccountRights(IntPtr policyHandle, IntPtr accountSid,
                                                             LSA_UNICODE_STRING[] userRights,
                                                             UInt32 countOfRights);

        [DllImport("advapi32", EntryPoint = "FreeSid")]
        public static extern void FreeSid(IntPtr pSid);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
        /// With a zero-sized SID buffer the call reports the sizes that the SID and the domain name
        /// need.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            IntPtr psid,
            ref int cbsid,
            StringBuilder domainName,
            ref int cbdomainLength,
            out int use);

        [DllImport("advapi32.dll", EntryPoint = "IsValidSid")]
        private static extern bool IsValidSid(IntPtr pSid);

        [DllImport("advapi32.dll", EntryPoint = "LsaClose")]
        private static extern Int64 LsaClose(IntPtr objectHandle);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern Int32 GetLastError();

        [DllImport("advapi32.dll", EntryPoint = "LsaNtStatusToWinError")]
        private static extern UInt32 LsaNtStatusToWinError(UInt32 status);

        /// <summary>
        /// Bit flags for the desired-access mask. OR-ing all thirteen values gives 0x1FFF, which
        /// fits the Int32 parameter after the cast.
        /// </summary>
        [Flags]
        private enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        /// <summary>
        /// Field order must match the native structure because it is marshaled by reference.
        /// AddPrivilege leaves every field zero or null.
        /// </summary>
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public readonly LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and Buffer points to UTF-16 text.
        /// </summary>
        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Returns 0 on success, or else the Win32 error code from the first step that failed.
        /// Failures are logged as warnings, not thrown, and the SID buffer is freed before the
        /// method returns.
        /// </summary>
        public static long AddPrivilege(string accountName, string privilegeName)
        {
            IntPtr pSid = IntPtr.Zero;
            int cbSid = 0;

            StringBuilder domainName = new StringBuilder();
            int cbDomainName = 0;
            int accountType = 0;

            // Sizing pass: with no SID buffer and zero sizes the call fails and writes the
            // required SID byte count and domain-name character count, so its result is not
            // checked.
            bool rval = LookupAccountName(null, accountName, pSid, ref cbSid, domainName, ref cbDomainName, out accountType);

            // Init domainName with proper capacity
            domainName = new StringBuilder(cbDomainName);

            // Allocate storage for SID
            pSid = Marshal.AllocHGlobal(cbSid);

            // Second pass fills the allocated SID and domain name. Only this result decides
            // whether the policy is opened.
            rval = LookupAccountName(null, accountName, pSid, ref cbSid, domainName, ref cbDomainName, out accountType);
            // These lines log before the result is tested, so when the lookup failed, IsValidSid
            // reports on a buffer that was never filled.
            Logger.Info("LookupAccountName result = " + rval);
            Logger.Info("IsValidSid: " + IsValidSid(pSid));
            Logger.Info("LookupAccountName domainName: " + domainName);

            long win32Error = 0;

            if (!rval)
            {
                win32Error = Marshal.GetLastWin32Error();
                Logger.Warn("LookupAccountName failed: " + win32Error);
            }
            else
            {
                #region private action setup
                // An empty LSA_UNICODE_STRING with zero lengths and no buffer is passed as the
                // system name.
                LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();
                systemName = new LSA_UNICODE_STRING();

                IntPtr policyHandle;
                LSA_OBJECT_ATTRIBUTES objAttrs = new LSA_OBJECT_ATTRIBUTES();
                objAttrs.Length = 0;
                objAttrs.RootDirectory = IntPtr.Zero;
                objAttrs.Attributes = 0;
                objAttrs.SecurityDescriptor = IntPtr.Zero;
                objAttrs.SecurityQualityOfService = IntPtr.Zero;

                // Requests every access flag in the enum. The handle is usable only when the
                // converted status is 0.
                UInt32 resultPolicy = LsaOpenPolicy(ref systemName, ref objAttrs,
                    (int)(LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION |
                          LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
                          LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
                          LSA_AccessPolicy.POLICY_TRUST_ADMIN |
                          LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
                          LSA_AccessPolicy.POLICY_CREATE_SECRET |
                          LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
                          LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
                          LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
                          LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
                          LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                          LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
                          LSA_AccessPolicy.POLICY_NOTIFICATION), out policyHandle);
                #endregion

                #region private action grant privilege
                win32Error = LsaNtStatusToWinError(resultPolicy);

                if (win32Error != 0)
                {
                    Logger.Warn("OpenPolicy failed: " + win32Error);
                }
                else
                {
                    LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
                    userRights[0] = new LSA_UNICODE_STRING();
                    userRights[0].Buffer = Marshal.StringToHGlobalUni(privilegeName);
                    // Byte counts for the counted string. For "SeServiceLogonRight", 19 characters
                    // give a Length of 38 and a MaximumLength of 40; the extra two bytes cover the
                    // terminator that StringToHGlobalUni writes.
                    userRights[0].Length = (UInt16)(privilegeName.Length * UnicodeEncoding.CharSize);
                    userRights[0].MaximumLength = (UInt16)((privilegeName.Length + 1) * UnicodeEncoding.CharSize);

                    UInt32 result = LsaAddAccountRights(policyHandle, pSid, userRights, 1);
                    // The unmanaged copy of the name is freed once the call has returned, and the
                    // status is converted afterwards.
                    Marshal.FreeHGlobal(userRights[0].Buffer);
                    win32Error = LsaNtStatusToWinError(result);

                    if (win32Error != 0)
                    {
                        Logger.Warn("LsaAddAccountRights failed: " + win32Error);
                    }
                    #endregion private action grant privilege

                    // The policy handle is closed only on this branch, because it exists only when
                    // LsaOpenPolicy succeeded.
                    LsaClose(policyHandle);
                }
            }

            Marshal.FreeHGlobal(pSid);
            return win32Error;
        }
    }
}
