/*
 * Shared deployment settings: default ports, URI scheme names, the XML namespace and names,
 * service-name codes with their display substitutions, and the WCF limits and timeouts that
 * EclientChannel applies to bindings still at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Talrelor.Deployment
{
    public sealed class Constants
    {
        public const int DefaultHttpPort = 58080;
        public const int DefaultTcpPort = 58070;
        public const int DefaultWdmListenerPort = 8181;

        /// <summary>
        /// These are compared with Uri.Scheme, which is always lower case, so these strings must
        /// stay lower case; EclientChannel handles only http and net.tcp.
        /// </summary>
        internal const string SchemeAspNet = "asp.net";
        internal const string SchemeHttp = "http";
        internal const string SchemeNetMsmq = "net.msmq";
        internal const string SchemeNetPipe = "net.pipe";
        internal const string SchemeNetTcp = "net.tcp";

        private const int Megabyte = 1024 * 1024;

        public static readonly XNamespace DeploymentXmlNamespace = "urn:www.talrelor.com/deployment";
        public static readonly string DeploymentObjectXmlVersion = "xmlver";
        public static readonly string ClientServiceName = "SelralinClientServiceHost";
        public static readonly string PackageDefExtension = ".pkgdef";
        public static readonly string LogArea = "Deployment";
        public static readonly string DotNetVer = "4.0.30319";
        public static readonly TimeSpan ReceiveTimeout = TimeSpan.MaxValue;
        /// <summary>
        /// One hour; ReceiveTimeout is TimeSpan.MaxValue, which in effect means no limit.
        /// </summary>
        public static readonly TimeSpan SendTimeout = new TimeSpan(1,0,0);

        public const string SN_Workstation = "WRK";
        public const string SN_Workgroup= "WKG";
        public const string SN_ISS = "ISS";
        public const string SN_LND = "LND";
        public const string SN_Eclient = "ECLI";
        public const string SN_ApplicationServer = "AS";
        public const string WORKSTATION = "WORKSTATION";
        public const string UNIFI_VERSION = "1.8";

        /// <summary>
        /// 16 MB is 16 * 1048576 = 16777216; MaxReceivedMessageSize is 4 * 16 MB = 67108864,
        /// computed as an int and widened to long, and it fits.
        /// </summary>
        internal static readonly int MaxArrayLength = 16 * Megabyte;
        internal static readonly int MaxItemsInObjectGraph = int.MaxValue;
        internal static readonly long MaxReceivedMessageSize = 4 * 16 * Megabyte;
        internal static readonly int MaxStringContentLength = 16 * Megabyte;

        /// <summary>
        /// Keys are the lower-cased codes and the dictionary compares case-sensitively, so "wrk"
        /// finds "Workstation" but "WRK" finds nothing; ISS and LND both map to "LND".
        /// </summary>
        public static readonly Dictionary<string, string> SubstitutionList = new Dictionary<string, string>()
        {
            { SN_Workstation.ToLower(), "Workstation"},
            { SN_Workgroup.ToLower(), "Application Server"},
            { SN_ApplicationServer.ToLower(), "Database/Application Server"},
            { SN_ISS.ToLower(), SN_LND},
            { SN_LND.ToLower(), SN_LND},
            { SN_Eclient.ToLower(), "QCLAB Insulin"}
        };
    }
}
