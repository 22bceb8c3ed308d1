/*
 * Holds the description of a database export and converts it to and from an XML document whose
 * root is unifiDatabaseExport. Load reads a file and hands its text to FromXml, which parses it
 * and lets BuildFromXml fill the properties. Save and ToXml go the other way through BuildXmlDoc,
 * which writes the same attributes and child elements back. The export file list read from the XML
 * is what isChunked and ValidateChunkedDmpFiles work on, so the model must be loaded, or have
 * ExportFileList set, before those calls. Properties are plain fields with no checks of their own;
 * all validation happens while reading XML.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Collections.Generic;

using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core.Models
{
    public class DatabaseExportInfoModel
    {
        private readonly XName DBEXPORT_ELEMENT = Constants.DeploymentXmlNamespace + "unifiDatabaseExport";
        private readonly XName INSTALLDATA_ELEMENT = Constants.DeploymentXmlNamespace + "installData";

        /// <summary>
        /// Unlike the other element names, this one has no namespace, so the instruments child must
        /// be unqualified in the file to be found.
        /// </summary>
        private readonly XName INSTRUMENTS_ELEMENT = "instruments";

        private readonly XName EXPORTLIST_ELEMENT = Constants.DeploymentXmlNamespace + "ExportFiles";
        private readonly XName EXPORTFILE_ELEMENT = Constants.DeploymentXmlNamespace + "ExportFile";

        private readonly XName UNIFI_PWD_ATTRIBUTE = "Pwd";
        private readonly XName UNIFI_USER_ATTRIBUTE = "User";
        private readonly XName UNIFI_INSTALL_DRIVE = "InstallDrive";

        /// <summary>
        /// These plain strings convert implicitly to unqualified XNames, so, like the names above,
        /// they match only attributes that have no namespace.
        /// </summary>
        private const string DBTYPE_ATTRIBUTE = "DBType";
        private const string EXPORT_TYPE_ATTRIBUTE = "ExportType";
        private const string EXPORT_SIZE_ATTRIBUTE = "ExportFileSize";
        private const string WATBLOB_SIZE = "WATBLOBSIZE";
        private const string WATDATA_SIZE = "WATDATASIZE";
        private const string WATINDEX_SIZE = "WATINDEXSIZE";
        private const string WATSTREAMBLOB_SIZE = "WATSTREAMBLOBSIZE";
        /// <summary>
        /// Version assumed when a file carries no version attribute.
        /// </summary>
        private const int XmlObjectVersion = 1;

        public enum DatabaseType
        {
            Workstation,
            Workgroup,
            Enterprise
        }

        public enum UpgradeType
        {
            InPlaceWithOSUpgrade,
            Migration
        }

        private int m_XmlVersion;

        private DatabaseType m_DBType;
        private TableSpaceSizeData m_DataSizes;
        private long m_ExportSize;
        private InstallationInfoModel m_InstallData;
        private XElement m_InstrumentBuilder;
        private List<ExportFile> m_ExportFileList; //the default value is null
        private string m_strUnifiPwd;
        private string m_strUnifiUser;
        private String m_InstallDrive;

        // Migration/OS-upgrade type.  Default value is Migration.
        private UpgradeType m_ExportType = UpgradeType.Migration;

        public DatabaseType DBType
        {
            get { return m_DBType; }
            set { m_DBType = value; }
        }

        public TableSpaceSizeData DataSizes
        {
            get { return m_DataSizes; }
            set { m_DataSizes = value; }
        }

        public long ExportSize
        {
            get { return m_ExportSize; }
            set { m_ExportSize = value; }
        }

        public InstallationInfoModel InstallData
        {
            get { return m_InstallData; }
            set { m_InstallData = value; }
        }

        public XElement InstrumentBuilder
        {
            get { return m_InstrumentBuilder; }
            set { m_InstrumentBuilder = value; }
        }

        public List<ExportFile> ExportFileList
        {
            get { return m_ExportFileList; }
            set { m_ExportFileList = value; }
        }

        /// <summary>
        /// Writes one ExportFile child per list entry, using the filename and filesize attribute
        /// names that BuildFromXml reads back; an empty list gives an empty ExportFiles element.
        /// </summary>
        private XElement BuildExportFileXElement()
        {
            if (ExportFileList == null) return null;
            XElement exportList = new XElement(EXPORTLIST_ELEMENT); 
            foreach (ExportFile file in ExportFileList)                
            {
                exportList.Add(new XElement(EXPORTFILE_ELEMENT,
                    new XAttribute("filename", file.FileName),
                    new XAttribute("filesize", file.FileSize)));
            }
            return exportList;
        }
        public string UnifiPwd
        {
            get { return m_strUnifiPwd; }
            set { m_strUnifiPwd = value; }
        }
        public string UnifiUser
        {
            get { return m_strUnifiUser; }
            set { m_strUnifiUser = value; }
        }

        private int XmlVersion
        {
            get { return m_XmlVersion; }
            set { m_XmlVersion = value; }
        }

        public UpgradeType ExportType
        {
            get { return m_ExportType; }
            set { m_ExportType = value; }
        }

        public String InstallDrive
        {
            get { return m_InstallDrive; }
            set { m_InstallDrive = value; }
        }

        public DatabaseExportInfoModel()
        {
        }

        public static DatabaseExportInfoModel Load(string fileName)
        {
            // A null or empty name fails before any I/O; afterwards, file access errors come from
            // the reader and XML errors come from FromXml.
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException("fileName");

            using (StreamReader reader = new StreamReader(fileName))
            {
                var xml = reader.ReadToEnd();
                var model = new DatabaseExportInfoModel();
                model.FromXml(xml);
                return model;
            }
        }

        /// <summary>
        /// export files are only present in "chunked" database dump files - not automated ones.
        /// </summary>
        public bool isChunked()
        {
            // A missing ExportFiles element leaves the list null, and an ExportFiles element with
            // no children gives an empty list; both count as not chunked.
            return (ExportFileList != null && ExportFileList.Any ());
        }
 
        public void FromXml(string xml)
        {
            // XDocument.Parse throws XmlException on malformed text before any property is
            // changed.
            XDocument doc = XDocument.Parse(xml);
            BuildFromXml(doc);
        }

        public void Save(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException("fileName");

            XDocument doc = BuildXmlDoc();
            // The whole document is rendered to text before the file is opened, so a failure while
            // building or serializing leaves an existing file untouched.
            StringWriter stw = new Utf8StringWriter();
            doc.Save(stw);

            // StreamWriter opened on a path replaces any existing file and writes UTF-8 by
            // default.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                string xml = stw.ToString();
                writer.Write(xml);
            }
        }

        public string ToXml()
        {
            // XDocument.ToString leaves out the XML declaration, so this text differs from what
            // Save writes by that first line.
            return BuildXmlDoc().ToString(SaveOptions.None);
        }

        /// <summary>
        /// Properties are assigned one after another, so if an exception is thrown partway through,
        /// the model keeps the values set before that point.
        /// </summary>
        private void BuildFromXml(XDocument doc)
        {
            var dbExportElement = doc.Element(DBEXPORT_ELEMENT);
            // The root must be unifiDatabaseExport in the deployment namespace; an unqualified
            // root with that name is not matched.
            if (dbExportElement == null) throw new InvalidDataException("DBExport element not found in XML");

            // Casting a missing attribute to int? gives null, so files without a version attribute
            // are read as version 1; a non-numeric value throws FormatException.
            XmlVersion = (int?)dbExportElement.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

            // DBType and ExportFileSize are required: a missing attribute reaches Enum.Parse or
            // long.Parse as null and throws. Enum.Parse here is case-sensitive, so workgroup fails
            // where Workgroup succeeds.
            this.DBType = (DatabaseType)Enum.Parse(typeof(DatabaseType), (string)dbExportElement.Attribute(DBTYPE_ATTRIBUTE));
            this.ExportSize = long.Parse((string)dbExportElement.Attribute(EXPORT_SIZE_ATTRIBUTE)); 
            this.UnifiUser = (string)dbExportElement.Attribute(UNIFI_USER_ATTRIBUTE);
            this.UnifiPwd = (string)dbExportElement.Attribute(UNIFI_PWD_ATTRIBUTE);

            string exportType = (string)dbExportElement.Attribute(EXPORT_TYPE_ATTRIBUTE);
            // A missing or empty ExportType gives Migration. Otherwise the match ignores case, so
            // inplacewithosupgrade selects InPlaceWithOSUpgrade, and any unknown name throws.
            this.ExportType = UpgradeType.Migration; // default
            if (!String.IsNullOrEmpty(exportType))
            {
                UpgradeType tmp;
                if (Enum.TryParse(exportType, true, out tmp))
                    this.ExportType = tmp;
                else
                {
                    throw new InvalidDataException("Unrecognized value for ExportType: " + exportType);
                }
            }

            // InstallDrive is read and required only for in-place OS upgrades; for Migration the
            // property keeps whatever value it had before this call.
            if (this.ExportType == UpgradeType.InPlaceWithOSUpgrade)
            {
                InstallDrive = (string)dbExportElement.Attribute(UNIFI_INSTALL_DRIVE);
                if (String.IsNullOrEmpty(InstallDrive))
                    throw new Exception("Obsolete UDBX file: missing InstallDrive attribute");
            }

            // Each table space size attribute is optional: TryParse sets the field to 0 when the
            // attribute is missing or is not a valid unsigned number, so WATDATASIZE="-5" gives
            // SelralinData 0.
            TableSpaceSizeData sizes = new TableSpaceSizeData();
            UInt64.TryParse((string)dbExportElement.Attribute(WATBLOB_SIZE), out sizes.SelralinBlob);
            UInt64.TryParse((string)dbExportElement.Attribute(WATSTREAMBLOB_SIZE), out sizes.SelralinStreamBlob);
            UInt64.TryParse((string)dbExportElement.Attribute(WATDATA_SIZE), out sizes.SelralinData);
            UInt64.TryParse((string)dbExportElement.Attribute(WATINDEX_SIZE), out sizes.SelralinIndex);
            this.DataSizes = sizes;

            // InstallData is replaced only when an installData element exists; otherwise any
            // earlier value is kept.
            var installDataElement = dbExportElement.Element(INSTALLDATA_ELEMENT);
            if (installDataElement != null)
                this.InstallData = new InstallationInfoModel(installDataElement.ToString());

            // Becomes null when there is no unqualified instruments element, and BuildXmlDoc then
            // adds nothing in its place.
            this.InstrumentBuilder = dbExportElement.Element(INSTRUMENTS_ELEMENT);

            //load the export dump file list if present
            var exportFileElements = dbExportElement.Element(EXPORTLIST_ELEMENT) != null
                                         ? dbExportElement.Element(EXPORTLIST_ELEMENT).Elements(EXPORTFILE_ELEMENT)
                                         : null;
            // The list is rebuilt only when an ExportFiles element exists, so loading a file
            // without one keeps any list already set.
            if (exportFileElements != null)
            {
                this.ExportFileList = new List<ExportFile>();
                foreach (var fileElement in exportFileElements)
                {
                    var fileName = fileElement.Attribute("filename");
                    var fileSizeText = fileElement.Attribute("filesize");
                    // UInt64.Parse throws on a filesize that is not a plain non-negative integer,
                    // which stops the whole load.
                    this.ExportFileList.Add(new ExportFile { FileName =  fileName.Value, FileSize = UInt64.Parse(fileSizeText.Value)});
                }
            }
        }

        /// <summary>
        /// Writes every property back as a root attribute, except a null User or Pwd, which is
        /// left out, with enums written by name, so
        /// ExportType Migration becomes ExportType="Migration". A null InstallDrive is written as
        /// an empty attribute, which reading ignores for Migration. Under the root come the root
        /// element of InstallData.ToXml() if InstallData is set, then the instruments element if
        /// there is one, then the ExportFiles list if there is one, in that order.
        /// </summary>
        private XDocument BuildXmlDoc()
        {
            XDocument doc =
                new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement(DBEXPORT_ELEMENT,
                        new XAttribute(Constants.DeploymentObjectXmlVersion, this.XmlVersion),
                        new XAttribute(DBTYPE_ATTRIBUTE, this.DBType),
                        new XAttribute(EXPORT_SIZE_ATTRIBUTE, this.ExportSize),
                        this.UnifiUser != null ? new XAttribute(UNIFI_USER_ATTRIBUTE, this.UnifiUser) : null,
                        this.UnifiPwd != null ? new XAttribute(UNIFI_PWD_ATTRIBUTE, this.UnifiPwd) : null,
                        new XAttribute(WATBLOB_SIZE, this.DataSizes.SelralinBlob),
                        new XAttribute(WATDATA_SIZE, this.DataSizes.SelralinData),
                        new XAttribute(WATINDEX_SIZE, this.DataSizes.SelralinIndex),
                        new XAttribute(WATSTREAMBLOB_SIZE, this.DataSizes.SelralinStreamBlob),
                        new XAttribute(EXPORT_TYPE_ATTRIBUTE, this.ExportType),
                        new XAttribute(UNIFI_INSTALL_DRIVE, (InstallDrive ?? "")),
                        InstallData != null ? InstallData.ToXml().Root : null,
                        InstrumentBuilder,
                        BuildExportFileXElement()));
            return doc;
        }


        /// <summary>
        /// Checks each listed dump file in importFolder for existence and exact byte length,
        /// logging and throwing at the first failure. A null list checks nothing, so non-chunked
        /// exports pass.
        /// </summary>
        public void ValidateChunkedDmpFiles( string importFolder)
        {
            if (ExportFileList != null)
            {
                string exportFileName;
                FileInfo file ;
                foreach (var exportFile in ExportFileList)
                {
                    exportFileName = Path.Combine(importFolder, exportFile.FileName);
                    if (!File.Exists(exportFileName))
                    {
                        Logger.Error("Missing Export DMP File: {0}", exportFile.FileName);
                        // The exception carries the full combined path, while the log line shows
                        // only the listed name.
                        throw new FileNotFoundException(exportFileName);
                    }

                    file = new FileInfo(exportFileName);
                    // Sizes must match exactly: a listed filesize of 1048576 with 1048000 bytes on
                    // disk logs the file as corrupt and throws FileFormatException with the file
                    // name.
                    if (file.Length != (long)exportFile.FileSize)
                    {
                        Logger.Error("{0} is corrupt.  Expected size: {1}, size on disk: {2}", exportFile.FileName, exportFile.FileSize, file.Length);
                        throw new FileFormatException(exportFile.FileName);
                    }
                }
            }
        }
    }
}
