/*
 * File-verification manifest for one installation: its folders of file tests, prerequisite checks
 * kept as raw XML, the update list, and naming and version details. It is read from a file or an
 * XML string and saved either with or without an explicit path, and each file operation is told
 * whether encryption is enabled.
 */
using System.ComponentModel;
using System.Xml.Linq;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.Interfaces
{
    public enum InstallType
    {
        Base = 0
        , InstrumentDriver = 1
        , DataAdapter = 2
        , Mic = 3
        , Verify = 4
    }

    /// <summary>
    /// Description of IVFManifest.
    /// </summary>
    public interface IVFManifest
    {
        string Filename { get; set; }
        BindingList<VFFolderTestDefinition> Folders { get; set; }
        string GeneratorVersion { get; set; }
        string InstallName { get; set; }
        string InstallNameDisplay { get; set; }
        string VersionNumber { get; set; }
        InstallType InstallType { get; set; }
        XElement PrerequisiteChecks { get; set; }
        BindingList<string> Updates { get; set; }
        void FromXml(string xml);
        void Load(string vfManifestFileName, bool EncryptionEnabled);
        void Save(bool EncryptionEnabled);
        void Save(string vfManifestFileName, bool EncryptionEnabled);
        string ToXml();
    }
}
