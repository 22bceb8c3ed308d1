using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Threading;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Talrelor.Lib
{
    /// <summary>
    /// Defines a class to be used for auditing
    /// </summary>
    [DataContract(Namespace = "urn:www.talrelor.com/Core")]
    [XmlRoot("entry", Namespace = "urn:www.talrelor.com/Core")]
    [ProtoContract]
    public class AuditEntry
    {
        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public AuditEntry()
        {
            // Every entry starts with an empty modifications root, so the Modifications getter and
            // AddModification never have to handle a null tree; sections are appended under this
            // root.
            modifications = XElement.Parse("<modifications/>");
            // A new entry is untranslated, so the first Translate call fills Action, Details,
            // Category and SubCategory.
            isTranslated = false;
        }
        #endregion Constructor

        #region Public Properties
        /// <summary>
        /// Gets or sets the audit string
        /// </summary>
        /// <value>The audit string</value>
        [DataMember(Name="action"), XmlElement("action"), ProtoMember(1)]
        /// <summary>
        /// Gets or sets the audit action description
        /// </summary>
        public string Action
        {
            // Action stays null until it is set or until Translate fills it from the root resource
            // of the translator.
            get { return action; }
            set { action = value; }
        }
        /// <summary>
        /// XML and data contract serializers write AuditDttm directly; protobuf-net has no member
        /// number here and carries the value through the AuditDttmXml string instead.
        /// </summary>
        [XmlElement("auditDttm"), DataMember(Name="auditDttm")]
        /// <summary>
        /// Gets or sets the audit date and time
        /// </summary>
        public SelralinDateTime AuditDttm
        {
            get { return auditDttm; }
            set { auditDttm = value; }
        }
        /// <summary>
        /// This protobuf-only string view turns auditDttm into text with ToString and back with
        /// SelralinDateTime.FromString, so the proto stream never holds a SelralinDateTime object.
        /// </summary>
        [ProtoMember(2)]
        private string AuditDttmXml
        {
            get { return (auditDttm == null) ? null : auditDttm.ToString(); }
            set 
            { 
                if (value != null) // otherwise leave it as its constructor gave it
                {
                    auditDttm = SelralinDateTime.FromString(value);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the name of the audit category
        /// </summary>
        [DataMember(Name="category"), XmlElement("category"), ProtoMember(3)]
        public string Category
        {
            get { return category; }
            set { category = value; }
        }
        /// <summary>
        /// CategoryID stays Guid.Empty until it is set; Translate uses it as the key into the
        /// categories dictionary to find the category resource.
        /// </summary>
        [DataMember(Name = "categoryID")]
        [XmlElement("categoryID")]
        [ProtoMember(4)]
        /// <summary>
        /// Gets or sets the audit category unique ID
        /// </summary>
        public Guid CategoryID {
            get { return categoryID; }
            set { categoryID = value ; }
        }

        /// <summary>
        /// Details has no ProtoMember because AuditSection derives from StringCollection;
        /// protobuf-net carries the same data through SerializableDetails.
        /// </summary>
        [DataMember(Name = "details")]
        [XmlArray("details")]
        /// <summary>
        /// Gets or sets the list of audit details
        /// </summary>
        public List<AuditSection> Details
        {
            get { return details; }
            set 
            {
                // An empty list is stored as null, so assigning an empty list reads back as null,
                // and a later Translate then rebuilds the details from Modifications.
                details = null;
                if (value != null && value.Count > 0)
                {
                    details = value;
                }
            }
        }

        /// <summary>
        /// This protobuf surrogate builds a fresh list of copies on every read, so changing the
        /// returned list never changes details.
        /// </summary>
        [ProtoMember(5)]
        private List<SerializableAuditSection> SerializableDetails
        {
            get
            {
                if (details == null)
                    return null;

                // Each AuditSection is copied field by field; its strings go through
                // StringCollectionEnumerable because StringCollection only exposes a non-generic
                // enumeration that the List<string> constructor cannot take.
                return details.Select(d => new SerializableAuditSection {
                                                IsHeader = d.IsHeader,
                                                Name = d.Name,
                                                StringCollection =
                                                    new List<string>(
                                                        new StringCollectionEnumerable(d)) }).ToList();
            }
            set
            {
                // An incoming null or empty list leaves details null, the same rule the Details
                // setter keeps.
                details = null;
                if (value != null && value.Count > 0)
                {
                    details = new List<AuditSection>();
                    foreach (SerializableAuditSection sas in value) {
                        // Sections are rebuilt through the two-argument constructor because the
                        // Name and IsHeader setters of AuditSection are private.
                        AuditSection newAuditSection = new AuditSection(sas.Name, sas.IsHeader);
                        // A section that was saved with no strings can arrive with a null
                        // StringCollection; in that case the rebuilt section stays empty.
                        if (sas.StringCollection != null) {
                            newAuditSection.AddRange(sas.StringCollection.ToArray());
                        }
                        details.Add(newAuditSection);
                    }
                }
            }
        }

        [DataMember(Name = "detailsText"), XmlElement("detailsText"), ProtoMember(6)]
        /// <summary>
        /// Gets a string containing the audit details, one per line
        /// </summary>
        public string DetailsText {
            get 
            {
                // The text is computed lazily and cached. MakeDetailsText returns an empty string
                // while details is null, and an empty cache counts as not computed, so a read
                // before Translate does not block the real text from being built on a read after
                // it. Once non-empty text is cached, later changes to details are not reflected
                // unless DetailsText is set back to null or empty.
                if (string.IsNullOrEmpty(detailsText))
                {
                    detailsText = MakeDetailsText();
                }
                return detailsText; 
            }
            set { detailsText = value ; }
        }

        [DataMember(Name = "domainName"), XmlElement("domainName"), ProtoMember(7)]
        /// <summary>
        /// Gets or sets the name of the domain for the current user
        /// </summary>
        public string DomainName
        {
            get { return domainName; }
            set { domainName = value; }
        }
        [DataMember(Name = "fullName"), XmlElement("fullName"), ProtoMember(8)]
        /// <summary>
        /// Gets or sets the full display name for the current user
        /// </summary>
        public string FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }

        /// <summary>
        /// The flag is serialized, so an entry that was translated before it was saved is not
        /// translated again after it is loaded.
        /// </summary>
        [DataMember(Name = "isTranslated"), XmlElement("isTranslated"), ProtoMember(9)]
        /// <summary>
        /// A Flag indicating whether the strings in the entry have been translated into a specific culture
        /// </summary>
        public bool IsTranslated
        {
            get { return isTranslated; }
            set { isTranslated = value; }
        }

        [DataMember(Name = "itemName"), XmlElement("itemName"), ProtoMember(10)]
        /// <summary>
        /// Gets or sets the name of the audited item
        /// </summary>
        public string ItemName
        {
            get { return itemName; }
            set { itemName = value; }
        }

        [DataMember(Name = "itemCounter"), XmlElement("itemCounter"), ProtoMember(11)]
        /// <summary>
        /// Gets or sets the unique ID of the audited item
        /// </summary>
        public string ItemCounter
        {
            get { return itemCounter; }
            set { itemCounter = value; }
        }

        [DataMember(Name = "itemPath"), XmlElement("itemPath"), ProtoMember(12)]
        /// <summary>
        /// Gets or sets the path of the audited item
        /// </summary>
        public string ItemPath
        {
            get { return itemPath; }
            set { itemPath = value; }
        }

        [DataMember(Name = "itemTypeName"), XmlElement("itemTypeName"), ProtoMember(13)]
        /// <summary>
        /// Gets or sets the name of the audited item type
        /// </summary>
        public string ItemTypeName
        {
            get { return itemTypeName; }
            set { itemTypeName = value; }
        }
        /// <summary>
        /// Sets the resource ID to use for the item type name
        /// If the ItemTypeName property is still empty or null when the Translate function is
        /// called, then this resource is used to look up the name
        /// </summary>
        public string ItemTypeNameResID
        {
            // This value is write-only and carries no serialization attributes, so it survives
            // only within the same instance, where Translate reads it.
            set
            {
                itemTypeNameResID = value;
            }
        }

        [DataMember(Name = "machineName"), XmlElement("machineName"), ProtoMember(14)]
        /// <summary>
        /// Gets or sets the name of the current machine
        /// </summary>
        public string MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }
        /// <summary>
        /// The getter writes the XML tree on a single line, for example "&lt;modifications /&gt;"
        /// for a new entry, so it never returns null or an empty string.
        /// </summary>
        [DataMember(Name = "modifications"), XmlElement("modifications"), ProtoMember(15)]
        /// <summary>
        /// Gets or sets the XML string containing the modifications
        /// </summary>
        public string Modifications
        {
            // Force it to never return a null, empty string, etc
            get { return modifications.ToString(SaveOptions.DisableFormatting).Trim(); }
            // The parsed tree replaces the root that AddModification appends to; text that is not
            // well-formed XML makes XElement.Parse throw and leaves the old tree in place.
            set { modifications = XElement.Parse(value); }
        }

        [XmlElement("reason"), DataMember(Name = "reason"), ProtoMember(16)]
        /// <summary>
        /// Gets or sets the string with the reason for the action
        /// </summary>
        public string Reason
        {
            get { return reason; }
            set { reason = value; }
        }

        [DataMember(Name = "remark"), XmlElement("remark"), ProtoMember(17)]
        /// <summary>
        /// Gets or sets the string containing a remark
        /// </summary>
        public string Remark
        {
            get { return remark; }
            set { remark = value; }
        }

        /// <summary>
        /// ResID is the root resource handed to Translator; Translate throws if it is null or
        /// empty.
        /// </summary>
        [DataMember(Name = "resID"), XmlElement("resID"), ProtoMember(18)]
        /// <summary>
        /// Gets or sets the string containing the ID of the resource
        /// </summary>
        public string ResID
        {
            get { return resID; }
            set { resID = value; }
        }
        [DataMember(Name = "roleName"), XmlElement("roleName"), ProtoMember(19)]
        /// <summary>
        /// Gets or sets the name of the current role
        /// </summary>
        public string RoleName
        {
            get { return roleName; }
            set { roleName = value; }
        }
        [DataMember(Name = "subCategory"), XmlElement("subCategory"), ProtoMember(20)]
        /// <summary>
        /// Gets or sets the name of the audit subcategory
        /// </summary>
        public string SubCategory
        {
            get { return subCategory; }
            set { subCategory = value; }
        }
        [DataMember(Name = "subCategoryID"), XmlElement("subCategoryID"), ProtoMember(21)]
        /// <summary>
        /// Gets or sets the audit subcategory unique ID
        /// </summary>
        public Guid SubCategoryID {
            get { return subCategoryID; }
            set { subCategoryID = value; }
        }

        [DataMember(Name = "userID"), XmlElement("userID"), ProtoMember(22)]
        /// <summary>
        /// Gets or sets the unique ID of the current user
        /// </summary>
        public Guid UserID
        {
            get { return userID; }
            set { userID = value; }
        }
        [DataMember(Name = "userName"), XmlElement("userName"), ProtoMember(23)]
        /// <summary>
        /// Gets or sets the name of the current user
        /// </summary>
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        #endregion Public Properties

        #region Public Functions
        /// <summary>
        /// Adds a modification to the Modifications XML with one old and new values
        /// </summary>
        /// <param name="name">The modification name</param>
        /// <param name="nameResID">The modification name resource ID</param>
        /// <param name="oldValue">The old value</param>
        /// <param name="newValue">The new value</param>
        public void AddModification(string name, string nameResID, string oldValue, string newValue)
        {
            // In this convenience form the property label is a resource while the old and new
            // values are plain text, and no format resource is given. For example,
            // AddModification("Title", "RES_Title", "A", "B") adds property name="Title" holding
            // param resID="RES_Title", param "A" and param "B", which is later formatted with
            // DefaultResID.
            IAuditParameter[] pars = { 
                                            new AuditParameterResource(nameResID), 
                                            new AuditParameterString(oldValue), 
                                            new AuditParameterString(newValue)
                                            };
            AddModification(name, pars );
        }

        /// <summary>
        /// Adds a modification to the Modifications XML with specified parameters
        /// </summary>
        /// <param name="name">The modification name. If none specified the default resource is used</param>
        /// <param name="parameters">An array of parameter strings or resources to use when this modification needs to be translated</param>
        public void AddModification(string name, params IAuditParameter[] parameters)
        {
            // Passing a null format resource means a new property has no resID attribute and is
            // formatted with DefaultResID, while an existing property keeps the resID it already
            // had.
            AddModification(name, null, parameters);
        }
        /// <summary>
        /// Adds a modification to the Modifications XML with specified parameters
        /// </summary>
        /// <param name="name">The modification name. If none specified the default resource is used</param>
        /// <param name="formatResID">The resource string to use for formatting the parameter values</param>
        /// <param name="parameters">An array of parameter strings or resources to use when this modification needs to be translated</param>
        public void AddModification(string name, string formatResID, params IAuditParameter[] parameters)
        {
            AddModification(null, name, formatResID, parameters);  // sectionResID null means add a child of a null-ResID element
        }

        /// <summary>
        /// Adds a modification to the Modifications XML with specified parameters
        /// </summary>
        /// <param name="sectionResID">If non-empty, add the modification under a new section with this resID. If empty, look for the first section that has no resID</param>
        /// <param name="name">The modification name. If none specified the default resource is used</param>
        /// <param name="formatResID">The resource string to use for formatting the parameter values</param>
        /// <param name="parameters">An array of parameter strings or resources to use when this modification needs to be translated</param>
        public void AddModification(string sectionResID, string name, string formatResID, params IAuditParameter[] parameters)
        {
            XElement section = null;
            // With no section resource, the first section without a resID attribute is reused;
            // otherwise the section whose resID matches exactly is reused. Repeated calls with the
            // same section ID therefore add to one section.
            if (string.IsNullOrEmpty(sectionResID))
            {
                section = modifications.Elements("section").Where(e => e.Attribute("resID") == null).FirstOrDefault();
            }
            else
            {
                section = modifications.Elements("section").Where(e => e.Attribute("resID") != null && e.Attribute("resID").Value == sectionResID).FirstOrDefault();
            }
            // A section that does not exist yet is appended at the end, so sections keep the order
            // in which they were first used, and Translate shows them in that order.
            if (section == null)
            {
                section = new XElement("section");
                if (!string.IsNullOrEmpty(sectionResID))
                {
                    section.Add(new XAttribute("resID", sectionResID));
                }
                modifications.Add(section);
            }

            XElement property = null;
            // Properties are matched only by their name attribute within the chosen section. An
            // unnamed property never matches, so every call with an empty name adds a new
            // property.
            if (!string.IsNullOrEmpty(name))
            {
                property = section.Elements().Where(e => e.Attribute("name") != null && e.Attribute("name").Value.Equals(name)).FirstOrDefault();
            }

            // add the XML property entry if it doesn't already exist and set its resID format if it doesn't have one
            if (property == null)
            {
                // A new property gets a name and a resID attribute only when those values are
                // non-empty; a property with no resID is formatted with DefaultResID.
                property = new XElement("property");
                if (!string.IsNullOrEmpty(name))
                {
                    property.Add(new XAttribute("name", name));
                }
                if (!string.IsNullOrEmpty(formatResID))
                {
                    property.Add(new XAttribute("resID", formatResID));
                }
                section.Add(property);
            }
            else
            {
                // for an existing property, remove any parameters and update the resID to look at
                if (! string.IsNullOrEmpty(formatResID))
                {
                    // For a property that already exists, a non-empty format resource adds or
                    // replaces its resID, and an empty one leaves the existing resID as it is.
                    XAttribute resIDAttr = property.Attribute("resID");
                    if (resIDAttr == null)
                    {
                        property.Add(new XAttribute("resID", formatResID));
                    }
                    else if (resIDAttr.Value != formatResID)
                    {
                        resIDAttr.Value = formatResID;
                    }
                }
                // The old param children are removed before the new ones are added, so calling
                // again with the same name replaces the values instead of adding more.
                property.Elements("param").Remove();
            }
            
            // parameters get collected into new XML entries
            foreach(IAuditParameter par in parameters) {
                // Each parameter adds its own element in array order, and that order is the order
                // of the {0}, {1}, ... placeholders used when the format string is applied.
                property.Add(par.GetXElement());
            }
        }
        #endregion Public Functions

        #region Public Methods
        /// <summary>
        /// Makes the DetailsText property with audit values
        /// </summary>
        /// <returns>A string containing the DetailsText</returns>
        private string MakeDetailsText()
        {
            // Builds the text from details. A named section gives its name, a blank line and then
            // its strings indented by a tab; an unnamed section gives its strings with no indent;
            // every section ends with a blank line. For example, a section "Changes" holding "a"
            // gives "Changes", "", "\ta", "" as four lines.
            StringBuilder str = new StringBuilder();
            if (details != null)
            {
                foreach (AuditSection sec in details)
                {
                    if (!string.IsNullOrEmpty(sec.Name))
                    {
                        str.AppendLine(sec.Name);
                        str.AppendLine();
                    }
                    foreach (string s in sec)
                    {
                        if (!string.IsNullOrEmpty(sec.Name))
                            str.AppendLine(string.Format("\t{0}", s));
                        else
                            str.AppendLine(s);
                    }
                    str.AppendLine();
                }
            }
            return str.ToString();
        }

        /// <summary>
        /// "Translates" the audit entry strings into a specified culture, retaining the English names
        /// for the Category and SubCategory
        /// </summary>
        /// <param name="cultureName">The name of the culture into which the strings are to be translated</param>
        public void Translate(string cultureName)
        {
            // An entry that is already translated returns at once; otherwise it is translated with
            // no categories dictionary, so Category and SubCategory are not looked up.
            if (isTranslated) return;

            Translate(cultureName, null);
        }

        /// <summary>
        /// "Translates" the audit entry strings into a specified culture and looks up the resIDs for the 
        /// Category and SubCategory values in the specified categories. 
        /// </summary>
        /// <param name="cultureName">The name of the culture into which the strings are to be translated</param>
        /// <param name="categories">AuditEntryCategories corresponding to the category and subcategory Guids</param>
        public void Translate(string cultureName, Dictionary<Guid, AuditEntryCategory> categories)
        {
            // The guard makes translation a one-time step per entry, which matters because
            // TranslateDetails would otherwise rebuild the sections.
            if (isTranslated) return;

            // Check that we can translate at all
            if (string.IsNullOrEmpty(resID))
            {
                throw new InvalidOperationException("Cannot translate with an empty ResID value");
            }

            // The thread's current culture name is saved here so that Translator.SetCulture can
            // put it back after the lookups are done in the requested culture.
            string cachedCultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;

            // The culture has to be set before the Translator is created and used, so that every
            // GetString call below resolves in the requested culture.
            try
            {
            Translator.SetCulture(cultureName);
            Translator translator = new Translator(resID);

            // Only a missing action is filled, from the root resource; an action the caller set
            // explicitly is kept as it is.
            if (action == null)
            {
                action = translator.GetString(translator.RootResID);
            }
            // Details are rebuilt from the modifications XML only when they are null, so details
            // that were set or deserialized are never overwritten.
            if (details == null)
            {
                // We need to translate the detailed modifications property
                TranslateDetails(translator);
            }
            if (categories != null)
            {
                // use the AuditEntryCategory dictionary to determine the human readable
                // names of the actual resource strings
                AuditEntryCategory cat;
                // Category and SubCategory are filled only while they are null and their Guid is a
                // key in the dictionary; otherwise they stay null.
                if (category == null)
                {
                    if (categories.ContainsKey(categoryID))
                    {
                        cat = categories[categoryID];
                        category = translator.GetString(cat.ResID);
                    }
                }
                if (subCategory == null)
                {
                    if (categories.ContainsKey(subCategoryID))
                    {
                        cat = categories[subCategoryID];
                        subCategory = translator.GetString(cat.ResID);
                    }
                }
            }
            // if the item type name doesn't already have a value then check if we have a resource to use
            if (string.IsNullOrEmpty(itemTypeName) && ! string.IsNullOrEmpty(itemTypeNameResID))
            {
                // The item type name uses the static GetOneString, not the root translator
                // instance, and it is filled only when no name was already given.
                itemTypeName = Translator.GetOneString(itemTypeNameResID);
            }
            // The flag is set only when everything above completes. If a step throws, for
            // example a FormatException from TranslateDetails, isTranslated stays false and a
            // later call tries again; the previous culture is restored in either case.
            isTranslated = true;
            }
            finally
            {
                Translator.SetCulture(cachedCultureName);
            }
        }

        /// <summary>
        /// Translates the detailed modifications into the current culture
        /// </summary>
        /// <param name="translator">An initialized Translator object</param>
        private void TranslateDetails(Translator translator)
        {
            // Translate calls this method only when details is null; the Clear branch lets a
            // rebuild start from an empty list in either case.
            if (details == null)
            {
                details = new List<AuditSection>();
            }
            else
            {
                details.Clear();
            }

            // Fill in the header if one exists
            string header;
            // Only a missing-resource exception is swallowed here, which means an entry simply
            // gets no header; any other exception from the lookup propagates.
            try
            {
                // The header key is the root resource ID with "_DetailsHeader" added. A result
                // that begins with "{!" is not used, and a header that is used is stored as the
                // first section with IsHeader set to true.
                header = translator.GetString(translator.RootResID + "_DetailsHeader");
                if (!header.StartsWith("{!"))
                {
                    details.Add(new AuditSection(header, true));
                }
            }
            catch (System.Resources.MissingManifestResourceException)
            {
                // If the resource does not exist then just continue on without adding a header
            }
            
            // Loop through each section element and create a new AuditSection
            var sections = from e in modifications.Elements("section")
                           select e;
            // Each section element becomes one AuditSection, in document order. Its name is the
            // translated resID, or null if there is none, and a null name makes MakeDetailsText
            // write its lines without an indent.
            foreach (XElement section in sections)
            {
                XAttribute attr = section.Attribute("resID");
                AuditSection theSection;
                if (attr != null)
                {
                    theSection = new AuditSection(translator.GetString(attr.Value));
                }
                else
                {
                    theSection = new AuditSection();
                }
                // Loop through each property and add the description to the list
                foreach (XElement element in section.Elements())
                {
                    // Every child element of a section is treated as a property, whatever its
                    // element name is.
                    attr = element.Attribute("resID");
                    // This local resID hides the field of the same name; it holds the property's
                    // format key, or DefaultResID when the property has no resID attribute.
                    string resID = (attr == null) ? DefaultResID : attr.Value;
                    string formatString = translator.GetString(resID);
                    var parelems = element.Elements();
                    // The count covers all child elements, param and paramList alike, so each
                    // child fills exactly one slot in the argument array.
                    int count = parelems.Count();
                    if (count == 0)
                    {
                        // no parameters in the modification instructions, format string is the whole answer
                        theSection.Add(formatString);
                    }
                    else
                    {
                        // some parameters follow the format specifier, convert them to strings and send to the func
                        string[] formatArguments = new string[count];
                        // A param element is translated on its own and any other element is joined
                        // as a list. For example, with a format string "{0}: {1} -> {2}" and
                        // children resID RES_Title, "A" and "B", where RES_Title translates to
                        // "Title", the line becomes "Title: A -> B".
                        int index = 0;
                        foreach (XElement par in parelems)
                        {
                            if (par.Name == "param")
                                formatArguments[index++] = this.TranslateParam(par, translator);
                            else
                                formatArguments[index++] = this.TranslateParamList(par, translator);
                        }
                        // A format string with a placeholder index beyond the number of arguments
                        // makes string.Format throw a FormatException, which is wrapped below.
                        try
                        {
                            theSection.Add(string.Format(formatString, formatArguments));
                        }
                        catch (FormatException e)
                        {
                            // Throw a new exception with some additional information to trace what when wrong
                            string exceptionMessage = 
                                string.Format("Error using message format {0} (from resource key {1}) with properties [{2}]. Current culture is {3} and audit entry XML is\r\n{4}",
                                                formatString, resID, string.Join(";", formatArguments), System.Threading.Thread.CurrentThread.CurrentUICulture.Name, modifications.ToString());
                            // The new exception message carries the format string, its key, the
                            // arguments joined by ";", the UI culture name and the full XML, and
                            // it keeps the original as the inner exception.
                            throw new FormatException(exceptionMessage, e);
                        }
                    }
                }
                details.Add(theSection);
            }
        }

        /// <summary>
        /// translates a <param> element into the proper string using a translator
        /// </summary>
        /// <param name="par">the <param> element</param>
        /// <param name="translator">a translator to convert any resources into strings</param>
        /// <returns>a string version of the parameter</returns>
        private string TranslateParam(XElement par, Translator translator)
        {
            // A param that has a resID attribute is translated; otherwise its text content is used
            // as it is. A param written with a null string therefore reads back as an empty
            // string.
            XAttribute resIDAttr = par.Attribute("resID");
            if (resIDAttr == null)
            {
                return par.Value;
            }
            else
            {
                return translator.GetString(resIDAttr.Value);
            }
        }

        /// <summary>
        /// Private method to convert a <paramlist> element into a comma-separated string
        /// </summary>
        /// <param name="parList"></param>
        /// <param name="translator"></param>
        /// <returns></returns>
        private string TranslateParamList(XElement parList, Translator translator)
        {
            // Joins the translated direct param children with ", ", so "A", "B" and "C" give "A,
            // B, C". The test is on emptiness, not position: if the first value is "" it is
            // replaced by the second without a separator, giving "B, C". An element with no params
            // returns null, which string.Format renders as nothing.
            string returnVal = null;
            var pars = parList.Elements("param");
            foreach (XElement par in pars)
            {
                if (string.IsNullOrEmpty(returnVal))
                {
                    returnVal = this.TranslateParam(par, translator);
                }
                else
                {
                    returnVal += ", ";
                    returnVal += this.TranslateParam(par, translator);
                }
            }
            return returnVal;
        }
        #endregion Public Methods

        #region Internals and Member Variables
        // this is serializable class not marked as DataContract
        // do not change it, old data formats rely upon it
        [ProtoContract]
        class SerializableAuditSection {
            /// <summary>
            /// These protobuf member numbers set the wire layout of saved sections, so they must
            /// stay the same for existing data to load.
            /// </summary>
            [ProtoMember(1)]
            public bool IsHeader { get; set; }
            [ProtoMember(2)]
            public string Name { get; set; }
            /// <summary>
            /// OverwriteList makes deserialization replace any existing list instead of appending
            /// to it.
            /// </summary>
            [ProtoMember(3, OverwriteList = true)]
            public List<string> StringCollection { get; set; }
        }

        /// <summary>
        /// Adapts a StringCollection to IEnumerable&lt;string&gt; so that its strings can be copied
        /// into a List&lt;string&gt; without a cast on each item.
        /// </summary>
        class StringCollectionEnumerable : IEnumerable<string> {
            StringCollection underlyingCollection;

            public StringCollectionEnumerable(StringCollection underlyingCollection) {
                this.underlyingCollection = underlyingCollection;
            }
            #region IEnumerable<string> Members

            public IEnumerator<string> GetEnumerator() {
                // Each enumeration wraps a new StringEnumerator, so separate enumerations of the
                // same collection do not share a position.
                return new StringEnumeratorWrapper(underlyingCollection.GetEnumerator());
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            #endregion
        }

        /// <summary>
        /// Forwards the generic enumerator calls to a StringEnumerator; Dispose has nothing to
        /// release, and Reset and MoveNext pass straight through.
        /// </summary>
        class StringEnumeratorWrapper : IEnumerator<string> {
            private StringEnumerator underlyingEnumerator;

            public StringEnumeratorWrapper(StringEnumerator underlyingEnumerator) {
                this.underlyingEnumerator = underlyingEnumerator;
            }
            #region IEnumerator<string> Members

            public string Current {
                get { return underlyingEnumerator.Current; }
            }

            #endregion

            #region IDisposable Members

            public void Dispose() {
            }

            #endregion

            #region IEnumerator Members

            object System.Collections.IEnumerator.Current {
                get { return underlyingEnumerator.Current; }
            }

            public bool MoveNext() {
                return underlyingEnumerator.MoveNext();
            }

            public void Reset() {
                underlyingEnumerator.Reset();
            }

            #endregion
        }
        #endregion Internals and Member Variables

        #region Constants

        /// <summary>
        /// Default resource ID to use for the Modifications nodes
        /// </summary>
        private const string DefaultResID = "COR_AuditModification,Talrelor.Lib.Resources,Resources";
        /// <summary>
        /// The backing fields below have no serialization attributes; every format reaches them
        /// through the properties above.
        /// </summary>
        private SelralinDateTime auditDttm;
        private Guid categoryID;
        private Guid subCategoryID;
        private string action;
        /// <summary>
        /// Null means the sections have not been built; both setters and Translate rely on this,
        /// and a list held here is never empty when it comes from a setter.
        /// </summary>
        private List<AuditSection> details;
        /// <summary>
        /// Cache for DetailsText; null or empty means it will be computed on the next read.
        /// </summary>
        private string detailsText;
        private string itemName;
        private string itemCounter;
        private string itemPath;
        private string itemTypeName;
        private string itemTypeNameResID;
        private string reason;
        private string remark;
        private string resID;
        private Guid userID;
        private string userName;
        private string fullName;
        private string roleName;
        private string domainName;
        private string machineName;
        /// <summary>
        /// This root is set by the constructor and replaced only by a successful parse, so it is
        /// never null.
        /// </summary>
        private XElement modifications;
        private string category;
        private string subCategory;
        private bool isTranslated;
        #endregion Constants
    }

    /// <summary>
    /// Defines a class that describes a single entry in an Audit category
    /// </summary>
    [DataContract(Namespace = "urn:www.talrelor.com/Core")]
    public class AuditEntryCategory : ITranslatable
    {
        /// <summary>
        /// Describes one category, with its parent's Guid and a resource ID that
        /// AuditEntry.Translate looks up by categoryID.
        /// </summary>
        private Guid categoryID;
        private Guid parentID;
        private string resID;
        private string name;

        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="categoryID">The ID for this category</param>
        /// <param name="parentID">The ID for this category's parent</param>
        /// <param name="resID">The resource ID for this category</param>
        public AuditEntryCategory(Guid categoryID, Guid parentID, string resID)
        {
            this.categoryID = categoryID;
            this.parentID = parentID;
            this.resID = resID;
            // The name stays null until Translate resolves it, and null is what tells Translate
            // that it still has work to do.
            name = null;
        }
        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="entry">The entry to copy</param>
        public AuditEntryCategory(AuditEntryCategory entry)
        {
            // Copies all four fields, including a name that may already be translated, so the copy
            // does not translate again.
            this.categoryID = entry.categoryID;
            this.parentID = entry.parentID;
            this.resID = entry.resID;
            this.name = entry.name;
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the category unique id
        /// </summary>
        [DataMember(Name="categoryID")]
        public Guid CategoryID {
            get { return categoryID; }
            // The setters are private, so the ID, parent and resource change only through the
            // constructors or deserialization.
            private set { categoryID = value ; }
        }
        /// <summary>
        /// Gets or sets the parent category unique id
        /// </summary>
        [DataMember(Name="parentID")]
        public Guid ParentID {
            get { return parentID; }
            private set { parentID = value ; }
        }
        /// <summary>
        /// Gets or sets the resource id
        /// </summary>
        [DataMember(Name="resID")]
        public string ResID {
            get { return resID; }
            private set { resID = value ; }
        }
        /// <summary>
        /// Gets or sets the name of the category
        /// </summary>
        [DataMember(Name = "name")]
        public string Name
        {
            get { return name; }
            internal set { name = value; }
        }
        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Converts the name into a localized value
        /// </summary>
        public void Translate()
        {
            // The name is resolved only once; after that, calling Translate under another culture
            // keeps the first result.
            if (name == null)
            {
                if (!string.IsNullOrEmpty(resID))
                {
                    name = Translator.GetOneString(resID);
                }
                else
                {
                    // A category without a resource ID gets this fixed placeholder text, so Name
                    // is never null after Translate.
                    name = "{undefined resID}";
                }
            }
        }

        #endregion Public Methods

    }

    /// <summary>
    /// A parameter that consists of a list of parameters
    /// </summary>
    public class AuditParameterList : IAuditParameter
    {
        /// <summary>
        /// The array of parameters to include in the list
        /// </summary>
        protected IAuditParameter[] args = null;

        /// <summary>
        /// Simple constructor with the strings to be included
        /// </summary>
        /// <param name="args">The array of strings to be displayed in the list</param>
        public AuditParameterList(params IAuditParameter[] args)
        {
            // The array is kept as given, not copied, and its order is the order of the list
            // entries in the joined text.
            this.args = args;
        }

        #region IAuditParameter Members

        /// <summary>
        /// There is no default value for this parameter type
        /// </summary>
	    public string Value { get { return null; } }

        /// <summary>
        /// Creates an XElement version of this parameter
        /// </summary>
        /// <returns>An XElement representing this parameter</returns>
	    public System.Xml.Linq.XElement GetXElement()
	    {
            // Writes a paramList element with one child for each parameter; when the entry is
            // translated, TranslateParamList joins the direct param children of this element.
            XElement xpel = new XElement("paramList");
            foreach(IAuditParameter pel in args) {
                xpel.Add(pel.GetXElement());
            }
            return xpel;
	    }

        #endregion
    }

    /// <summary>
    /// A parameter that consists of a resource ID
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "urn:www.talrelor.com/Core")]
    public class AuditParameterResource : IAuditParameter
    {
        /// <summary>
        /// The resource ID to be translated into the target language
        /// </summary>
        protected string s = null;
        /// <summary>
        /// Simple constructor with the resource ID to be included
        /// </summary>
        /// <param name="s">The resource ID</param>
        public AuditParameterResource(string s)
        {
            // The stored value is a resource ID, not display text; it is translated only when the
            // entry is translated.
            this.s = s;
        }
        #region IAuditParameter Members
        /// <summary>
        /// Gets or sets the resource ID
        /// </summary>
        [DataMember]
        public string Value { get { return s; } internal set { s = value; } }
        /// <summary>
        /// Creates an XElement from this parameter
        /// </summary>
        /// <returns>An XElement that represents the specified parameter</returns>
        public System.Xml.Linq.XElement GetXElement()
        {
            // Stores the resource ID as an attribute, which is how TranslateParam tells it apart
            // from a plain string.
            return new XElement("param", new XAttribute("resID", this.Value));
        }
        #endregion
    }
    /// <summary>
    /// A parameter that consists of a string
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "urn:www.talrelor.com/Core")]
    public class AuditParameterString : IAuditParameter
    {
        /// <summary>
        /// The string to be included as the parameter
        /// </summary>
        protected string s = null;
        /// <summary>
        /// Simple constructor with the string to be included
        /// </summary>
        /// <param name="s">The string</param>
        public AuditParameterString(string s)
        {
            // The stored text is used exactly as given when the entry is translated.
            this.s = s;
        }
        #region IAuditParameter Members
        /// <summary>
        /// Gets or sets the string
        /// </summary>
        [DataMember]
        public string Value { get { return s; } internal set { s = value; } }
        /// <summary>
        /// Creates an XElement that represents this parameter
        /// </summary>
        /// <returns>An XElement for this parameter</returns>
        public System.Xml.Linq.XElement GetXElement()
        {
            // Stores the string as element text with no resID attribute, so TranslateParam returns
            // it unchanged.
            return new XElement("param", this.Value);
        }
        #endregion
    }

    /// <summary>
    /// Encapsulates an XML section describing a set of changes to an object
    /// </summary>
    [XmlRoot(ElementName = "entry", Namespace = "urn:www.talrelor.com/Core")]
    public class AuditSection : StringCollection
    {
        /// <summary>
        /// A section is a StringCollection of formatted lines with a name and a header flag; the
        /// flag is true only for the details header built in TranslateDetails.
        /// </summary>
        private bool isHeader;
        private string name;

        /// <summary>
        /// Defult constructor - uses no header string
        /// </summary>
        public AuditSection() : this(null, false) { }
        /// <summary>
        /// A constructor with a header string
        /// </summary>
        /// <param name="name">The header string</param>
        public AuditSection(string name) : this(name, false) { }
        /// <summary>
        /// A constructor with a header string and a bool that indicates whether the string is a header
        /// </summary>
        /// <param name="name">The header string</param>
        /// <param name="isHeader">A boolean indicating whether this is a header (true) or a subheader (false)</param>
        public AuditSection(string name, bool isHeader)
        {
            // The private setters mean that both the name and the flag are fixed when the section
            // is constructed.
            this.name = name;
            this.isHeader = isHeader;
        }
        #region Properties
        /// <summary>
        /// The flag indicating whether this section is a header or subheader
        /// </summary>
        [XmlElement("isHeader")]
        [DataMember(Name = "isHeader")]
        public bool IsHeader
        {
            get { return isHeader; }
            private set { isHeader = value; }
        }
        /// <summary>
        /// The name of this section
        /// </summary>
        [XmlElement(ElementName = "name")]
        [DataMember(Name = "name")]
        public string Name
        {
            get { return name; }
            private set { name = value; }
        }
        #endregion Properties
    }

    /// <summary>
    /// Class that can be used to compress and uncompress strings to GZIP with Base64 encoding
    /// </summary>
    public class CompressionHelper
    {
        /// <summary>
        /// Converts the specified string to a compressed base64 string
        /// </summary>
        /// <remarks>First serializes to binary and then compresses the binary data</remarks>
        /// <param name="inputString">String to convert to compressed base 64 string</param>
        /// <returns>Compressed base 64 string</returns>
        public static string ConvertStringToCompressedBase64(string inputString)
        {
            // Create a byte array containing the string serialized to binary
            byte[] byteBuffer;

            // The string is wrapped in the fixed binary record first, and ToArray copies the whole
            // record whatever the stream position is. For "abc" the record is 27 bytes: 1 header
            // byte, 16 header bytes, 1 record type, 4 for the object ID, 1 length byte, 3 text
            // bytes and 1 end byte.
            System.IO.MemoryStream memstream = new System.IO.MemoryStream();
            WriteBinaryString(memstream, inputString);
            memstream.Seek(0, System.IO.SeekOrigin.Begin);
            byteBuffer = memstream.ToArray();

            // Compress the byte array
            byte[] compressedBuffer = CompressBytesUsingGzipStream(byteBuffer);

            // return the converted string
            return System.Convert.ToBase64String(compressedBuffer);
        }

        /// <summary>
        /// Converts the a compressed base64 string to its string
        /// </summary>
        /// <remarks>First decompreses the data and then converts it from binary to a string</remarks>
        /// <param name="inputString">String to convert from compressed base 64 string</param>
        /// <returns>String</returns>
        public static string ConvertStringFromCompressedBase64(string inputString)
        {
            byte[] memoryBuffer = System.Convert.FromBase64String(inputString);
            byte[] decompressedBuffer = DecompressBytesUsingGZipStream(memoryBuffer);

            // convert decompressed session data to string
            System.IO.MemoryStream memStream = new System.IO.MemoryStream();
            memStream.Write(decompressedBuffer, 0, decompressedBuffer.Length);
            memStream.Seek(0, System.IO.SeekOrigin.Begin);

            // Deserialize to a string object
            return ReadBinaryString(memStream);
        }

        /// <summary>
        /// Writes a string using the binary serialization record layout for a single string
        /// </summary>
        /// <param name="stream">The stream to write to</param>
        /// <param name="value">The string to write</param>
        private static void WriteBinaryString(System.IO.Stream stream, string value)
        {
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, new UTF8Encoding(false));
            // The header is one byte followed by four Int32 values, 17 bytes in all, which is why
            // ReadBinaryString checks one byte and then skips 16.
            writer.Write((byte)0);      // stream header record
            writer.Write(1);            // root id
            writer.Write(-1);           // header id
            writer.Write(1);            // major version
            writer.Write(0);            // minor version
            // A null string is written as record type 10 with no object ID or text, giving a
            // 19-byte record that reads back as null.
            if (value == null)
            {
                writer.Write((byte)10); // null object record
            }
            else
            {
                writer.Write((byte)6);  // string object record
                writer.Write(1);        // object id
                // BinaryWriter writes a 7-bit encoded byte length followed by the UTF-8 bytes, and
                // BinaryReader.ReadString reads exactly that layout back.
                writer.Write(value);    // length-prefixed UTF-8 string
            }
            writer.Write((byte)11);     // message end record
            // The writer is flushed but not disposed, so the memory stream stays open for the
            // caller to read.
            writer.Flush();
        }

        /// <summary>
        /// Reads a string written in the binary serialization record layout for a single string
        /// </summary>
        /// <param name="stream">The stream to read from</param>
        /// <returns>The string</returns>
        private static string ReadBinaryString(System.IO.Stream stream)
        {
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, new UTF8Encoding(false));
            // The reader expects the exact layout WriteBinaryString produces; it does not check
            // the skipped header values or the end record.
            if (reader.ReadByte() != 0)
            {
                throw new SerializationException("Unexpected binary stream header");
            }
            reader.ReadBytes(16);
            // Record type 10 gives null and 6 gives a string; any other type throws, and so does a
            // first byte other than 0.
            byte recordType = reader.ReadByte();
            if (recordType == 10)
            {
                return null;
            }
            if (recordType != 6)
            {
                throw new SerializationException("Only string data is supported");
            }
            // Skips the object ID so the next read starts at the length prefix of the string.
            reader.ReadInt32();
            return reader.ReadString();
        }

        /// <summary>
        /// Compresses a byte array using the GZipStream
        /// </summary>
        /// <param name="buffer">byte array to compress</param>
        /// <returns>compressed byte array</returns>
        private static byte[] CompressBytesUsingGzipStream(byte[] buffer)
        {
            // A dedicated method for compressing byte arrays
            System.IO.MemoryStream memoryOutStream = new System.IO.MemoryStream();

            // leaveOpen is true so that closing the gzip stream, which writes its final block,
            // still leaves memoryOutStream open for reading.
            System.IO.Compression.GZipStream compressedOutputStream =
                              new System.IO.Compression.GZipStream(memoryOutStream, System.IO.Compression.CompressionMode.Compress, true);
            compressedOutputStream.Write(buffer, 0, buffer.Length);
            compressedOutputStream.Close();
            memoryOutStream.Position = 0;

            // Write the compressed memory stream to a single dimension array of bytes.
            System.IO.MemoryStream memoryStreamConverter = new System.IO.MemoryStream();
            // The whole compressed output is read back from position 0 into an array of exactly
            // its length.
            byte[] gzBuffer = new byte[memoryOutStream.Length];
            memoryOutStream.Read(gzBuffer, 0, gzBuffer.Length);

            // Write the length of the input buffer so you can restore its original length when you reconstitute to the original array.  This avoids having to define "extra" arrays.
            byte[] targetBuffer = new byte[gzBuffer.Length + 4];
            // The result is a 4-byte length of the uncompressed input followed by the gzip bytes;
            // for a 27-byte record the first four bytes hold 27 in the machine's byte order.
            System.Buffer.BlockCopy(gzBuffer, 0, targetBuffer, 4, gzBuffer.Length);
            // Insert the length in the first four bytes of the compressed array.
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(buffer.Length), 0, targetBuffer, 0, 4);

            return targetBuffer;
        }

        /// <summary>
        /// Decompresses a byte array using the GZipStream
        /// </summary>
        /// <param name="gzBuffer">byte array to decompress</param>
        /// <returns>decompressed byte array</returns>
        private static byte[] DecompressBytesUsingGZipStream(byte[] gzBuffer)
        {
            // Retrieve the expected length of the outgoing array and write it to 4 bytes.
            System.IO.MemoryStream memoryInStream = new System.IO.MemoryStream();
            // The first four bytes give the original length in the same byte order BitConverter
            // used when writing, and the gzip data starts after them.
            int dataLength = System.BitConverter.ToInt32(gzBuffer, 0);
            // Write the array to a temporary array excluding the first 4 bytes.
            memoryInStream.Write(gzBuffer, 4, gzBuffer.Length - 4);
            // The output array is sized to the recorded length, so a prefix of 27 gives a 27-byte
            // buffer for ReadBinaryString.
            byte[] buffer = new byte[dataLength];

            memoryInStream.Position = 0;
            using (System.IO.Compression.GZipStream decompressedInputStream =
                              new System.IO.Compression.GZipStream(memoryInStream, System.IO.Compression.CompressionMode.Decompress))
            {
                int offset = 0;
                int read;
                while (offset < buffer.Length && (read = decompressedInputStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                {
                    offset += read;
                }
            }
            return buffer;

        }
    }
    /// <summary>
    /// Class that defines the copyright text
    /// </summary>
    public static class Copyright
    {
        /// <summary>
        /// Gets the copyright text
        /// </summary>
        public static string Message
        {
            get
            {
                // The text comes from the shared resources class, so it follows whatever lookup
                // culture that class uses.
                return Talrelor.Lib.Resources.Resources.UNIFI_COPYRIGHT_TEXT;
            }
        }
    }
}
