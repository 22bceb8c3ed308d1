/*
 * Loads and saves the hotfix list kept in one file, optionally encrypting the whole text. Load
 * reads the file, decrypts it when asked, and passes the text through FromXml to BuildFromXml,
 * which builds one VFManifestHotfix per hotfix child of the hotfixes root. Save goes the other way
 * through BuildXmlDoc, which calls each hotfix's ToXml. The constructor always loads, so every
 * instance starts from a file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.IQ
{
    /// <summary>
    /// Contains VF binary hotfixes for the builder to use.
    ///
    /// Serves as the payload of the vf.hotfix file 
    /// </summary>
    public class VFManifestHotfixList
    {
        #region fields

        #region xml

        // xml element names
        private readonly XName HOTFIX_ELEMENT = Constants.DeploymentXmlNamespace + "hotfix";
        private readonly XName HOTFIXLIST_ELEMENT = Constants.DeploymentXmlNamespace + "hotfixes";

        #endregion

        /// <summary>
        /// Null until a load succeeds; Count and GetManifestKinds treat null as empty, while
        /// HotfixList returns it as is.
        /// </summary>
        private BindingList<VFManifestHotfix> _Hotfixes;

        private string m_GeneratorVersion;
        private int m_XmlVersion;
        private const string GENERATOR_VERSION_ATTRIBUTE = "vfGenVersion";
        private const int XmlObjectVersion = 1;

        #endregion

        #region properties

        public int Count
        {
            get { return _Hotfixes != null ? _Hotfixes.Count : 0; }
        }

        public string GeneratorVersion
        {
            get { return m_GeneratorVersion; }
            set { m_GeneratorVersion = value; }
        }

        /// <summary>
        /// Return all the manifest kinds that are the targets of the hotfixes
        /// </summary>
        public IEnumerable<InstallType> GetManifestKinds
        {
            get
            {
                if (_Hotfixes == null)
                    return Enumerable.Empty<InstallType>();

                // Hotfixes that are not specific still contribute their ManifestKind value.
                // Example: three hotfixes of two kinds give two entries.
                IEnumerable<InstallType> installTypes = _Hotfixes.Select(hotfix => hotfix.ManifestKind);
                return installTypes.Distinct();
            }
        }

        public IEnumerable<VFManifestHotfix> HotfixList
        {
            get { return _Hotfixes; }
        }

        private int XmlVersion
        {
            get { return m_XmlVersion; }
            set { m_XmlVersion = value; }
        }

        #endregion

        #region methods

        #region public methods

        public VFManifestHotfixList(String vfHotfixFileName, Boolean EncryptionEnabled)
        {
            Load(vfHotfixFileName, EncryptionEnabled);
        }

        public void FromXml(string xml)
        {
            XDocument doc = XDocument.Parse(xml);

            BuildFromXml(doc);
        }

        public void Load(string vfHotfixFileName, Boolean EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(vfHotfixFileName))
                throw new ArgumentNullException("vfHotfixFileName");

            using (StreamReader vfStream = new StreamReader(vfHotfixFileName))
            {
                string originaltext = vfStream.ReadToEnd();

                try
                {
                    string text = EncryptionEnabled ? Talrelor.Lib.Crypto.Decrypt(originaltext) : originaltext;
                    FromXml(text);
                }
                catch (Exception)
                {
                    //For some reason exception with original text. So try again with non-encrypted text.
                    Logger.Warn("Encryption requested but deserialization failed after decrypted. Attempting to load without decryption");
                    // If the raw text does not look like a hotfix list, the original error is
                    // rethrown. With encryption off, the same text is parsed again, so
                    // its error then escapes.
                    if (IsPlainText(originaltext))
                        FromXml(originaltext);
                    else
                        throw;
                }
            }
        }

        public void Save(string vfHotfixFileName, Boolean EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(vfHotfixFileName))
                throw new ArgumentNullException("vfHotfixFileName");
            // Throws for an empty GeneratorVersion before the file is opened, so an existing file
            // is not truncated.
            XDocument manifest = BuildXmlDoc();

            // The document goes to a string first, so the complete text can be encrypted before
            // anything reaches the file.
            StringWriter writer = new Utf8StringWriter();
            manifest.Save(writer);

            using (StreamWriter vftream = new StreamWriter(vfHotfixFileName))
            {
                string text = writer.ToString();
                if (EncryptionEnabled)
                    text = Talrelor.Lib.Crypto.Encrypt(text);
                vftream.Write(text);
            }

        }

        #region private methods

        private void BuildFromXml(XDocument vfDoc)
        {
            // The root must be hotfixes in the deployment namespace and must carry vfGenVersion;
            // otherwise a null reference is dereferenced below and NullReferenceException is
            // thrown.
            XElement vfxml = vfDoc.Element(HOTFIXLIST_ELEMENT);


            // Check format version
            XmlVersion = (int?)vfxml.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            GeneratorVersion = vfxml.Attribute(GENERATOR_VERSION_ATTRIBUTE).Value;

            if (vfxml.HasElements)
                _Hotfixes =
                    new BindingList<VFManifestHotfix>(
                        vfxml.Elements(HOTFIX_ELEMENT).Select(f => new VFManifestHotfix(f)).ToList());
            else
                _Hotfixes = new BindingList<VFManifestHotfix>();
        }

        private XDocument BuildXmlDoc()
        {
            if (String.IsNullOrEmpty(GeneratorVersion))
                throw new ArgumentException("GeneratorVersion not specified");
            XDocument vfDoc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(HOTFIXLIST_ELEMENT,
                             new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                             new XAttribute("vfGenVersion", GeneratorVersion),
                             _Hotfixes.Select(p => p.ToXml())
                    )
                );

            return vfDoc;
        }

        private bool IsPlainText(string fileText)
        {
            // Searches only the first 256 characters, or the whole text if it is shorter, for the
            // root's local name.
            string testHeader = fileText.Substring(0, Math.Min(256, fileText.Length));
            return testHeader.Contains(HOTFIXLIST_ELEMENT.LocalName);
        }

        #endregion

        #endregion

        #endregion
    }
}
