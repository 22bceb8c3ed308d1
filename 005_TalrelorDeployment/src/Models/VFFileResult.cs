/*
 * Holds the outcome of checking one file and converts it to and from XML. BuildFromXml fills the
 * properties from a file element and BuildXml writes them back under the same attribute and
 * element names, so ToXml followed by the XML constructor or FromXml restores the stored values.
 * DisplayHashValue and InstallDisplayNames are not stored: they are computed on each read, written
 * to the XML for its readers, and ignored when loading. GetFileResultInfo builds a smaller string
 * without namespaces that has the same shape as VFFileTestDefinition.GetFileInfo, so a result and
 * its definition can be compared as strings.
 */
namespace Talrelor.Deployment.Models
{
    using System.Xml.Linq;
    using System.Collections.Generic;
    using System.Linq;
    using Talrelor.Lib;

    /// <summary>
    /// Result of verifying a single file.
    /// </summary>
    public class VFFileResult
    {
        /// <summary>
        /// Public serializer object version
        /// </summary>
        private int XmlVersion
        {
            // Written to the XML as the object-version attribute. The default constructor sets it
            // to XmlObjectVersion; otherwise it is taken from the XML, falling back to
            // XmlObjectVersion when the attribute is absent.
            get;
            set;
        }

        /// <summary>
        /// Marks start of displayHash element
        /// </summary>
        private readonly XName DISPLAYHASH_ELEMENT = Constants.DeploymentXmlNamespace + "displayHash";

        /// <summary>
        /// Marks start of hash element
        /// </summary>
        private readonly XName HASH_ELEMENT = Constants.DeploymentXmlNamespace + "hash";

        /// <summary>
        /// Marks start of modDttm element
        /// </summary>
        private readonly XName MODDATETIME_ELEMENT = Constants.DeploymentXmlNamespace + "modDttm";

        /// <summary>
        /// Marks start of expDttm element
        /// </summary>
        private readonly XName EXPMODDATETIME_ELEMENT = Constants.DeploymentXmlNamespace + "expDttm";

        /// <summary>
        /// Marks start of installTypes element
        /// </summary>
        private const string INSTALLTYPES_ATTRIBUTE = "installTypes";

        /// <summary>
        /// Marks start of installTypesDisplay element
        /// </summary>
        private const string INSTALLTYPES_DISPLAY_ATTRIBUTE = "installTypesDisplay";

        /// <summary>
        /// Marks start of name element
        /// </summary>
        private const string NAME_ATTRIBUTE = "name";

        /// <summary>
        /// Marks start of overall result element
        /// </summary>
        private const string STATUS_ATTRIBUTE = "status";

        /// <summary>
        /// Marks start of tests passed element
        /// </summary>
        private const string TESTSPASSED_ATTRIBUTE = "tPass";

        /// <summary>
        /// Marks start of tests performed element
        /// </summary>
        private const string TESTSPERFORMED_ATTRIBUTE = "tPerf";

        /// <summary>
        /// Marks start of tests requested element
        /// </summary>
        private const string TESTSREQUESTED_ATTRIBUTE = "tReq";

        /// <summary>
        /// Marks start of version element
        /// </summary>
        private readonly XName VERSION_ELEMENT = Constants.DeploymentXmlNamespace + "version";

        /// <summary>
        /// Marks start of file result
        /// </summary>
        private readonly XName FILE_ELEMENT = Constants.DeploymentXmlNamespace + "file";

