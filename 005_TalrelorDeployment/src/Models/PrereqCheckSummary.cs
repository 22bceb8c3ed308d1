/*
 * Holds the outcome of one prerequisite check and converts it to and from a single namespaced
 * element that keeps all its data in attributes. Every instance starts at object version 1, and
 * only BuildFromXml can change that, taking the stored version attribute when one is present.
 * ToXml and ToString both go through BuildXml. FromXml parses text and fills the same instance
 * through BuildFromXml, so a summary can be written and then read back in place.
 */
using System;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;

namespace Talrelor.Deployment.Models
{
   public class PrereqCheckSummary
   {
      #region Private Fields

      readonly XName PREREQUISITESUMMARY_ELEMENT = Constants.DeploymentXmlNamespace + "prereqResultSummary";
      const string NAME_ATTRIBUTE = "name";
      const string RESULT_ATTRIBUTE = "result";
      const string DESCRIPTION_ATTRIBUTE = "desc";
      const int XmlObjectVersion = 1;

      #endregion

      #region Constructor

      public PrereqCheckSummary()
      {
         XmlVersion = XmlObjectVersion;
      }

      public PrereqCheckSummary(string name, PrereqCheckResult result, string description)
      {
         Name = name;
         Result = result;
         Description = description;
         XmlVersion = XmlObjectVersion;
      }

      public PrereqCheckSummary(XElement xml)
      {
         XmlVersion = XmlObjectVersion;
         BuildFromXml(xml);
      }

      #endregion;

      #region Private Properties

      private int XmlVersion { get; set; }

      #endregion

      #region Public Properties
      public string Description { get; set; }

      public string Name { get; set; }

      public PrereqCheckResult Result { get; set; }

      #endregion

      #region Private Methods

      void BuildFromXml(XElement fragment)
      {
         // The name, result and desc attributes are required: a missing one gives null and .Value
         // throws NullReferenceException. Enum.Parse is case-sensitive and throws
         // ArgumentException for text that names no PrereqCheckResult member.
         Name = fragment.Attribute(NAME_ATTRIBUTE).Value;
         XmlVersion = (int?)fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
         Result = (PrereqCheckResult) Enum.Parse(typeof (PrereqCheckResult), fragment.Attribute(RESULT_ATTRIBUTE).Value);
         Description = fragment.Attribute(DESCRIPTION_ATTRIBUTE).Value;
      }

      XElement BuildXml()
      {
         // Description is written as "" when null, so it reads back as "" rather than null. Name
         // has no such guard, and a null Name makes the XAttribute constructor throw
         // ArgumentNullException.
         return new XElement(PREREQUISITESUMMARY_ELEMENT,
                             new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                             new XAttribute(NAME_ATTRIBUTE, Name),
                             new XAttribute(RESULT_ATTRIBUTE, Result.ToString()),
                             new XAttribute(DESCRIPTION_ATTRIBUTE, Description ?? "")
                                );
      }
      #endregion

      public XElement ToXml()
      {
         return BuildXml();
      }

      public void FromXml(string xml)
      {
         var element = XElement.Parse(xml);
         BuildFromXml(element);
      }

      public override string ToString()
      {
         return BuildXml().ToString();
      }

   }
}
