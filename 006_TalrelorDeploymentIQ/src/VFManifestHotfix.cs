/*
 * Holds one hotfix read from a hotfix XML element: the target id, an optional install type and
 * install name, and, for each of add, remove and update, a bindable list of folder definitions
 * plus a raw Prerequisites element. The constructor and FromXml both run BuildFromXml. It reads
 * the attributes and then calls BuildOperationFromXml once per operation, so afterwards all three
 * entries of FolderOps and PrereqOps exist and the internal list properties never miss a key.
 * ToXml goes the other way through BuildXml and BuildXmlFromOperation, and always writes all three
 * operation elements, even when they are empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ
{
    /// <summary>
    /// Describes a VF binary hotfix
    /// </summary>
    public class VFManifestHotfix
    {
        #region fields

        #region xml

        // xml attribute names
        private const string ID_ATTRIBUTE = "id";
        private const string INSTALLNAME_ATTRIBUTE = "installname";
        private const string INSTALLTYPE_ATTRIBUTE = "installtype";

        // xml elements
        private readonly XName ADD_ELEMENT = Constants.DeploymentXmlNamespace + "add";
        private readonly XName FOLDERS_ELEMENT = Constants.DeploymentXmlNamespace + "Folders";
        private readonly XName FOLDER_ELEMENT = Constants.DeploymentXmlNamespace + "folder";
        private readonly XName HOTFIX_ELEMENT = Constants.DeploymentXmlNamespace + "hotfix";
        private readonly XName PREREQUISTECHECKS_ELEMENT = Constants.DeploymentXmlNamespace + "Prerequisites";
        private readonly XName REMOVE_ELEMENT = Constants.DeploymentXmlNamespace + "remove";
        private readonly XName UPDATE_ELEMENT = Constants.DeploymentXmlNamespace + "update";
        /// <summary>
        /// Used only as the fallback when an element has no version attribute; a version that was
        /// read is kept and written back unchanged by BuildXml.
        /// </summary>
        private const int XmlObjectVersion = 1; // the version of the xml allows us to safely maintain back compatibility with older versions when deserializing


        #endregion

        private Guid m_Id;
        private string m_InstallName;
        private bool m_IsSpecificHotfix;
        private InstallType m_ManifestKind;
        private int m_XmlVersion;

        /// <summary>
        /// BuildFromXml replaces every list with a new instance, so a list taken earlier from
        /// FoldersToAdd or the like does not see a later FromXml.
        /// </summary>
        private readonly Dictionary<Operation, BindingList<VFFolderTestDefinition>> FolderOps =
            new Dictionary<Operation, BindingList<VFFolderTestDefinition>>();

        /// <summary>
        /// Reading and writing both look up operation element names here, so the two directions
        /// stay in step.
        /// </summary>
        private readonly Dictionary<Operation, XName> OperationElements = new Dictionary<Operation, XName>
                                                                              {
                                                                                  {Operation.Add, Constants.DeploymentXmlNamespace + "add"},
                                                                                  {Operation.Remove, Constants.DeploymentXmlNamespace + "remove"},
                                                                                  {Operation.Update, Constants.DeploymentXmlNamespace + "update"}
                                                                              };

        /// <summary>
        /// Prerequisites are kept as raw XML rather than parsed checks; when read from a fragment,
        /// the stored element is the fragment's own child.
        /// </summary>
        private readonly Dictionary<Operation, XElement> PrereqOps = new Dictionary<Operation, XElement>();

        #endregion

        public enum Operation
        {
            Add,
            Remove,
            Update
        } ;

        public VFManifestHotfix(XElement fragment)
        {
            BuildFromXml(fragment);
        }

        #region properties

        public Guid Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        /// <summary>
        /// Public interface to Guid encoded as a string
        /// </summary>
        public string Id_String
        {
            get { return Talrelor.Lib.SelralinGuid.ToString(Id); }
            // A missing or empty id yields Guid.Empty; any other text must be in a valid Guid
            // format or the Guid constructor throws FormatException.
            set { Id = String.IsNullOrEmpty(value) ? Guid.Empty : new Guid(value); }
        }

        /// <summary>
        /// Id of specific manifest to be amended
        /// </summary>
        public string InstallName
        {
            get { return m_InstallName; }
            private set { m_InstallName = value; }
        }

        /// <summary>
        /// A non-null [InstallType] value indicates that this Hotfix will only apply to the specified manifests. 
        /// 
        /// A null value implies that all manifests will be patched with the updates defined in this hotfix
        /// </summary>
        public bool IsSpecificHotfix
        {
            get { return m_IsSpecificHotfix; }
            private set { m_IsSpecificHotfix = value; }
        }

        /// <summary>
        /// A non-null [InstallType] value indicates that this Hotfix will only apply to the specified manifests. 
        /// 
        /// A null value implies that all manifests will be patched with the updates defined in this hotfix
        /// </summary>
        public InstallType ManifestKind
        {
            get { return m_ManifestKind; }
            private set { m_ManifestKind = value; }
        }

        /// <summary>
        /// Valid only after BuildFromXml has run, which the constructor ensures; the same holds for
        /// the other folder and prerequisite properties below.
        /// </summary>
        internal BindingList<VFFolderTestDefinition> FoldersToAdd
        {
            get { return FolderOps[Operation.Add]; }
        }

        internal BindingList<VFFolderTestDefinition> FoldersToRemove
        {
            get { return FolderOps[Operation.Remove]; }
        }

        internal BindingList<VFFolderTestDefinition> FoldersToUpdate
        {
            get { return FolderOps[Operation.Update]; }
        }

        internal XElement PrereqsToAdd
        {
            get { return PrereqOps[Operation.Add]; }
        }

        internal XElement PrereqsToRemove
        {
            get { return PrereqOps[Operation.Remove]; }
        }

        internal XElement PrereqsToUpdate
        {
            get { return PrereqOps[Operation.Update]; }
        }

        private int XmlVersion
        {
            get { return m_XmlVersion; }
            set { m_XmlVersion = value; }
        }

        #endregion

        #region methods

        /// <summary>
        /// Updates a VFManifestHotfix from an exMlElement
        /// </summary>
        /// <param name="fragment"></param>
        public void FromXml(XElement fragment)
        {
            BuildFromXml(fragment);
        }

        public XElement ToXml()
        {
            return BuildXml();
        }

        #region private methods

        private void BuildFromXml(XElement fragment)
        {
            //* Check format version
            XmlVersion = (int?) fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            // Mandatory attributes
            Id_String = (string) fragment.Attribute(ID_ATTRIBUTE);

            // Optional attributes
            string installtype = (string) fragment.Attribute(INSTALLTYPE_ATTRIBUTE);
            // Any non-empty installtype marks the hotfix as specific. The name is parsed
            // case-sensitively, so an unknown or differently cased name throws ArgumentException.
            // When the attribute is absent, ManifestKind keeps its previous value, which for a new
            // object is the enum default.
            IsSpecificHotfix = !String.IsNullOrEmpty(installtype);
            if (IsSpecificHotfix)
                ManifestKind = (InstallType) Enum.Parse(typeof (InstallType), installtype);

            // Null when the attribute is absent.
            InstallName = (string) fragment.Attribute(INSTALLNAME_ATTRIBUTE);

            BuildOperationFromXml(fragment, Operation.Add);
            BuildOperationFromXml(fragment, Operation.Remove);
            BuildOperationFromXml(fragment, Operation.Update);
        }

        /// <summary>
        /// Example: an add element holding a Folders element with two folder children and no
        /// Prerequisites gives a two-item list and a new empty Prerequisites element. A missing or
        /// childless add element, or a Folders element with no children, gives an empty list.
        /// </summary>
        private void BuildOperationFromXml(XElement fragment, Operation op)
        {
            XElement element = fragment.Element(OperationElements[op]);
            if (element != null && element.HasElements)
            {
                XElement folderitem = element.Element(FOLDERS_ELEMENT);
                if (folderitem != null && folderitem.HasElements)
                    FolderOps[op] =
                        new BindingList<VFFolderTestDefinition>(
                            folderitem.Elements(FOLDER_ELEMENT).Select(f => new VFFolderTestDefinition(f)).ToList());
                else
                    FolderOps[op] = new BindingList<VFFolderTestDefinition>();

                // A missing Prerequisites element is replaced by an empty one, so writing always
                // has an element to emit.
                PrereqOps[op] = element.Element(PREREQUISTECHECKS_ELEMENT) ?? new XElement(PREREQUISTECHECKS_ELEMENT);
            }
            else
            {
                FolderOps[op] = new BindingList<VFFolderTestDefinition>();
                PrereqOps[op] = new XElement(PREREQUISTECHECKS_ELEMENT);
            }
        }

        private XElement BuildXml()
        {
            // The install type attribute is written from ManifestKind only when IsSpecificHotfix
            // is set, and the install name attribute only when InstallName is not null.
            XElement hotfixXml = new XElement(HOTFIX_ELEMENT,
                                              new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                                              new XAttribute(ID_ATTRIBUTE, Id_String),
                                              InstallName == null ? null : new XAttribute(INSTALLNAME_ATTRIBUTE, InstallName),
                                              IsSpecificHotfix ? new XAttribute(INSTALLTYPE_ATTRIBUTE, ManifestKind.ToString()) : null,
                                              BuildXmlFromOperation(Operation.Add),
                                              BuildXmlFromOperation(Operation.Remove),
                                              BuildXmlFromOperation(Operation.Update)
                );
            return hotfixXml;
        }

        private XElement BuildXmlFromOperation(Operation op)
        {
            // LINQ to XML copies a PrereqOps element that already has a parent when it is added
            // here, so the stored element and its source tree are left unchanged. Folders are
            // serialised through their own ToXml.
            var hotfixPartXml = new XElement(OperationElements[op],
                                             new XElement(FOLDERS_ELEMENT,
                                                          FolderOps[op].Select(folder => folder.ToXml())),
                                             PrereqOps[op]
                );
            return hotfixPartXml;
        }

        #endregion

        #endregion
    }
}
