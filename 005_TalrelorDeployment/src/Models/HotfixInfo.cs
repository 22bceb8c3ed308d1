/*
 * Carries one installed hotfix (id, install time, display id and description) and maps it to a
 * hotfixRelease element with one child per value. Reading accepts either that element itself or a
 * parent that contains it. Absent values are left null, except the id, which falls back to
 * Guid.Empty. The install time is kept as a SelralinDateTime and crosses the XML boundary only as text,
 * through InstallDttm_string.
 */
using System;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Lib;

namespace Talrelor.Deployment.Models
{
   public class HotfixInfo
   {
      #region Private Fields
      private readonly XName HOTFIXRELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "hotfixRelease";
      private readonly XName HOTFIXID_ELEMENT = Constants.DeploymentXmlNamespace + "hotfixID";
      private readonly XName INSTALLDATE_ELEMENT = Constants.DeploymentXmlNamespace + "installDttm";
      private readonly XName DISPLAYID_ELEMENT = Constants.DeploymentXmlNamespace + "displayID";
      private readonly XName DESCRIPTION_ELEMENT = Constants.DeploymentXmlNamespace + "description";
      private const int XmlObjectVersion = 1;

      #endregion

      #region Constructor
      public HotfixInfo()
      {
         XmlVersion = XmlObjectVersion;
      }

      public HotfixInfo(XElement xml)
      {
         BuildFromXml(xml);
      } 
      #endregion

      #region Public Methods
      public void FromXml(XElement xml)
      {
         BuildFromXml(xml);
      }

      public XElement ToXml()
      {
         return BuildXml();
      } 
      #endregion


      #region Private Methods

      private void BuildFromXml(XElement xml)
      {
         XmlVersion = (int?)(xml.Element(HOTFIXRELEASE_ELEMENT) ?? xml).Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

         var hotfixnode = xml.Element(HOTFIXRELEASE_ELEMENT) ?? xml;
         // With no hotfixID child the id becomes the text of Guid.Empty. Text that new Guid cannot
         // parse throws FormatException.
         var id = (string)hotfixnode.Element(HOTFIXID_ELEMENT) ?? SelralinGuid.ToString(Guid.Empty);
         HotfixID = new Guid(id);
         InstallDttm_string = (string)hotfixnode.Element(INSTALLDATE_ELEMENT);
         DisplayID = (string)hotfixnode.Element(DISPLAYID_ELEMENT);
         Description = (string)hotfixnode.Element(DESCRIPTION_ELEMENT);
      }

      private XElement BuildXml()
      {
         // A null property becomes an empty child element, which reads back as "", so a null
         // DisplayID or Description returns as "". A null install time still returns as null,
         // because the InstallDttm_string setter maps "" to null.
         return new XElement(HOTFIXRELEASE_ELEMENT,
                             new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                             new XElement(HOTFIXID_ELEMENT, SelralinGuid.ToString(HotfixID)),
                             new XElement(INSTALLDATE_ELEMENT, InstallDttm_string),
                             new XElement(DISPLAYID_ELEMENT, DisplayID),
                             new XElement(DESCRIPTION_ELEMENT, Description)
            );
      }
      #endregion

      #region Private Properties

      private int XmlVersion { get; set; }

      #endregion

      #region Public Properties

      public string DisplayID { get; set; }

      public string Description { get; set; }

      public Guid HotfixID { get; set; }

      public SelralinDateTime InstallDttm { get; set; }

      public string InstallDttm_string
      {
         get
         {
            return InstallDttm != null ? InstallDttm.ToString() : null;
         }
         set
         {
            // Null and "" both clear InstallDttm; any other text is converted by
            // SelralinDateTime.FromString.
            InstallDttm = string.IsNullOrEmpty(value) ? null : SelralinDateTime.FromString(value);
         }
      }
      #endregion
   }
}
