/*
 * Describes which checks to run on one file and the expected values to check against, and converts
 * that description to and from XML. TestType holds the checks as bit flags; TestExistance,
 * TestHashValue and TestModifiedDttm each read or toggle one flag without touching the others.
 * BuildXml writes only the optional elements that have values, and BuildFromXml restores them,
 * leaving absent ones null. GetFileInfo produces the same compact string shape as
 * VFFileResult.GetFileResultInfo with the status fixed to Pass, giving the string that a passing
 * result is expected to match.
 */
namespace Talrelor.Deployment.Models
{
    using System.Xml.Linq;
    using Talrelor.Lib;
    using System.Collections.Generic;

    /// <summary>
    /// Definition of the tests to perform on a single file.
    /// </summary>
    public class VFFileTestDefinition
    {
        /// <summary>
        /// Public serializer object version
        /// </summary>
        private int XmlVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Marks start of fileDef element
        /// </summary>
        private readonly XName FILEDEFINITION_ELEMENT = Constants.DeploymentXmlNamespace + "fileDef";

        /// <summary>
        /// Marks start of hash element
        /// </summary>
        private readonly XName HASH_ELEMENT = Constants.DeploymentXmlNamespace + "hash";

        /// <summary>
        /// Marks start of modDttm element
        /// </summary>
        private readonly XName MODDATETIME_ELEMENT = Constants.DeploymentXmlNamespace + "modDttm";

        /// <summary>
        /// Marks start of name element
        /// </summary>
        private const string NAME_ATTRIBUTE = "name";

        /// <summary>
        /// Marks start of sourceDir element
        /// </summary>
        private readonly XName SOURCEDIR_ELEMENT = Constants.DeploymentXmlNamespace + "sourceDir";

        /// <summary>
        /// Marks start of testType element
        /// </summary>
        private const string TESTTYPE_ATTRIBUTE = "test";

        /// <summary>
        /// Marks start of version element
        /// </summary>
        private readonly XName FILEVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "fileVer";

