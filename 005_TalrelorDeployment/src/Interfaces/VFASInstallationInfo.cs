/*
 * Records where a device is and which items are installed on it, and maps that to an
 * ASInstallationInfo element. Items are keyed by install name, and each Tuple holds the display
 * name in Item1 and the version in Item2. In XML each entry becomes an installedItem element with
 * three attributes, inside installedItemsTable. ToXml and ToString both serialize through
 * BuildXml, while FromXml parses text and replaces the table on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Talrelor.Deployment.Interfaces
{
   ///<summary>
   /// Class to encapsulate the ASInstallationInfo Object
   ///</summary>
   public class VFASInstallationInfo
   {
      #region Constructors
      /// <summary>
      /// Needs no table setup of its own, because BuildFromXml always assigns InstalledItemsTable,
      /// and assigns an empty dictionary when the XML has no table.
      /// </summary>
      public VFASInstallationInfo(XElement xml)
      {
         BuildFromXml(xml);
      }

      public VFASInstallationInfo()
      {
         XmlVersion = XmlObjectVersion;
         InstalledItemsTable = new Dictionary<string, Tuple<string, string>>();
      }

      #endregion

      #region Private Fields
      private const int XmlObjectVersion = 1;

      readonly XName ASINSTALLATIONINFO_ELEMENT = Constants.DeploymentXmlNamespace + "ASInstallationInfo";
      readonly XName DEVICELOCATION_ELEMENT = Constants.DeploymentXmlNamespace + "deviceLocation";
      readonly XName TABLE_ELEMENT = Constants.DeploymentXmlNamespace + "installedItemsTable";
      readonly XName INSTALLEDITEM_ELEMENT = Constants.DeploymentXmlNamespace + "installedItem";
      /// <summary>
      /// Unlike the elements, these attribute names carry no namespace, so they are written and
      /// read as plain unprefixed attributes.
      /// </summary>
      readonly XName INSTALLNAME_ATTRIBUTE = "installName";
      readonly XName INSTALLNAMEDISPLAY_ATTRIBUTE = "installNameDisplay";
      readonly XName INSTALLVERSION_ATTRIBUTE = "installVersion";

      #endregion

      #region Private Properties
      private int XmlVersion { get; set; }


      #endregion

      #region Public Properties

      public Dictionary<string, Tuple<string, string>> InstalledItemsTable { get; set; }

      public string DeviceLocation { get; set; }

      #endregion

      #region Private Methods

      private void BuildFromXml(XElement fragment)
      {
         XmlVersion = (int?) fragment.Attribute(Constants.DeploymentObjectXmlVersion) ?? XmlObjectVersion;
         
         DeviceLocation = (string) fragment.Element(DEVICELOCATION_ELEMENT);

         var tableElements = fragment.Element(TABLE_ELEMENT);
         var dict = new Dictionary<string, Tuple<string, string>>();
         if(tableElements != null)
         {
            // Every child of the table is read whatever its element name. Each child must carry
            // all three attributes, or .Value throws NullReferenceException. A repeated
            // installName makes Add throw ArgumentException.
            foreach (var element in tableElements.Elements())
            {
               var installName = element.Attribute(INSTALLNAME_ATTRIBUTE).Value;
               var displayName = element.Attribute(INSTALLNAMEDISPLAY_ATTRIBUTE).Value;
               var installVersion = element.Attribute(INSTALLVERSION_ATTRIBUTE).Value;

               dict.Add(installName, new Tuple<string, string>(displayName, installVersion));
            } 
         }
         InstalledItemsTable = dict;
      }

      private XElement BuildXml()
      {
         var element = new XElement(ASINSTALLATIONINFO_ELEMENT,
                                    new XAttribute(Constants.DeploymentObjectXmlVersion, XmlVersion),
                                   new XElement(DEVICELOCATION_ELEMENT, DeviceLocation),
                                   GenerateInstalledItemsTable());

         return element;
      }

      /// <summary>
      /// Requires InstalledItemsTable to be non-null. Null tuple parts are written as "", so an
      /// entry "app" -&gt; ("App", null) is written with installVersion="" and reads back as
      /// ("App", "").
      /// </summary>
      XElement GenerateInstalledItemsTable()
      {
         var tableElement = new XElement(TABLE_ELEMENT);
         foreach (var item in InstalledItemsTable)
         {
            var element = new XElement(INSTALLEDITEM_ELEMENT,
                                       new XAttribute(INSTALLNAME_ATTRIBUTE, item.Key),
                                       new XAttribute(INSTALLNAMEDISPLAY_ATTRIBUTE, item.Value.Item1 == null ? string.Empty : item.Value.Item1),
                                       new XAttribute(INSTALLVERSION_ATTRIBUTE, item.Value.Item2 == null ? string.Empty : item.Value.Item2));
            tableElement.Add(element);
         }

         return tableElement;
      }

      #endregion

      #region Public Methods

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
      #endregion
   }

}
