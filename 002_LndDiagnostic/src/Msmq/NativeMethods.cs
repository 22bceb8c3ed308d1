/*
 * Reads the access control list of a queue through Message Queuing's MQGetQueueSecurity
 * (mqrt.dll), which returns the queue's security descriptor. Each entry of its discretionary ACL
 * becomes a System.Messaging access control entry, with its SID resolved to an account through
 * LookupAccountSid (advapi32.dll). Both are Windows facilities; where mqrt.dll is missing the
 * queue's list has no entries.
 */
using System;
using System.Messaging;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace LndDiagnostic.Msmq
{
	static class NativeMethods
	{
		const int DACL_SECURITY_INFORMATION = 4;

		const int MQ_ERROR_SECURITY_DESCRIPTOR_TOO_SMALL = unchecked((int)0xC00E0023);

		[DllImport("mqrt.dll", CharSet = CharSet.Unicode)]
		static extern int MQGetQueueSecurity
		(
			string lpwcsFormatName,
			int RequestedInformation,
			byte[] pSecurityDescriptor,
			int nLength,
			out int lpnLengthNeeded
		);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool LookupAccountSid
		(
			string lpSystemName,
			byte[] Sid,
			StringBuilder lpName,
			ref int cchName,
			StringBuilder lpReferencedDomainName,
			ref int cchReferencedDomainName,
			out int peUse
		);

		/// <summary>
		/// Asks once with a small buffer and again with the size MSMQ reports when that is too
		/// small. A failing HRESULT is thrown as an exception; informational codes are not.
		/// </summary>
		public static AccessControlList GetQueueSecurity(MessageQueue queue, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			string formatName = queue.FormatName;
			byte[] descriptor = new byte[1024];
			int needed;

			int hr;
			try {
				hr = MQGetQueueSecurity(formatName, DACL_SECURITY_INFORMATION, descriptor, descriptor.Length, out needed);
			} catch (DllNotFoundException) {
				// Without Message Queuing's runtime library (the MSMQ stand-in under Mono) no
				// descriptor can be read, and the queue is listed without entries.
				return new AccessControlList();
			}
			if (hr == MQ_ERROR_SECURITY_DESCRIPTOR_TOO_SMALL) {
				descriptor = new byte[needed];
				hr = MQGetQueueSecurity(formatName, DACL_SECURITY_INFORMATION, descriptor, descriptor.Length, out needed);
			}
			Marshal.ThrowExceptionForHR(hr);

			var acl = new AccessControlList();
			RawAcl dacl = new RawSecurityDescriptor(descriptor, 0).DiscretionaryAcl;

			// A descriptor without a DACL grants everyone everything and lists no entries.
			if (dacl == null)
				return acl;

			foreach (GenericAce ace in dacl) {
				var known = ace as QualifiedAce;
				if (known == null)
					continue;

				// The top four bits of the mask are the generic rights, the next five the standard
				// rights; their values are those of the two System.Messaging enumerations.
				acl.Add(new AccessControlEntry(
					GetTrustee(known.SecurityIdentifier),
					(GenericAccessRights)(known.AccessMask & unchecked((int)0xF0000000)),
					(StandardAccessRights)(known.AccessMask & 0x001F0000),
					known.AceQualifier == AceQualifier.AccessDenied ? AccessControlEntryType.Deny : AccessControlEntryType.Allow));
			}

			return acl;
		}

		/// <summary>
		/// Resolves a SID on the local machine to DOMAIN\name and its account type; a SID that
		/// cannot be resolved is kept as its SDDL string with an unknown type.
		/// </summary>
		static Trustee GetTrustee(SecurityIdentifier sid)
		{
			byte[] binary = new byte[sid.BinaryLength];
			sid.GetBinaryForm(binary, 0);

			int nameLength = 256, domainLength = 256, use;
			var name = new StringBuilder(nameLength);
			var domain = new StringBuilder(domainLength);

			if (!LookupAccountSid(null, binary, name, ref nameLength, domain, ref domainLength, out use))
				return new Trustee(sid.Value, null, TrusteeType.Unknown);

			return new Trustee(domain.Length > 0 ? domain + "\\" + name : name.ToString(), null, ToTrusteeType(use));
		}

		/// <summary>
		/// Maps SID_NAME_USE to TrusteeType; a well-known group such as Everyone counts as a group.
		/// </summary>
		static TrusteeType ToTrusteeType(int sidNameUse)
		{
			switch (sidNameUse) {
				case 1: return TrusteeType.User;
				case 2: return TrusteeType.Group;
				case 3: return TrusteeType.Domain;
				case 4: return TrusteeType.Alias;
				case 5: return TrusteeType.Group;
				case 9: return TrusteeType.Computer;
				default: return TrusteeType.Unknown;
			}
		}
	}
}
