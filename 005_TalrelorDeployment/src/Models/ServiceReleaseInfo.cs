/*
 * Holds a service release's version and id strings and maps them to a serviceRelease element. That
 * element carries the object version attribute and one child per value. BuildFromXml accepts
 * either the element itself or a parent containing it, so FromXml and the XElement constructor
 * take both forms. The version is read from the same element as the values.
 */
using System;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;

namespace Talrelor.Deployment.Models
{
   public class ServiceReleaseInfo
   {
      #region Private Fields

      const int XmlObjectVersion = 1;
      readonly XName SERVICERELEASE_ELEMENT = Constants.DeploymentXmlNamespace + "serviceRelease";
      readonly XName SERVICERELEASEVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "serviceReleaseVersion";
      readonly XName SERVICERELEASEID_ELEMENT = Constants.DeploymentXmlNamespace + "serviceReleaseID";
      #endregion

      #region Constructor
      public ServiceReleaseInfo()
      {
         XmlVersion = XmlObjectVersion;
      }
      public ServiceReleaseInfo(XElement fragment)
      {
         BuildFromXml(fragment);
      } 
      #endregion

      #region Private Methods

      private void BuildFromXml(XElement fragment)
      {
         XmlVersion = (int?)(fragment.Element(SERVICERELEASE_ELEMENT) ?? fragment).Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

         // A passed element that holds a serviceRelease child is read through that child;
         // otherwise the passed element itself is read.
         var serviceReleaseNode = fragment.Element(SERVICERELEASE_ELEMENT) ?? fragment;

         // A missing child gives null. An element written from a null property is empty and reads
         // back as "", not null.
         ServcieReleaseVersion = (string)serviceReleaseNode.Element(SERVICERELEASEVERSION_ELEMENT);

         ServcieReleaseID = (string)serviceReleaseNode.Element(SERVICERELEASEID_ELEMENT);
      }

      private XElement BuildXml()
      {
         return new XElement(SERVICERELEASE_ELEMENT,
                             new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                             new XElement(SERVICERELEASEVERSION_ELEMENT, ServcieReleaseVersion),
                             new XElement(SERVICERELEASEID_ELEMENT, ServcieReleaseID));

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

      #region Private Properties

      private int XmlVersion { get; set; }

      #endregion

      #region Public Properties
      public string ServcieReleaseVersion { get; set; }
      public string ServcieReleaseID { get; set; } 
      #endregion

   }
}
