/*
 * A prerequisite check that passes only when the machine's IPv4 address is not self-assigned and
 * is one of the addresses that its own host name resolves to. Check runs HasActiveIPAddress,
 * stores the outcome for Description and maps it to Ok or UnSatisfied. Build must be called first,
 * because it supplies the parameters that ToXml and Severity read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Core.MsiSupport;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Models;
using System.Net.Sockets;

namespace Talrelor.Deployment.IQ.PrereqChecks
{
    class APIPAAddress: IPrerequisiteCheck
    {
        private const string SeverityParamName = "severity";
        private PrereqCheckParams CheckParams;
        /// <summary>
        /// Set by each Check; Description reads it, so before the first Check the description is
        /// the APIPAPresent text.
        /// </summary>
        private bool _hasActiveIPAddress;

        private bool IsAPIPAAddress()
        {
            bool APIPAFound = false;
            string maddress = CustomActionUtils.GetIPv4Address();
            string hostname;
            try
            {
                hostname = Dns.GetHostName();
                Logger.Info("Hostname of machine: " + hostname);
            }
            catch (SocketException ex)
            {
                Logger.Warn("Could not get Host name: " + ex);
                return true;
            }
            try
            {
                IPAddress[] ips = Array.FindAll(Dns.GetHostEntry(hostname).AddressList,
                                                a => a.AddressFamily == AddressFamily.InterNetwork);
                Logger.Info("Will check {0} IP Addresses.", ips.Count());
                foreach (IPAddress ipAddress in ips)
                {
                    Logger.Info("Found IP Address: " + ipAddress);
                    String sIP = ipAddress.ToString();
                    if (sIP == maddress)
                    {
                        Logger.Info("Active IP Address Found: " + ipAddress);
                        return false;
                    }
                    if (sIP.StartsWith("169.254"))
                    {
                        Logger.Info("This address is an APIPA Address.");
                        APIPAFound = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not get IP addresses: " + ex);
                return true;
            }
            return APIPAFound;
        }

        private bool HasActiveIPAddress()
        {
            string maddress = CustomActionUtils.GetIPv4Address();

            // Addresses beginning 169.254 count as self-assigned and fail at once, without any
            // name lookup.
            if (maddress.StartsWith("169.254"))
            {
                Logger.Info("This address is an APIPA Address.");
                return false;
            }
            string hostname;
            try
            {
                hostname = Dns.GetHostName();
                Logger.Info("Hostname of machine: " + hostname);
            }
            catch (SocketException ex)
            {
                Logger.Warn("Could not get Host name: " + ex);
                return false;
            }
            try
            {
                IPAddress[] ips = Array.FindAll(Dns.GetHostEntry(hostname).AddressList,
                                                a => a.AddressFamily == AddressFamily.InterNetwork);
                Logger.Info("Will check {0} IP Addresses.", ips.Count());

                // Text that is not a valid address makes Parse throw FormatException, which the
                // catch below turns into a failed check; Contains compares addresses by value.
                IPAddress addr = IPAddress.Parse(maddress);
                if (ips.Contains(addr))
                    return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not get IP addresses: " + ex);
                return false;
            }
            return false;
        }

        #region IPrerequisiteCheck impl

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
            _hasActiveIPAddress = HasActiveIPAddress();
            PrereqCheckResult result = _hasActiveIPAddress ? PrereqCheckResult.Pass : PrereqCheckResult.Fail;

            // Only a passing result is logged at the given level; a failure returns without
            // logging here.
            if (result.Equals(PrereqCheckResult.Pass))
            {
                Logger.Write(loglevel, string.Format("APIPA Address {0}", result));
            }
            return result;
        }

        public MergeResult Merge(IPrerequisiteCheck other)
        {
            // Any other APIPAAddress counts as a duplicate, whatever its parameters or severity.
            APIPAAddress apA = other as APIPAAddress;
            if (apA != null)
            {
                return MergeResult.Merged;
            }

            return MergeResult.CantMerge;
        }

        public IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist)
        {
            return PrerequisiteMerger.Merge<APIPAAddress>(checklist);
        }

        public XElement ToXml()
        {
            return CheckParams.ToXml();
        }

        public string Description
        {
            get
            {
                return (_hasActiveIPAddress ? Properties.Resource.APIPA : Properties.Resource.APIPAPresent);
            }
        }

        public string Name
        {
            get { return "APIPAAddress"; }
        }

        public Severity Severity
        {
            get
            {
                try
                {
                    // Case is ignored, so fail and FAIL both parse. A missing key gives Fail, but
                    // an unknown name throws ArgumentException, which is not caught here.
                    return (Severity)Enum.Parse(typeof(Severity), CheckParams.Params[SeverityParamName], true);
                }
                catch (KeyNotFoundException)
                {
                    return Severity.Fail;
                }
            }
            // Stores the enum name, which the getter parses back.
            set { CheckParams.Params[SeverityParamName] = value.ToString(); }
        }
        #endregion IPrerequisiteCheck impl
    }
}
