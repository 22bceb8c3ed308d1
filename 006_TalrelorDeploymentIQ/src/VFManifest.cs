/*
 * Holds a file-verification manifest in memory and converts it to and from namespaced XML: install
 * metadata as root attributes, an optional list of update ids, a Prerequisites element kept as raw
 * XML, and folders whose contents are parsed and written by VFFolderTestDefinition. Load reads the
 * whole file, decrypts it when encryption is on and passes the text through FromXml to
 * BuildFromXml, falling back to plain text when the content begins like a manifest. Save first
 * recomputes each folder's checksum from its name-sorted files, then builds the document, writes
 * it as text and optionally encrypts it. BuildXmlDoc requires GeneratorVersion and InstallName to
 * be set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.Lib;

namespace Talrelor.Deployment.IQ
{
    public class VFManifest : IVFManifest
    {
        private const string GENERATOR_VERSION_ATTRIBUTE = "vfGenVersion";
        private const string INSTALLNAMEDISPLAY_ATTRIBUTE = "installNameDisplay";
        private const string INSTALLNAME_ATTRIBUTE = "installName";
        private const string INSTALLTYPE_ATTRIBUTE = "installType";
        private const string NAME_ATTRIBUTE = "name";
        private const string UPDATEID_ATTRIBUTE = "id";
        private const string VERSIONNUMBER_ATTRIBUTE = "versionNumber";
        /// <summary>
        /// The XML version stamped on new manifests, and the one assumed when a loaded document has
        /// no version attribute.
        /// </summary>
        private const int XmlObjectVersion = 1;
        private readonly XName FILEDEFINITION_ELEMENT = Constants.DeploymentXmlNamespace + "fileDef";
        private readonly XName FILES_ELEMENT = Constants.DeploymentXmlNamespace + "Files";
        private readonly XName FOLDERS_ELEMENT = Constants.DeploymentXmlNamespace + "Folders";
        private readonly XName FOLDER_ELEMENT = Constants.DeploymentXmlNamespace + "folder";
        private readonly XName MANIFEST_ELEMENT = Constants.DeploymentXmlNamespace + "verifyFilesManifest";
        private readonly XName MANIFEST_UPDATES_ELEMENT = Constants.DeploymentXmlNamespace + "updates";
        private readonly XName MANIFEST_UPDATE_ELEMENT = Constants.DeploymentXmlNamespace + "update";
        private readonly XName PREREQUISTECHECKS_ELEMENT = Constants.DeploymentXmlNamespace + "Prerequisites";


        /// <summary>
        /// A new manifest starts with empty folder and update lists and an empty Prerequisites
        /// element, so BuildXmlDoc can emit it without null checks on these.
        /// </summary>
        public VFManifest()
        {
            XmlVersion = XmlObjectVersion;
            Folders = new BindingList<VFFolderTestDefinition>();
            PrerequisiteChecks = new XElement(PREREQUISTECHECKS_ELEMENT);
            Updates = new BindingList<string>();
        }

        /// <summary>
        /// Loads at once; exceptions from reading, decrypting or parsing propagate out of the
        /// constructor.
        /// </summary>
        public VFManifest(string vfManifestFileName, bool EncryptionEnabled)
        {
            Updates = new BindingList<string>();
            Folders = new BindingList<VFFolderTestDefinition>();
            Filename = vfManifestFileName;
            Load(vfManifestFileName, EncryptionEnabled);
        }

        /// <summary>
        /// Carries the version read from XML back into the saved document.
        /// </summary>
        private int XmlVersion { get; set; }

        #region Implementation of IVFManifest

        /// <summary>
        /// Filename of the VFManifest file.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Collection of <see cref="VFFolderTestDefinition"/> elements this VFManifest holds.
        /// </summary>
        public BindingList<VFFolderTestDefinition> Folders { get; set; }

        public string GeneratorVersion { get; set; }
        public string InstallName { get; set; }
        public string InstallNameDisplay { get; set; }
        public string VersionNumber { get; set; }
        public InstallType InstallType { get; set; }
        public XElement PrerequisiteChecks { get; set; }
        public BindingList<string> Updates { get; set; }

        /// <summary>
        /// Builds the VFManifest from the XML string provided.
        /// </summary>
        public void FromXml(string xml)
        {
            // Parse errors surface as exceptions, which is what lets Load detect text that failed
            // to decrypt or parse and try its fallback.
            var manifestDoc = XDocument.Parse(xml);
            BuildFromXml(manifestDoc);
        }

        /// <summary>
        /// Loads a VFManifest using the specified filename.
        /// </summary>
        /// <param name="vfManifestFileName">
        /// The name of the file to load the VFManifest from.
        /// </param>
        public void Load(string vfManifestFileName, bool EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(vfManifestFileName))
                throw new ArgumentNullException("vfManifestFileName");

            Filename = vfManifestFileName;

            // The whole file is read as text before any decryption, so the same text can be
            // retried as plain XML.
            using (var reader = new StreamReader(vfManifestFileName))
            {
                var text = reader.ReadToEnd();
                try
                {
                    // With encryption off the text is parsed directly, and a parse failure still
                    // reaches the catch below.
                    var manifestText = EncryptionEnabled ? Crypto.Decrypt(text) : text;
                    FromXml(manifestText);
                }
                catch (Exception)
                {
                    // A failed decryption or parse is retried as plain XML only when the root
                    // element name appears near the start; otherwise the original exception is
                    // rethrown with its stack trace intact.
                    if (IsPlainText(text))
                    {
                        Logger.Warn("Encryption is enabled, but this file is not encrypted.");
                        FromXml(text);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The form 004 calls with the named argument suppressXsdExceptions. Manifests are not
        /// validated against an XSD, so that flag changes nothing; the file is loaded as by
        /// Load(string, bool).
        /// </summary>
        public void Load(string vfManifestFileName, bool suppressXsdExceptions, bool EncryptionEnabled = true)
        {
            Load(vfManifestFileName, EncryptionEnabled);
        }

        /// <summary>
        /// Saves the current VFManifest instance to the current filename.
        /// </summary>
        public void Save(bool EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(Filename))
                throw new ArgumentNullException(Filename);

            Save(Filename, EncryptionEnabled);
        }

        /// <summary>
        /// Saves the current VFManifest instance to the specified file.
        /// </summary>
        /// <remarks>
        /// If successful, the filename for this VFManifest instance will be updated to reflect the
        /// specified file.
        /// </remarks>
        public void Save(string vfManifestFileName, bool EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(vfManifestFileName))
                throw new ArgumentNullException("vfManifestFileName");

            // Filename is set before writing, so it changes even when a later step throws.
            Filename = vfManifestFileName;
            // Checksums are recomputed before the document is built, so each folder's HashValue
            // matches its current files at that moment.
            UpdateFolderChecksums();
            var manifestDoc = BuildXmlDoc();
            // Serializing to a string first lets the whole text be encrypted before it reaches the
            // file.
            var writer = new Utf8StringWriter();
            manifestDoc.Save(writer);
            // A StreamWriter created from a path overwrites any existing file.
            using (var textWriter = new StreamWriter(vfManifestFileName))
            {
                var manifestText = writer.ToString();
                if (EncryptionEnabled)
                    manifestText = Crypto.Encrypt(manifestText);
                textWriter.Write(manifestText);
            }
        }


        public string ToXml()
        {
            // XDocument.ToString leaves out the XML declaration, so this text differs from what
            // Save writes.
            return BuildXmlDoc().ToString();
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Checksums the bytes from GetBytes by streaming them into Crc.Generate; the stream is
        /// disposed once the result is returned.
        /// </summary>
        private static Crc GenerateFromString(string data)
        {
            using (Stream stream = new MemoryStream(GetBytes(data)))
            {
                return Crc.Generate(stream);
            }
        }

        /// <summary>
        /// The ASCII encoding here throws on any non-ASCII character instead of substituting '?',
        /// and the whole string is then encoded as UTF-16 little-endian; e.g. "ab" gives 2 bytes
        /// while "aé" gives 4.
        /// </summary>
        private static byte[] GetBytes(string data)
        {
            // ASCII is used to preserve the behavior of the original system
            Encoding enc = Encoding.GetEncoding(Encoding.ASCII.CodePage, new EncoderExceptionFallback(), new DecoderExceptionFallback());
            byte[] result;
            try
            {
                result = enc.GetBytes(data);
            }
            catch (EncoderFallbackException)
            {
                // The data has characters outside ASCII.  Encode in Unicode
                enc = Encoding.Unicode;
                result = enc.GetBytes(data);
            }
            return result;
        }

        private static string GetHashValue(string data)
        {
            var checkSum = GenerateFromString(data);
            // A null checksum yields a null hash; otherwise the checksum's string form is used.
            return (checkSum == null) ?
                null : checkSum.ToString();
        }

        #endregion

        #region Private Methods

        private void BuildFromXml(XDocument vfDoc)
        {
            var rootElement = vfDoc.Element(MANIFEST_ELEMENT);
            // A missing version attribute falls back to XmlObjectVersion; the cast to int? throws
            // FormatException when the attribute is not an integer.
            XmlVersion = (int?)rootElement.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            GeneratorVersion = (string)rootElement.Attribute(GENERATOR_VERSION_ATTRIBUTE);
            InstallName = (string)rootElement.Attribute(INSTALLNAME_ATTRIBUTE);
            InstallNameDisplay = (string)rootElement.Attribute(INSTALLNAMEDISPLAY_ATTRIBUTE);
            VersionNumber = (string)rootElement.Attribute(VERSIONNUMBER_ATTRIBUTE);
            var updateList = rootElement.Element(MANIFEST_UPDATES_ELEMENT);
            // Updates is replaced only when the updates element has children, otherwise the
            // existing list is kept; an update element without an id attribute adds a null entry.
            if (updateList != null && updateList.HasElements)
                Updates = new BindingList<string>(updateList.Elements(MANIFEST_UPDATE_ELEMENT).Select(u => (string)u.Attribute(UPDATEID_ATTRIBUTE)).ToList());
            // InstallType defaults to Verify and, when the attribute exists, is parsed ignoring
            // case, e.g. "verify" gives Verify; an unknown name makes Enum.Parse throw
            // ArgumentException.
            InstallType = InstallType.Verify;
            if (rootElement.Attribute(INSTALLTYPE_ATTRIBUTE) != null)
                InstallType =
                    (InstallType)
                    Enum.Parse(typeof(InstallType), (string)rootElement.Attribute(INSTALLTYPE_ATTRIBUTE), true);
            var folders = new BindingList<VFFolderTestDefinition>();
            var foldersElement = rootElement.Element(FOLDERS_ELEMENT);
            // Folders is assigned only when the Folders element has children; each folder element
            // is handed to VFFolderTestDefinition to parse.
            if (foldersElement.HasElements)
                Folders =
                    new BindingList<VFFolderTestDefinition>(
                        foldersElement.Elements(FOLDER_ELEMENT).Select(f => new VFFolderTestDefinition(f)).ToList());

            // The Prerequisites element is kept as loaded XML, or an empty one when absent, so it
            // is written back unchanged.
            PrerequisiteChecks = rootElement.Element(PREREQUISTECHECKS_ELEMENT) ?? new XElement(PREREQUISTECHECKS_ELEMENT);
        }

        private XDocument BuildXmlDoc()
        {
            // Both values become attributes that must be present, so building fails early with
            // ArgumentException when either is null or empty.
            if (string.IsNullOrEmpty(GeneratorVersion))
                throw new ArgumentException("GeneratorVersion not specified");
            if (string.IsNullOrEmpty(InstallName))
                throw new ArgumentException("InstallName not specified.");

            XNamespace ns = Constants.DeploymentXmlNamespace;

            // The optional display name and version number are written as empty attributes rather
            // than omitted, and InstallType is written by its enum name.
            var vfDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                                      new XElement(MANIFEST_ELEMENT,
                                                   new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                                                   new XAttribute(GENERATOR_VERSION_ATTRIBUTE, GeneratorVersion),
                                                   new XAttribute(INSTALLNAME_ATTRIBUTE, InstallName),
                                                   new XAttribute(INSTALLNAMEDISPLAY_ATTRIBUTE,
                                                                  InstallNameDisplay ?? string.Empty),
                                                   new XAttribute(VERSIONNUMBER_ATTRIBUTE,
                                                                  VersionNumber ?? string.Empty),
                                                   new XAttribute(INSTALLTYPE_ATTRIBUTE, InstallType),
                                                   PrerequisiteChecks,
                                                   new XElement(FOLDERS_ELEMENT,
                                                                from folder in Folders
                                                                select folder.ToXml())
                                          ));

            return vfDoc;
        }

        private bool IsPlainText(string fileText)
        {
            // Only the first 256 characters, or the whole text if shorter, are searched for the
            // root element's local name; its namespace is not checked.
            return fileText.Substring(0, Math.Min(256, fileText.Length)).Contains(MANIFEST_ELEMENT.LocalName);
        }

        private void UpdateFolderChecksums()
        {
            foreach (var folder in Folders)
            {
                string fileInfo = string.Empty;
                // Files are ordered by name so the checksum does not depend on list order; e.g.
                // files named b and a contribute a's info first, then b's.
                var sortedFolders = folder.Files.OrderBy(file => file.Name).ToList();
                fileInfo = sortedFolders.Aggregate(fileInfo, (current, file) => current + file.GetFileInfo());
                // The folder hash is the checksum of the concatenated text; an empty folder hashes
                // the empty string.
                folder.HashValue = GetHashValue(fileInfo);
            }
        }

        #endregion
    }
}
