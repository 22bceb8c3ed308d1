/*
 * WCF data contracts that describe installed driver files. InstalledDriverInfo holds a bin path, a
 * set of driver directories and additional files; each DriverDirectory holds a label, a path and
 * its files; and each DriverFile pairs a path with a hash of its contents.
 */
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces
{
    /// <summary>
    /// DataContractSerializer matches data by this namespace and the member names, so both ends
    /// must use the same namespace string or the data does not match.
    /// </summary>
    [DataContract (Namespace ="urn:www.talrelor.com/DeploymentServerService")]
    public class DriverDirectory
    {
        string _label;
        string _path;
        DriverFile[] _files;
        [DataMember]
        public string  Label
        { get { return _label; } set { _label = value; } }
        [DataMember]
        public string Path
        { get { return _path; } set { _path = value; } }
        [DataMember]
        public DriverFile[] Files
        { get { return _files; } set { _files = value; } }
    }
    [DataContract(Namespace = "urn:www.talrelor.com/DeploymentServerService")]
    public class DriverFile
    {
        string _path;
        /// <summary>
        /// Raw hash bytes; the algorithm is not chosen here, so comparisons are only meaningful
        /// between hashes made the same way.
        /// </summary>
        byte[] _contentHash;

        [DataMember]
        public string  Path
        { get { return _path; } set { _path = value; } }
        [DataMember]
        public byte[] ContentHash
        { get { return _contentHash; } set { _contentHash = value; } }
        
    }
    [DataContract(Namespace = "urn:www.talrelor.com/DeploymentServerService")]
    public class InstalledDriverInfo
    {
        DriverDirectory[] _driverDirectories;
        string _binPath;
        DriverFile[] _additionalFiles;

        [DataMember]
        public DriverDirectory[] DriverDirectories
        {
            get { return _driverDirectories; }
            set { _driverDirectories = value; }
        }
        
        [DataMember]
        public string BinPath
        {
            get { return _binPath; }
            set { _binPath = value; }
        }

        [DataMember]
        public DriverFile[] AdditionalFiles
        {
            get { return _additionalFiles; }
            set { _additionalFiles = value; }
        }
    }
}
