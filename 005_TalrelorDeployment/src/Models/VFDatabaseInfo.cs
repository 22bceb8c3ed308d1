/*
 * Describes a database (name, type, version, locality, Oracle version and storage location) and
 * maps it to a dbInfo element. The name is stored as an attribute and the other values as child
 * elements. DbTypeDisplay is computed from DbType and Constants.SubstitutionList on every read
 * rather than stored, so it is written out but never read back. ToXml and ToString serialize
 * through BuildXml, and FromXml parses text and fills the same instance through BuildFromXml.
 */
using System;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;

namespace Talrelor.Deployment.Models
{
   public class VFDatabaseInfo
   {
      #region Private Fields

      readonly XName DBINFO_ELEMENT = Constants.DeploymentXmlNamespace + "dbInfo";
      readonly XName DBNAME_ATTRIBUTE = "name";
      readonly XName DBTYPE_ELEMENT = Constants.DeploymentXmlNamespace + "dbType";
      readonly XName DBTYPEDISPLAY_ELEMENT = Constants.DeploymentXmlNamespace + "dbTypeDisplay";
      readonly XName DBVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "dbVersion";
      readonly XName ISLOCAL_ELEMENT = Constants.DeploymentXmlNamespace + "isLocal";
      readonly XName ORACLEVERSION_ELEMENT = Constants.DeploymentXmlNamespace + "oracleVersion";
      readonly XName STORAGELOCATION_ELEMENT = Constants.DeploymentXmlNamespace + "storageLocation";
      const int XmlObjectVersion = 1;
      #endregion

      #region Constructor

      public VFDatabaseInfo()
      {
         XmlVersion = XmlObjectVersion;
      }


      public VFDatabaseInfo(XElement fragment)
      {
         BuildFromXml(fragment);
      }
      #endregion

      #region Private Properties

      private int XmlVersion { get; set; }

      #endregion

      #region Public Properties

      public string DbName { get; set; }

      public string DbType { get; set; }

      /// <summary>
      /// Returns the value of the first SubstitutionList pair whose key equals DbType, ignoring
      /// case. With no match, no list or a null DbType, it returns DbType unchanged. For example,
      /// if the list mapped "x" to "Display X", a DbType of "X" would display as "Display X".
      /// </summary>
      public string DbTypeDisplay
      {
         get
         {
            if(DbType != null && Constants.SubstitutionList != null)
               foreach (var keyValuePair in Constants.SubstitutionList)
               {
                  if(DbType.Equals(keyValuePair.Key, StringComparison.InvariantCultureIgnoreCase))
                     return keyValuePair.Value;
               }
            return DbType;
         }
      }

      public string DbVersion { get; set; }

      public bool IsLocal { get; set; }

      public string OracleVersion { get; set; }

      public string StorageLocation { get; set; }

      #endregion

      #region Private Methods

      private void BuildFromXml(XElement parentNode)
      {
         // Reads the given node when it is itself a dbInfo element, otherwise its dbInfo child.
         // Without either, fragment is null and the next line throws NullReferenceException.
         XElement fragment = parentNode.Name == DBINFO_ELEMENT ? parentNode : parentNode.Element(DBINFO_ELEMENT);
         XmlVersion = (int?) fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;

         DbName = (string) fragment.Attribute(DBNAME_ATTRIBUTE);

         DbType = (string) fragment.Element(DBTYPE_ELEMENT);

         DbVersion = (string) fragment.Element(DBVERSION_ELEMENT);

         // A missing isLocal element means local. Text that is not an XML boolean such as "true",
         // "false", "1" or "0" throws FormatException.
         IsLocal = (bool?) fragment.Element(ISLOCAL_ELEMENT) ?? true;

         OracleVersion = (string) fragment.Element(ORACLEVERSION_ELEMENT);

         StorageLocation = (string) fragment.Element(STORAGELOCATION_ELEMENT);

      }

      private XElement BuildXml()
      {
         // IsLocal is written as "true" or "false". DbName is written as "" when null, so a null
         // name reads back as "".
         var element = new XElement(DBINFO_ELEMENT,
                                    new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                                    new XAttribute(DBNAME_ATTRIBUTE, DbName ?? ""),
                                    new XElement(DBTYPE_ELEMENT, DbType),
                                    new XElement(DBTYPEDISPLAY_ELEMENT, DbTypeDisplay),
                                    new XElement(DBVERSION_ELEMENT, DbVersion),
                                    new XElement(ISLOCAL_ELEMENT, IsLocal),
                                    new XElement(ORACLEVERSION_ELEMENT, OracleVersion),
                                    new XElement(STORAGELOCATION_ELEMENT, StorageLocation));

         return element;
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