        /// <summary>
        /// The Xml Object Version
        /// </summary>
        private const int XmlObjectVersion = 1;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="VFFileTestDefinition"/> class.
        /// </summary>
        public VFFileTestDefinition()
        {
            this.XmlVersion = XmlObjectVersion;
            // A new definition runs every check until flags are cleared.
            this.TestType = VFFileTestType.All;
            // InstallNames starts empty, never null; it is neither written to nor read from the
            // XML.
            this.InstallNames = new HashSet<string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VFFileTestDefinition"/>class.
        /// </summary>
        public VFFileTestDefinition(XElement xml)
        {
            // A definition loaded from XML always has an empty InstallNames, since BuildFromXml
            // does not touch it.
            this.InstallNames = new HashSet<string>();
            this.BuildFromXml(xml);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the hash value.
        /// </summary>
        /// <value>
        /// The hash value.
        /// </value>
        public string HashValue
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of InstallNames.
        /// </summary>
        /// <value>
        /// The InstallNames.
        /// </value>
        public HashSet<string> InstallNames
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the modified dttm.
        /// </summary>
        /// <value>
        /// The modified dttm.
        /// </value>
        public SelralinDateTime ModDttm
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the modified date/time as a string.
        /// </summary>
        /// <value>
        /// The modified date/time as a string.
        /// </value>
        public string ModDttm_string
        {
            get { return this.ModDttm == null ? null : this.ModDttm.ToString(); }
            // Null or empty clears ModDttm, which lets BuildXml skip the modDttm element.
            set { this.ModDttm = string.IsNullOrEmpty(value) ? null : SelralinDateTime.FromString(value); }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the source dir.
        /// </summary>
        /// <value>
        /// The source dir.
        /// </value>
        public string SourceDir
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [test existance].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [test existance]; otherwise, <c>false</c>.
        /// </value>
        public bool TestExistance
        {
            // True only when every bit of FileExists is set in TestType.
            get { return (this.TestType & VFFileTestType.FileExists) == VFFileTestType.FileExists; }
            // Sets or clears only the FileExists bits: with TestType = FileExists | HashCompare,
            // assigning false leaves HashCompare in place.
            set { VFFileTestType flag = VFFileTestType.FileExists; this.TestType = value ? this.TestType | flag : this.TestType & ~flag; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [test hash value].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [test hash value]; otherwise, <c>false</c>.
        /// </value>
        public bool TestHashValue
        {
            get { return (this.TestType & VFFileTestType.HashCompare) == VFFileTestType.HashCompare; }
            // The same bit toggle for HashCompare. GetFileInfo consults this flag to decide
            // whether the hash is included.
            set { VFFileTestType flag = VFFileTestType.HashCompare; this.TestType = value ? this.TestType | flag : this.TestType & ~flag; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [test modified dttm].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [test modified dttm]; otherwise, <c>false</c>.
        /// </value>
        public bool TestModifiedDttm
        {
            get { return (this.TestType & VFFileTestType.ModifiedDttm) == VFFileTestType.ModifiedDttm; }
            // The same bit toggle for ModifiedDttm.
            set { VFFileTestType flag = VFFileTestType.ModifiedDttm; this.TestType = value ? this.TestType | flag : this.TestType & ~flag; }
        }

        /// <summary>
        /// Gets or sets the test type.
        /// </summary>
        /// <value>
        /// The test type.
        /// </value>
        public VFFileTestType TestType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the TestType as an integer.
        /// </summary>
        /// <value>
        /// The TestType as an integer.
        /// </value>
        public int TestType_int
        {
            get
            {
                // The integer form is what the test attribute carries, both in the full XML and in
                // GetFileInfo.
                return (int)this.TestType;
            }

            set
            {
                // Any integer is accepted, so unnamed bit combinations are kept.
                this.TestType = (VFFileTestType)value;
            }
        }
        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version
        {
            get;
            set;
        }
        #endregion

        #region Serialization
        private void BuildFromXml(XElement fragment)
        {
            // A missing version attribute falls back to XmlObjectVersion.
            this.XmlVersion = (int?)fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
            // The name is read through .Value, so the name attribute must be present; BuildXml
            // always writes it.
            this.Name = fragment.Attribute(NAME_ATTRIBUTE).Value;
            // A missing test attribute gives 0, so TestType is then 0 rather than the All value a
            // new instance starts with.
            this.TestType_int = (int?)fragment.Attribute(TESTTYPE_ATTRIBUTE) ?? 0;
            // Elements that BuildXml skipped come back as null. sourceDir is always written, so a
            // null SourceDir comes back as an empty string.
            this.HashValue = (string)fragment.Element(HASH_ELEMENT);
            this.ModDttm_string = (string)fragment.Element(MODDATETIME_ELEMENT);
            this.SourceDir = (string)fragment.Element(SOURCEDIR_ELEMENT);
            this.Version = (string)fragment.Element(FILEVERSION_ELEMENT);
        }

        private XElement BuildXml()
        {
            XElement node;

            // Name must be non-null because XAttribute rejects a null value. XElement ignores null
            // entries in its content, which is how the empty hash, date and version elements are
            // left out.
            node = new XElement(
                this.FILEDEFINITION_ELEMENT,
                new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                new XAttribute(NAME_ATTRIBUTE, Name),
                new XAttribute(TESTTYPE_ATTRIBUTE, TestType_int),
                string.IsNullOrEmpty(HashValue) ? null : new XElement(HASH_ELEMENT, HashValue),
                string.IsNullOrEmpty(ModDttm_string) ? null : new XElement(MODDATETIME_ELEMENT, ModDttm_string),
                new XElement(SOURCEDIR_ELEMENT, SourceDir),
                string.IsNullOrEmpty(Version) ? null : new XElement(FILEVERSION_ELEMENT, Version));

            return node;
        }

        /// <summary>
        /// This function is to be called right before SERIALIZATION
        /// </summary>
        /// <returns>A XElement object</returns>
        public XElement ToXml()
        {
            return BuildXml();
        }

        /// <summary>
        /// This function is to be called right after DEserialization
        /// </summary>
        /// <param name="xml">String xml representation</param>
        public void FromXml(string xml)
        {
            XElement xe = XElement.Parse(xml);
            BuildFromXml(xe);
        }

        /// <summary>
        /// Returns the full namespaced XML, unlike GetFileInfo.
        /// </summary>
        public override string ToString()
        {
            var xElement = this.BuildXml();
            return xElement.ToString();
        }

        /// <summary>
        /// This function returns a simplified string version of the contents of this class
        /// to make file hashing easier.
        /// </summary>
        /// <returns>A string</returns>
        public string GetFileInfo()
        {
            string xmlName = "file";
            string attrName = "name";
            string attrStatus = "status";
            string textHashVal = "hash";
            string attrTestType = "test";
            string XmlVersionVal = "xmlver";

            // Matches VFFileResult.GetFileResultInfo, with the same unqualified names and order,
            // the status always Pass and test set to TestType_int. For example, name "a.dll", a
            // TestType that includes HashCompare and hash "H" give a hash element holding "H";
            // without HashCompare the hash element is empty even if HashValue is set.
            XElement node = new XElement(
                xmlName,
                new XAttribute(XmlVersionVal, XmlVersion),
                new XAttribute(attrName, this.Name),
                new XAttribute(attrTestType, this.TestType_int),
                new XAttribute(attrStatus, VFFileResult.FileStatus.Pass),
                new XElement(textHashVal, (this.TestHashValue ? this.HashValue : null)));

            return node.ToString();
        }
        #endregion
    }
}
