/*
 * Holds the outcome of checking a folder together with one VFFileResult per file, and converts it
 * to and from XML. BuildXml writes the folder's values as attributes and nests each file's ToXml
 * output inside a files element. BuildFromXml reads the attributes back and rebuilds the Files
 * list by parsing every file element beneath the folder through VFFileResult's XML constructor,
 * replacing the list rather than appending to it.
 */
namespace Talrelor.Deployment.Models
{
    using System.Xml.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Result of verifying a folder and the files within it.
    /// </summary>
    public class VFFolderResult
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
        /// The Xml Object Version
        /// </summary>
        private const int XmlObjectVersion = 1;
    
        /// <summary>
        /// Marks start of folder element
        /// </summary>
        private readonly XName FOLDER_ELEMENT = Constants.DeploymentXmlNamespace + "folder";

        /// <summary>
        /// Marks start of files element
        /// </summary>
        private readonly XName FILES_ELEMENT = Constants.DeploymentXmlNamespace + "files";

        /// <summary>
        /// Marks start of file element
        /// </summary>
        private readonly XName FILE_ELEMENT = Constants.DeploymentXmlNamespace + "file";

        /// <summary>
        /// Marks start of name element
        /// </summary>
        private readonly string NAME_ATTRIBUTE = "name";

        /// <summary>
        /// Marks start of type element
        /// </summary>
        private readonly string TYPE_ATTRIBUTE = "type";

        /// <summary>
        /// Marks start of hash element
        /// </summary>
        private readonly string HASH_ATTRIBUTE = "hash";

        /// <summary>
        /// Marks start of status attribute
        /// </summary>
        private readonly string STATUS_ATTRIBUTE = "status";

    #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="VFFolderResult"/> class.
        /// </summary>
        public VFFolderResult()
        {
            this.XmlVersion = XmlObjectVersion;
            // Files starts as an empty list so BuildXml can enumerate it without a null check.
            this.Files = new List<VFFileResult>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VFFolderResult"/> class.
        /// </summary>
        /// <param name="xml">The XML representation</param>
        public VFFolderResult(XElement xml)
        {
            // Set first so the object has a list before BuildFromXml assigns its own.
            this.Files = new List<VFFileResult>();
            this.BuildFromXml(xml);
        }
    #endregion

    #region Properties
        /// <summary>
        /// Gets or sets the value of the Files 
        /// </summary>
        /// <value>
        /// The value of Files.
        /// </value>
        public List<VFFileResult> Files
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of the Name 
        /// </summary>
        /// <value>
        /// The value of Name.
        /// </value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of the Type 
        /// </summary>
        /// <value>
        /// The value of Type.
        /// </value>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of the HashValue 
        /// </summary>
        /// <value>
        /// The value of HashValue.
        /// </value>
        public string HashValue
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of the Status 
        /// </summary>
        /// <value>
        /// The value of Status.
        /// </value>
        public VFFileResult.FileStatus Status
        {
            get;
            set;
        }
    #endregion
        

        #region Serialization
        /// <summary>
        /// Replaces the XML attributes with the property values.
        /// </summary>
        /// <param name="fragment">The node that starts this objects XML.</param>
        private void BuildFromXml(XElement fragment)
        {
            string tempStatus;

            // A missing version attribute falls back to XmlObjectVersion.
            this.XmlVersion = (int?)fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
            this.Name = (string)fragment.Attribute(NAME_ATTRIBUTE);
            this.Type = (string)fragment.Attribute(TYPE_ATTRIBUTE);
            // Here the hash is an attribute, not an element as in the file classes; an absent
            // attribute gives null.
            this.HashValue = (string)fragment.Attribute(HASH_ATTRIBUTE);

            tempStatus = (string)fragment.Attribute(STATUS_ATTRIBUTE);
            
            // Only convert the status if it's provided.
            if (!String.IsNullOrWhiteSpace(tempStatus))
            {
                this.Status = (VFFileResult.FileStatus)System.Enum.Parse(typeof(VFFileResult.FileStatus), tempStatus);
            }
            
            // Descendants finds file elements at any depth in the deployment namespace, so the
            // ones inside the files wrapper written by BuildXml are found without naming the
            // wrapper.
            var descendantsOfFileElement = fragment.Descendants(FILE_ELEMENT);
            // Each file element is parsed by VFFileResult, which needs its installTypes and status
            // attributes; the new list replaces the one set in the constructor.
            this.Files = descendantsOfFileElement.Select(file => new VFFileResult(file)).ToList();
        }

        /// <summary>
        /// Builds the XElement of this object.
        /// </summary>
        /// <returns>The root XElement for this object.</returns>
        private XElement BuildXml()
        {
            XElement node;

            // Name and Type must be non-null because XAttribute rejects null values. The hash
            // attribute is left out when empty, Status is written by name, and an empty Files list
            // still yields an empty files element.
            node = new XElement(this.FOLDER_ELEMENT,
                                new XAttribute(Constants.DeploymentObjectXmlVersion, this.XmlVersion),
                                new XAttribute(this.NAME_ATTRIBUTE, this.Name),
                                new XAttribute(this.TYPE_ATTRIBUTE, this.Type),
                                string.IsNullOrEmpty(this.HashValue) ? null : new XAttribute(this.HASH_ATTRIBUTE, this.HashValue),
                                new XAttribute(STATUS_ATTRIBUTE, this.Status),
                                new XElement(this.FILES_ELEMENT, Files.Select(file => file.ToXml())));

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
                // The parsed root must be the folder element, because BuildFromXml reads
                // attributes directly from it.
                XElement xe = XElement.Parse(xml);
                BuildFromXml(xe);
            }

         public override string ToString()
            {
                var xElement = this.BuildXml();
                return xElement.ToString();
            }
        #endregion
    }
}
