/*
 * Models a folder to be verified: a name, an optional hash, a status and a bindable list of
 * per-file definitions, converted to and from a namespaced folder element. BuildFromXml fills the
 * scalar attributes and then swaps in a list of VFFileTestDefinition objects built from each
 * fileDef child. BuildXml asks each file definition for its own ToXml. Both constructors create
 * Files, so it is never null before reading or saving.
 */
using System.Xml.Linq;
using System.ComponentModel;
using System;
using System.Linq;
namespace Talrelor.Deployment.Models
{
    public class VFFolderTestDefinition
    {
        #region Element and attribute definitions

        /// <summary>
        /// Elements live in the deployment namespace, while the name, hash and status attributes
        /// below are written without one.
        /// </summary>
        readonly XName FOLDER_ELEMENT = Constants.DeploymentXmlNamespace + "folder";
        readonly XName FILES_ELEMENT = Constants.DeploymentXmlNamespace + "Files";
        readonly XName FILEDEFINITION_ELEMENT = Constants.DeploymentXmlNamespace + "fileDef";
        private const string NAME_ATTRIBUTE = "name";
        private const string HASH_ATTRIBUTE = "hash";
        private const string STATUS_ATTRIBUTE = "status";
        private const int XmlObjectVersion = 1;
        #endregion

        public VFFolderTestDefinition()
        {
            XmlVersion = XmlObjectVersion;

            // fix for VFSCAN empty "Actual fix" results
            Files = new BindingList<VFFileTestDefinition>();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one takes XmlVersion from the fragment and
        /// falls back to XmlObjectVersion when the version attribute is absent.
        /// </summary>
        public VFFolderTestDefinition(XElement fragment)
        {

            // fix for VFSCAN empty "Actual fix" results
            Files = new BindingList<VFFileTestDefinition>();
            BuildFromXml(fragment);
        }

        private int XmlVersion { get; set; }

        public BindingList<VFFileTestDefinition> Files { get; set; }

        public String Name { get; set; }
        public String HashValue { get; set; }
        public VFFileResult.FileStatus Status { get; set; }

        /// <summary>
        /// Build a Folder definitino from the Xml provided
        /// </summary>
        /// <param name="fragment"></param>
        private void BuildFromXml(XElement fragment)
        {
            this.Name = (string)fragment.Attribute(NAME_ATTRIBUTE);
            this.XmlVersion = (int?)fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
            this.HashValue = (string)fragment.Attribute(HASH_ATTRIBUTE);
            var status = (string)fragment.Attribute(STATUS_ATTRIBUTE);

            // A missing or blank status keeps the enum's default value; a non-blank value that is
            // not a FileStatus name makes Enum.Parse throw ArgumentException, which is not caught
            // here.
            if (!String.IsNullOrWhiteSpace(status))
                this.Status = (VFFileResult.FileStatus)Enum.Parse(typeof(VFFileResult.FileStatus), status);

            var files = fragment.Element(FILES_ELEMENT);

            // An absent or childless Files element leaves the current list untouched, so a freshly
            // built object keeps its empty list.
            if (files != null && files.HasElements)
                this.Files = new BindingList<VFFileTestDefinition>(files.Elements(FILEDEFINITION_ELEMENT)
                    .Select(f => new VFFileTestDefinition(f)).ToList());

        }

        public XElement ToXml()
        {
            return BuildXml();
        }

        public void FromXml(String xml)
        {
            var d = XElement.Parse(xml);

            BuildFromXml(d);
        }

        private XElement BuildXml()
        {
            // Name must not be null, since XAttribute rejects a null value. A null or empty
            // HashValue yields null content, which XElement skips, so no hash attribute is
            // written. Status is written as its enum name. Files is always written, even when
            // empty, and BuildFromXml reads an empty one back as no files.
            var xml = new XElement(FOLDER_ELEMENT,
                                   new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                                   new XAttribute(NAME_ATTRIBUTE, Name),
                                   string.IsNullOrEmpty(HashValue) ? null :
                                   new XAttribute(HASH_ATTRIBUTE, HashValue),
                                   new XAttribute(STATUS_ATTRIBUTE, Status),
                                   new XElement(FILES_ELEMENT, Files.Select(f => f.ToXml())));
            return xml;
        }
                   
        /// <summary>
        /// Displays the object Path in a friendly way
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return String.Format("Folder: {0}", Name);
        }
    }
}