        /// <summary>
        /// The Xml Object Version
        /// </summary>
        private const int XmlObjectVersion = 1;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="VFFileResult"/>class.
        /// </summary>
        public VFFileResult(XElement xml)
        {
            // XmlVersion, InstallNames and every other stored property come only from the
            // fragment; nothing is set beforehand.
            this.BuildFromXml(xml);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VFFileResult"/> class.
        /// </summary>
        public VFFileResult()
        {
            // InstallNames stays null in a default instance; BuildXml and InstallDisplayNames both
            // handle that case.
            this.XmlVersion = XmlObjectVersion;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the expected modifed date/time.
        /// </summary>
        /// <value>
        /// The expected dttm.
        /// </value>
        public SelralinDateTime ExpectedDttm
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the expected date/time as a string.
        /// </summary>
        /// <value>
        /// The expected date/time as a string.
        /// </value>
        public string ExpectedDttm_String
        {
            // Null when no date is set, so BuildXml then writes an empty expDttm element.
            get { return this.ExpectedDttm == null ? null : this.ExpectedDttm.ToString(); }
            // Null and empty strings both clear the date, so an empty expDttm element read back
            // from XML gives null rather than reaching SelralinDateTime.FromString.
            set { this.ExpectedDttm = string.IsNullOrEmpty(value) ? null : SelralinDateTime.FromString(value); }
        }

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
        /// Gets or sets the display hash value.
        /// </summary>
        /// <value>
        /// The display hash value.
        /// </value>
        public string DisplayHashValue
        {
            get
            {
                // Null and empty both count as no hash. BuildFromXml reads an empty hash element
                // as an empty string, so both cases occur.
                if (string.IsNullOrEmpty(this.HashValue))
                {
                    Talrelor.Lib.Translator formResources = new Talrelor.Lib.Translator();
                    // Only NotFound selects the not-found text; Pass and Changed without a hash
                    // both get the file-exists text.
                    if (this.Status == FileStatus.NotFound)
                        return formResources.GetString("VerifyFiles_FileNotFound,Talrelor.Deployment.Resources,Resources");
                    else
                        return formResources.GetString("VerifyFiles_FileExists,Talrelor.Deployment.Resources,Resources");
                }
                else
                    return this.HashValue;
            }

            // Assignments are discarded; the value is always derived from HashValue and Status.
            set
            {
                // Do nothing as DisplayHashValue is not meant to be settable
            }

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
        /// Gets or sets the list of install display names
        /// </summary>
        public HashSet<string> InstallDisplayNames
        {
            get
            {
                // Without a substitution list, or with no names, the stored set itself is returned
                // rather than a copy, so changes made to it show up in InstallNames.
                if (this.InstallNames != null && Constants.SubstitutionList != null)
                {
                    // A fresh set is built on every read, so names that map to the same display
                    // name collapse: InstallNames {"a","b"} with substitutions a→X and b→X gives
                    // {"X"}.
                    var displaySetNames = new HashSet<string>();
                    foreach (var installTypeName in this.InstallNames)
                    {
                        bool found = false;
                        // Null entries are dropped from the display set.
                        if (installTypeName != null)
                        {
                            foreach (var subsName in Constants.SubstitutionList)
                            {
                                // Check to see if the install name we are looking for matches one of our
                                // know install names, in which case we will replace it with the display name
                                if (installTypeName.Equals(subsName.Key, System.StringComparison.InvariantCultureIgnoreCase))
                                {
                                    displaySetNames.Add(subsName.Value);
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                // Names with no substitution pass through unchanged.
                                displaySetNames.Add(installTypeName);
                            }
                        }
                    }

                    return displaySetNames;
                }
                else
                {
                    return this.InstallNames;
                }
            }

            set
            {
                // Do nothing as InstallDisplayNames is not meant to be settable
            }
        }

        /// <summary>
        /// Gets or sets the modified dttm.
        /// </summary>
        /// <value>
        /// The modified dttm.
        /// </value>
        public SelralinDateTime ModifiedDttm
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
        public string ModifiedDttm_String
        {
            get { return this.ModifiedDttm == null ? null : this.ModifiedDttm.ToString(); }
            // Follows the same rule as ExpectedDttm_String: null or empty clears ModifiedDttm.
            set { this.ModifiedDttm = string.IsNullOrEmpty(value) ? null : SelralinDateTime.FromString(value); }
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
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public FileStatus Status
        {
            // Defaults to Pass, value 0, until it is set or loaded.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the tests passed.
        /// </summary>
        /// <value>
        /// The tests passed.
        /// </value>
        public VFFileTestType TestsPassed
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the testsPassed as an integer.
        /// </summary>
        /// <value>
        /// The TestsPassed as an integer.
        /// </value>
        public int TestsPassed_int
        {
            get
            {
                // A plain cast that supplies the numeric tPass attribute; any integer round-trips,
                // including combinations not named in VFFileTestType.
                return (int)this.TestsPassed;
            }

            set
            {
                // There is no range check; the integer is stored as given.
                this.TestsPassed = (VFFileTestType)value;
            }
        }

        /// <summary>
        /// Gets or sets the tests performed.
        /// </summary>
        /// <value>
        /// The tests performed.
        /// </value>
        public VFFileTestType TestsPerformed
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the testsPerformed as an integer.
        /// </summary>
        /// <value>
        /// The TestsPerformed as an integer.
        /// </value>
        public int TestsPerformed_int
        {
            get
            {
                // Uses the same cast as TestsPassed_int, for the tPerf attribute.
                return (int)this.TestsPerformed;
            }

            set
            {
                this.TestsPerformed = (VFFileTestType)value;
            }
        }

        /// <summary>
        /// Gets or sets the tests requested.
        /// </summary>
        /// <value>
        /// The tests requested.
        /// </value>
        public VFFileTestType TestsRequested
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the testsRequested as an integer.
        /// </summary>
        /// <value>
        /// The TestsRequested as an integer.
        /// </value>
        public int TestsRequested_int
        {
            get
            {
                // Uses the same cast as TestsPassed_int, for the tReq attribute.
                return (int)this.TestsRequested;
            }

            set
            {
                this.TestsRequested = (VFFileTestType)value;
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
            // installTypes is read without a null check, so the fragment must carry it. BuildXml
            // always writes it, as an empty string when there are no names.
            var installTypeNameString = (string)fragment.Attribute(INSTALLTYPES_ATTRIBUTE);
            // Splits on ';' and drops empty pieces: "a;;b" gives {"a","b"}, and "" gives an empty
            // set, never null.
            this.InstallNames = new HashSet<string>(installTypeNameString.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
            this.Name = (string)fragment.Attribute(NAME_ATTRIBUTE);
            // Enum.Parse expects the status name as BuildXml writes it, such as "Changed"; a
            // numeric string such as "2" also parses. A missing attribute or an unknown name
            // throws, and matching is case-sensitive.
            this.Status = (FileStatus)System.Enum.Parse(typeof(FileStatus), (string)fragment.Attribute(STATUS_ATTRIBUTE));
            // Absent test attributes default to 0.
            this.TestsPassed_int = (int?)fragment.Attribute(TESTSPASSED_ATTRIBUTE) ?? 0;
            this.TestsPerformed_int = (int?)fragment.Attribute(TESTSPERFORMED_ATTRIBUTE) ?? 0;
            this.TestsRequested_int = (int?)fragment.Attribute(TESTSREQUESTED_ATTRIBUTE) ?? 0;
            // An absent element gives null and an empty one gives an empty string. The displayHash
            // element and the installTypesDisplay attribute are never read, since both are
            // derived.
            this.HashValue = (string)fragment.Element(HASH_ELEMENT);
            // Goes through the string setter, so an empty element becomes a null date.
            this.ModifiedDttm_String = (string)fragment.Element(MODDATETIME_ELEMENT);
            this.ExpectedDttm_String = (string)fragment.Element(EXPMODDATETIME_ELEMENT);
            this.Version = (string)fragment.Element(VERSION_ELEMENT);
        }

        private XElement BuildXml()
        {
            // Uses empty strings rather than null so the installTypes attributes are always
            // present, which BuildFromXml depends on.
            string names = "";
            string displayNames = "";
            if(this.InstallNames != null && this.InstallNames.Count > 0)
            {
                // Joins with ';', the separator BuildFromXml splits on: {"a","b"} becomes "a;b".
                // HashSet order is not defined, so the order in the string may vary.
                names = string.Join(";", this.InstallNames.ToArray());
                // Display names come from the derived property, so they reflect the substitution
                // list at the moment of writing.
                displayNames = string.Join(";", this.InstallDisplayNames.ToArray());
            }
            // Name must be non-null because XAttribute rejects a null value. A null HashValue,
            // date or Version produces an empty element, which reads back as an empty string (or
            // as null for the dates). Status is written by name, such as "Pass".
            var node = new XElement(
                this.FILE_ELEMENT,
                new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                new XAttribute(INSTALLTYPES_ATTRIBUTE, names),
                new XAttribute(INSTALLTYPES_DISPLAY_ATTRIBUTE, displayNames),
                new XAttribute(NAME_ATTRIBUTE, Name),
                new XAttribute(STATUS_ATTRIBUTE, Status),
                new XAttribute(TESTSPASSED_ATTRIBUTE, TestsPassed_int),
                new XAttribute(TESTSPERFORMED_ATTRIBUTE, TestsPerformed_int),
                new XAttribute(TESTSREQUESTED_ATTRIBUTE, TestsRequested_int),
                new XElement(HASH_ELEMENT, HashValue),
                new XElement(DISPLAYHASH_ELEMENT, DisplayHashValue),
                new XElement(MODDATETIME_ELEMENT, ModifiedDttm_String),
                new XElement(EXPMODDATETIME_ELEMENT, ExpectedDttm_String),
                new XElement(VERSION_ELEMENT, Version));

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
            // XElement.Parse throws on malformed text. The parsed root must be the file element
            // itself, because BuildFromXml reads attributes directly from it.
            XElement xe = XElement.Parse(xml);
            BuildFromXml(xe);
        }

        #region Extended Serialization

        /// <summary>
        /// This function returns a simplified string version of the contents of this class
        /// to make file hashing easier.
        /// </summary>
        /// <returns>A string</returns>
        public string GetFileResultInfo()
        {
            string xmlName = "file";
            string attrName = "name";
            string attrStatus = "status";
            string textHashVal = "hash";
            string attrTestType = "test";
            string XmlVersionVal = "xmlver";

            // Uses names without a namespace and includes only the version, name, tests passed,
            // status and hash, field for field as VFFileTestDefinition.GetFileInfo does. The two
            // strings are equal when Status is Pass, TestsPassed_int equals the definition's
            // TestType_int, and the name, hash and version match.
            XElement node = new XElement(
                xmlName,
                new XAttribute(XmlVersionVal, XmlVersion),
                new XAttribute(attrName, this.Name),
                new XAttribute(attrTestType, this.TestsPassed_int),
                new XAttribute(attrStatus, this.Status),
                new XElement(textHashVal, this.HashValue));

            // ToString indents the XML, so the string contains line breaks; a null hash gives an
            // empty hash element.
            return node.ToString();
        }
        #endregion
        #endregion

        /// <summary>
        /// Outcome of verifying a file.
        /// </summary>
        public enum FileStatus
        {
            /// <summary>
            /// Pass is 0, which is the default for a new result or folder.
            /// </summary>
            Pass = 0,
            NotFound = 1,
            Changed = 2,
        }
    }
}
