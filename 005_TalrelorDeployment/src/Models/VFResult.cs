/*
 * Keeps a file-verification report in memory and converts it to and from XML under the deployment
 * namespace, with an optional Crypto layer when it is stored on disk. Loading reads the file,
 * decrypts it if asked and parses it through BuildFromXml. If the decrypted text is not XML,
 * loading falls back to the raw text. Saving serializes through BuildXml, which recomputes every
 * summary count from Results and PrereqResults on each call rather than storing the counts, and it
 * writes through a temporary file. Filename is shared state: Load and Save(string) set it, and
 * Save(bool) reuses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Lib;
using Logger = Talrelor.Deployment.Lib.Logger;

namespace Talrelor.Deployment.Models
{
    /// <summary>
    /// Results and PrereqResults are the source of all generated counts. InstalledItemsTable maps
    /// an install name to a pair of display name (Item1) and version (Item2).
    /// </summary>
    public class VFResult
    {
        /// <summary>
        /// Only this constructor sets XmlVersion and creates InstalledItemsTable and
        /// ASInstallationInfo directly. The other constructors get these from BuildFromXml.
        /// </summary>
        public VFResult()
        {
            XmlVersion = XmlObjectVersion;
            Results = new List<VFFolderResult>();
            PrereqResults = new List<PrereqCheckSummary>();
            InstalledItemsTable = new Dictionary<string, Tuple<string, string>>();
            
            ASInstallationInfo = new VFASInstallationInfo();
        }

        /// <summary>
        /// The lists must exist before parsing, because BuildFromXml appends to them with Concat
        /// instead of assigning new ones.
        /// </summary>
        public VFResult(string xml)
        {
            Results = new List<VFFolderResult>();
            PrereqResults = new List<PrereqCheckSummary>();
            BuildFromXml(XDocument.Parse(xml));
        }

        /// <summary>
        /// Loads the file immediately, so any I/O, decryption or format error is thrown from the
        /// constructor itself.
        /// </summary>
        public VFResult(string vfResultsFileName, bool EncryptionEnabled)
        {
            Results = new List<VFFolderResult>();
            Filename = vfResultsFileName;
            PrereqResults = new List<PrereqCheckSummary>();
            Load(vfResultsFileName, EncryptionEnabled);
        }

        public string Filename { get; private set; }

        public VFInstallationInfo InstallationInfo { get; set; }

        public VFASInstallationInfo ASInstallationInfo { get; set; }

        public Dictionary<string, Tuple<string, string>> InstalledItemsTable { get; set; }

        public string Performer { get; set; }

        public string DeviceLocation { get; set; }

        public List<PrereqCheckSummary> PrereqResults { get;  set; }

        public string Reason { get; set; }

        public string Recommendations { get; set; }

        public SelralinDateTime ReportDttm { get; set; }

        /// <summary>
        /// Null maps to null in both directions, so an unset date survives a round trip through
        /// this string form.
        /// </summary>
        public string ReportDttm_string
        {
            get { return ReportDttm == null ? null : ReportDttm.ToString(); }
            set { ReportDttm = value == null ? null : SelralinDateTime.FromString(value); }
        }

        public Guid ReportId { get; set; }

        public string ReportId_String
        {
            get { return SelralinGuid.ToString(ReportId); }
            // Null or empty text gives Guid.Empty. Any other text must be in a format the Guid
            // constructor accepts, otherwise it throws FormatException.
            set { ReportId = string.IsNullOrEmpty(value) ? Guid.Empty : new Guid(value); }
        } 

        public List<VFFolderResult> Results { get; set; }

        public VFStatus Status { get; set; }

        public string Summary { get; set; }

        /// <summary>
        /// Written as the root element's version attribute. When loaded XML lacks that attribute,
        /// it falls back to XmlObjectVersion.
        /// </summary>
        private int XmlVersion { get; set; }

        public override string ToString()
        {
            return BuildXml().ToString();
        }

        /// <summary>
        /// On an object that already holds data, the parsed folders and prerequisites are added to
        /// the existing lists, while the scalar fields and InstalledItemsTable are overwritten.
        /// </summary>
        public void FromXml(string xml)
        {
            var doc = XDocument.Parse(xml);
            BuildFromXml(doc);
        }

        /// <summary>
        /// Element names carry the deployment namespace. The attribute names further down, whether
        /// XName or string, have no namespace, so they only match unprefixed attributes.
        /// </summary>
        private readonly XName DETAIL_ELEMENT = Constants.DeploymentXmlNamespace + "detail";

        private readonly XName FILESCHANGED_ELEMENT = Constants.DeploymentXmlNamespace + "filesChanged";

        private readonly XName FILESMISSING_ELEMENT = Constants.DeploymentXmlNamespace + "filesMissing";

        private readonly XName FILESPASSED_ELEMENT = Constants.DeploymentXmlNamespace + "filesPassed";

        private readonly XName FILESTESTED_ELEMENT = Constants.DeploymentXmlNamespace + "filesTested";

        private readonly XName FOLDER_ELEMENT = Constants.DeploymentXmlNamespace + "folder";

        private readonly XName INSTALLATIONINFO_ELEMENT = Constants.DeploymentXmlNamespace + "installationInfo";

        private readonly XName ASINSTALLATIONINFO_ELEMENT = Constants.DeploymentXmlNamespace + "ASInstallationInfo";

        private readonly XName PERFORMER_ELEMENT = Constants.DeploymentXmlNamespace + "performer";

        private readonly XName DEVICELOCATION_ELEMENT = Constants.DeploymentXmlNamespace + "deviceLocation";

        private readonly XName PREREQSFAIL_ELEMENT = Constants.DeploymentXmlNamespace + "prereqsFail";

        private readonly XName PREREQSPASS_ELEMENT = Constants.DeploymentXmlNamespace + "prereqsPass";

        private readonly XName PREREQSRUN_ELEMENT = Constants.DeploymentXmlNamespace + "prereqsRun";

        private readonly XName PREREQSWARN_ELEMENT = Constants.DeploymentXmlNamespace + "prereqsWarn";

        private readonly XName PREREQUISITERESULTS_ELEMENT = Constants.DeploymentXmlNamespace + "prereqResults";

        private readonly XName RECOMMENDATIONS_ELEMENT = Constants.DeploymentXmlNamespace + "recommendations";

        private readonly XName REPORTID_ELEMENT = Constants.DeploymentXmlNamespace + "reportId";

        private readonly XName RESULTS_ELEMENT = Constants.DeploymentXmlNamespace + "results";

        private readonly XName RUNDATE_ELEMENT = Constants.DeploymentXmlNamespace + "runDate";

        private readonly XName STATUS_ELEMENT = Constants.DeploymentXmlNamespace + "status";

        private readonly XName SUMMARYDETAILS_ELEMENT = Constants.DeploymentXmlNamespace + "details";

        private readonly XName SUMMARY_ELEMENT = Constants.DeploymentXmlNamespace + "summary";

        private readonly XName VERIFYFILESRESULT_ELEMENT = Constants.DeploymentXmlNamespace + "verifyFilesResult";

        private readonly XName VERIFYREASON_ELEMENT = Constants.DeploymentXmlNamespace + "verifyReason";

        private readonly XName TABLE_ELEMENT = Constants.DeploymentXmlNamespace + "installedItemsTable";

        private readonly XName INSTALLEDITEM_ELEMENT = Constants.DeploymentXmlNamespace + "installedItem";

        private readonly XName INSTALLNAME_ATTRIBUTE = "installName";

        private readonly XName INSTALLNAMEDISPLAY_ATTRIBUTE = "installNameDisplay";

        private readonly XName INSTALLVERSION_ATTRIBUTE = "installVersion";

        /// <summary>
        /// These strings convert implicitly to namespace-less XName values wherever Attribute or
        /// XAttribute receives them.
        /// </summary>
        private const string REPORTID_ATTRIBUTE = "reportId";

        private const string RUNDATE_ATTRIBUTE = "runDate";

        private const string STATUS_ATTRIBUTE = "status";

        private const string SUMMARY_ATTRIBUTE = "summary";

        private const int XmlObjectVersion = 1;

        public void Load(string vfResultsFileName, bool EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(vfResultsFileName))
            {
                throw new ArgumentNullException("vfResultsFileName");
            }

            Filename = vfResultsFileName;
            using (StreamReader reader = new StreamReader(vfResultsFileName))
            {
                string vfText = reader.ReadToEnd();
                // Decryption runs before any parsing, so a wrong key or plain file surfaces as an
                // XmlException from FromXml rather than here.
                string vfDecryptedText = EncryptionEnabled ? Crypto.Decrypt(vfText) : vfText;
                // Only XmlException leads to the fallback. With encryption off, the same text is
                // simply parsed a second time.
                try
                {
                    FromXml(vfDecryptedText);
                }
                catch (System.Xml.XmlException)
                {
                    //encrpytion requested but file was not encrypted. Try loading it without decrypting it
                    Logger.Warn("Encryption requested but deserialization failed after decrypted. Attempting to load without decryption");
                    try
                    {
                        // When the raw text does not show the root element name near its start,
                        // the original parse error is raised again.
                        if (IsPlainText(vfText))
                            FromXml(vfText);
                        else
                            throw;
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the fallback parse, including a text shorter than 256
                        // characters in IsPlainText, is rethrown as InvalidDataException carrying
                        // the file name.
                        throw new InvalidDataException(
                            string.Format("Invalid Verify Files Result file format: {0}", vfResultsFileName), ex);
                    }
                }
            }
        }


        /// <summary>
        /// Needs a Filename already set by Load, the file constructor or an earlier Save(string).
        /// </summary>
        public void Save(bool EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(Filename))
                throw new ArgumentNullException(Filename);
            Save(Filename, EncryptionEnabled);
        }


        public void Save(string vfResultsFileName, bool EncryptionEnabled)
        {
            if (string.IsNullOrEmpty(vfResultsFileName))
            {
                throw new ArgumentNullException("vfResultsFileName");
            }

            Filename = vfResultsFileName;
            // The full text is written to the .tmp file first, so a failure while writing leaves
            // any existing report untouched.
            var tmpFileName = vfResultsFileName + ".tmp";
            var doc = BuildXml();

            // Serializing through this writer makes the XML declaration read utf-8, matching the
            // encoding StreamWriter uses for the file.
            var sw = new Utf8StringWriter();
            doc.Save(sw);
            using (StreamWriter w = new StreamWriter(tmpFileName))
            {
                string xmlText = sw.ToString();
                string finalText = EncryptionEnabled ? Crypto.Encrypt(xmlText) : xmlText;
                w.Write(finalText);
            }

            // File.Move fails when the target exists, so the old report is deleted first. Between
            // the two calls the report exists only under the .tmp name.
            if (File.Exists(vfResultsFileName))
                File.Delete(vfResultsFileName);
            File.Move(tmpFileName, vfResultsFileName);
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default, and XDocument.Save copies the writer's encoding
        /// into the declaration. Overriding Encoding keeps the declared encoding in line with the
        /// bytes actually written.
        /// </summary>
        class Utf8StringWriter : StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }

        /// <summary>
        /// Builds a new document on every call, so later changes to the object are not reflected in
        /// an earlier result.
        /// </summary>
        public XDocument ToXml()
        {
            return BuildXml();
        }

        /// <summary>
        /// The root must be verifyFilesResult in the deployment namespace, otherwise
        /// verifyFilesResultElement is null and the first attribute access throws. The status and
        /// summary attributes are required. Everything else tolerates absence.
        /// </summary>
        private void BuildFromXml(XDocument vfDoc)
        {
            XElement verifyFilesResultElement = vfDoc.Element(VERIFYFILESRESULT_ELEMENT);

            // Casting a missing attribute to int? yields null, so a document without a version
            // reads as version 1.
            XmlVersion = (int?) verifyFilesResultElement.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
            ReportDttm_string = (string)verifyFilesResultElement.Attribute(RUNDATE_ATTRIBUTE);
            ReportId_String = (string)verifyFilesResultElement.Attribute(REPORTID_ATTRIBUTE);
            // Matching ignores case, so "pass" and "PASS" both give VFStatus.Pass. A missing
            // attribute passes null to Enum.Parse, which throws.
            Status = (VFStatus)Enum.Parse(typeof(VFStatus), (string)verifyFilesResultElement.Attribute(STATUS_ATTRIBUTE), true);
            // Reading Value on a missing attribute throws, so summary is required on input even
            // though it may be empty.
            Summary = verifyFilesResultElement.Attribute(SUMMARY_ATTRIBUTE).Value;

            XElement installationInfoElement = verifyFilesResultElement.Element(INSTALLATIONINFO_ELEMENT);

            // Unlike the AS element below, a missing installationInfo element is not checked and
            // goes straight to the constructor.
            InstallationInfo = new VFInstallationInfo(installationInfoElement);
            XElement asInstallationInfoElement = verifyFilesResultElement.Element(ASINSTALLATIONINFO_ELEMENT);
            // An absent AS element gets a default object, so BuildXml can still call ToXml on it.
            if (asInstallationInfoElement != null)
                ASInstallationInfo = new VFASInstallationInfo(asInstallationInfoElement);
            else
                ASInstallationInfo = new VFASInstallationInfo();

            // The explicit string cast gives null for a missing element instead of throwing.
            Performer = (string)verifyFilesResultElement.Element(PERFORMER_ELEMENT);
            DeviceLocation = (string)verifyFilesResultElement.Element(DEVICELOCATION_ELEMENT);
            Reason = (string)verifyFilesResultElement.Element(VERIFYREASON_ELEMENT);

            XElement installerTable = verifyFilesResultElement.Element(TABLE_ELEMENT);
            var map = new Dictionary<string, Tuple<string, string>>();
            if (installerTable != null)
            {
                // Every child element is read whatever its name, and all three attributes are
                // required. A repeated installName makes map.Add throw ArgumentException.
                foreach (var item in installerTable.Elements())
                {
                    var installName = item.Attribute(INSTALLNAME_ATTRIBUTE).Value;
                    var installNameDisplay = item.Attribute(INSTALLNAMEDISPLAY_ATTRIBUTE).Value;
                    var installVersion = item.Attribute(INSTALLVERSION_ATTRIBUTE).Value;
                    map.Add(installName, new Tuple<string, string>(installNameDisplay, installVersion));
                }
            }

            InstalledItemsTable = map;
            var prereqResultElements = verifyFilesResultElement.Elements(PREREQUISITERESULTS_ELEMENT);
            // Descendants() takes elements at any depth under prereqResults, and each one becomes
            // a PrereqCheckSummary.
            if (prereqResultElements != null)
                PrereqResults = PrereqResults.Concat(prereqResultElements.Descendants().Select((prereq) => new PrereqCheckSummary(prereq)))
                                             .ToList();

            // Folders are collected at any depth beneath any results element, in document order.
            IEnumerable<XElement> folderElements = verifyFilesResultElement.Descendants(RESULTS_ELEMENT).Descendants(FOLDER_ELEMENT);
            Results = Results.Concat(folderElements.Select((folder) => new VFFolderResult(folder)))
                             .ToList();

            // Only the recommendations text is read back from the summary. Its counts are ignored,
            // because GenerateSummaryXml recomputes them on every write.
            var summaryElement = verifyFilesResultElement.Element(SUMMARY_ELEMENT);
            if (summaryElement != null)
                Recommendations = (string) summaryElement.Element(RECOMMENDATIONS_ELEMENT);
        }

        /// <summary>
        /// ReportDttm must be set before serializing, because XAttribute throws on a null value.
        /// Summary falls back to an empty string instead. InstallationInfo and ASInstallationInfo
        /// are dereferenced directly. Null Performer, DeviceLocation or Reason produce empty
        /// elements.
        /// </summary>
        private XDocument BuildXml()
        {
            XNamespace ns = Constants.DeploymentXmlNamespace;
            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(VERIFYFILESRESULT_ELEMENT,
                             new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                             new XAttribute(RUNDATE_ATTRIBUTE, ReportDttm_string),
                             new XAttribute(REPORTID_ATTRIBUTE, ReportId_String),
                             new XAttribute(STATUS_ATTRIBUTE, Status),
                             new XAttribute(SUMMARY_ATTRIBUTE, Summary ?? ""),
                             GenerateInstalledItemsTable(),
                             GenerateSummaryXml(),
                             InstallationInfo.ToXml(),
                             ASInstallationInfo.ToXml(),
                             new XElement(PERFORMER_ELEMENT, Performer),
                             new XElement(DEVICELOCATION_ELEMENT, DeviceLocation),
                             new XElement(VERIFYREASON_ELEMENT, Reason),
                             new XElement(PREREQUISITERESULTS_ELEMENT, PrereqResults.Select((prereq) => prereq.ToXml())),
                             new XElement(RESULTS_ELEMENT,
                                          Results.Select((folder) => folder.ToXml()))));
            return doc;
        }

        /// <summary>
        /// Builds one detail per install name. The status is Pass only when the positive counts add
        /// up to the Pass count alone. For example, Pass 10 and Changed 1 give 11, which is not 10,
        /// so the status is Error. Pass 10 with all other counts at 0 gives Pass. filesTested is
        /// that same positive sum, 11 in the first case.
        /// </summary>
        private XElement GenerateSummaryDetailsXml(
            Dictionary<string, Dictionary<VFFileResult.FileStatus, int>> stats)
        {
            var details = new XElement(SUMMARYDETAILS_ELEMENT,
                                       stats.Keys.Select((stat) => new XElement(DETAIL_ELEMENT,
                                                                                new XAttribute("installName", stat),
                                                                                new XElement(STATUS_ELEMENT,
                                                                                             (from f in stats[stat].Values
                                                                                              where f > 0
                                                                                              select f).Sum() ==
                                                                                             stats[stat][
                                                                                                 VFFileResult.FileStatus
                                                                                                             .Pass]
                                                                                                 ? VFStatus.Pass
                                                                                                 : VFStatus.Error),
                                                                                new XElement(FILESPASSED_ELEMENT,
                                                                                             stats[stat][
                                                                                                 VFFileResult.FileStatus
                                                                                                             .Pass]),
                                                                                new XElement(FILESCHANGED_ELEMENT,
                                                                                             stats[stat][
                                                                                                 VFFileResult.FileStatus
                                                                                                             .Changed]),
                                                                                new XElement(FILESMISSING_ELEMENT,
                                                                                             stats[stat][
                                                                                                 VFFileResult.FileStatus
                                                                                                             .NotFound]),
                                                                                new XElement(FILESTESTED_ELEMENT,
                                                                                             (from f in stats[stat].Values
                                                                                              where f > 0
                                                                                              select f).Sum()))));

            return details;
        }
        
        /// <summary>
        /// Null display names or versions are written as empty strings, so they read back as empty
        /// strings rather than null. Entries follow the dictionary's enumeration order.
        /// </summary>
        private XElement GenerateInstalledItemsTable()
        {
            var table = new XElement(TABLE_ELEMENT);

            foreach (var item in InstalledItemsTable)
            {
                var tableItemElement = new XElement(INSTALLEDITEM_ELEMENT,
                     new XAttribute(INSTALLNAME_ATTRIBUTE,item.Key),
                     new XAttribute(INSTALLNAMEDISPLAY_ATTRIBUTE,item.Value.Item1 == null? string.Empty: item.Value.Item1),
                     new XAttribute(INSTALLVERSION_ATTRIBUTE,item.Value.Item2 == null ? string.Empty : item.Value.Item2));
                table.Add(tableItemElement);
            }
            return table;
        }

        /// <summary>
        /// Every enum value is preset to zero, so the indexers below never miss a key and unused
        /// statuses appear as 0. Counts are derived afresh from Results and PrereqResults each
        /// time.
        /// </summary>
        private XElement GenerateSummaryXml()
        {
            var stats = new Dictionary<string, Dictionary<VFFileResult.FileStatus, int>>();
            var overallStats = new Dictionary<VFFileResult.FileStatus, int>();
            foreach (var value in
                Enum.GetValues(typeof(VFFileResult.FileStatus)))
                overallStats.Add((VFFileResult.FileStatus) value, 0);
            foreach (VFFolderResult folder in Results)
            {
                foreach (VFFileResult file in folder.Files)
                {
                    // A file is counted once under each install name it lists. For example, a
                    // Changed file listing A and B adds 1 to A's Changed and 1 to B's Changed,
                    // while the overall Changed count rises by only 1. A name repeated in the list
                    // is counted twice.
                    foreach (String installName in file.InstallNames)
                    {
                        if (!stats.ContainsKey(installName))
                        {
                            stats.Add(installName, new Dictionary<VFFileResult.FileStatus, int>());
                            foreach (var value in
                                Enum.GetValues(typeof (VFFileResult.FileStatus)))
                                stats[installName].Add((VFFileResult.FileStatus) value, 0);
                        }

                        stats[installName][file.Status] =
                            stats[installName][file.Status] + 1;
                    }
                    // Overall counts take each file once, so a file with no install names shows up
                    // only here and not in any detail.
                    overallStats[file.Status] = overallStats[file.Status] + 1;
                }
            }

            // Each prerequisite adds 1 to its result. prereqsRun sums every result value,
            // including any beyond Pass, Warn and Fail.
            var prereqStats = new Dictionary<PrereqCheckResult, int>();
            foreach (var value in Enum.GetValues(typeof(PrereqCheckResult)))
                prereqStats.Add((PrereqCheckResult) value,0);
            foreach (var prereqResult in PrereqResults)
            {
                var newCount = prereqStats[prereqResult.Result];
                prereqStats[prereqResult.Result] = newCount + 1;
            }

            // The report id here uses Guid's own ToString, while the root attribute uses
            // ReportId_String. filesTested sums all statuses, not just the three listed.
            var summary = new XElement(SUMMARY_ELEMENT,
                new XElement(REPORTID_ELEMENT, ReportId),
                new XElement(RUNDATE_ELEMENT, ReportDttm_string),
                new XElement(STATUS_ELEMENT, Status),
                new XElement(FILESPASSED_ELEMENT, overallStats[VFFileResult.FileStatus.Pass]),
                new XElement(FILESCHANGED_ELEMENT, overallStats[VFFileResult.FileStatus.Changed]),
                new XElement(FILESMISSING_ELEMENT, overallStats[VFFileResult.FileStatus.NotFound]),
                new XElement(FILESTESTED_ELEMENT, overallStats.Values.Sum()),
                new XElement(PREREQSPASS_ELEMENT, prereqStats[PrereqCheckResult.Pass]),
                new XElement(PREREQSWARN_ELEMENT, prereqStats[PrereqCheckResult.Warn]),
                new XElement(PREREQSFAIL_ELEMENT, prereqStats[PrereqCheckResult.Fail]),
                new XElement(PREREQSRUN_ELEMENT, prereqStats.Values.Sum()),
                new XElement(RECOMMENDATIONS_ELEMENT, Recommendations),
                GenerateSummaryDetailsXml(stats));
            return summary;
        }


        /// <summary>
        /// Looks for the root element's local name within the first 256 characters. Substring
        /// throws when the text is shorter than that.
        /// </summary>
        private bool IsPlainText(string fileText)
        {
            return fileText.Substring(0,256).Contains(VERIFYFILESRESULT_ELEMENT.LocalName);
        }
    }  

}
