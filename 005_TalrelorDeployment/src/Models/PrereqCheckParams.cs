/*
 * Describes one prerequisite check as a name plus a bag of string parameters, which travel as the
 * attributes of a check element. Reading always replaces Params with a new dictionary built from
 * the element's attributes other than name. Writing emits the Params entries plus the name attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;

namespace Talrelor.Deployment.Models
{
   /// <summary>
   /// Represents a single prerequsite check and the parameters it requires
   /// </summary>
   public class PrereqCheckParams
   {
      #region Private Fields

      readonly XName CHECK_ELEMENT = Constants.DeploymentXmlNamespace + "check";
      const string NAME_ATTRIBUTE = "name";
      const int XmlObjectVersion = 1;

      #endregion

      #region Constructor

	   public PrereqCheckParams()
	   {
         XmlVersion = XmlObjectVersion;
	   }

      public PrereqCheckParams(XElement fragment)
      {
         BuildFromXml(fragment);
      } 

      #endregion

      #region Public Methods

      public XElement ToXml()
      {
         return BuildXml();
      }

      #endregion

      #region Private Properties

      private int XmlVersion { get; set; }

      #endregion

      #region Public Properties

      public string Name { get; set; }

      public Dictionary<string, string> Params { get; set; }

      #endregion

      #region Private Methods

      void BuildFromXml(XElement fragment)
      {
         // Keys come from attribute.Name.ToString(), so a namespaced attribute becomes a
         // "{namespace}local" key. The implicit XName conversion in BuildXml turns that key back
         // into the same namespaced attribute. Add never meets a duplicate, since an element
         // cannot repeat an attribute name.
         Params = new Dictionary<string, string>();
         Name = (string) fragment.Attribute(NAME_ATTRIBUTE);
         XmlVersion = (int?)fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

         foreach (var attribute in fragment.Attributes())
         {
            var key = attribute.Name.ToString();
            if(key == NAME_ATTRIBUTE)
               continue;

            Params.Add(key, attribute.Value);
         }
      }

      /// <summary>
      /// The default constructor leaves Params null, so Params must be assigned before ToXml, or
      /// Select throws ArgumentNullException.
      /// </summary>
      XElement BuildXml()
      {
         var element = new XElement(CHECK_ELEMENT, 
                                    Name != null && !Params.ContainsKey(NAME_ATTRIBUTE) ? new XAttribute(NAME_ATTRIBUTE, Name) : null,
                                    Params.Select(p => new XAttribute(p.Key, p.Value)));
         return element;
      } 

      #endregion
   }
}
