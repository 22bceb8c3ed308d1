/*
 * Wraps an XPathNavigator that rests on one element and reads, tests or writes its child elements
 * and attributes by name. It also holds static helpers that turn objects into XML strings and
 * back. Every instance method moves the shared navigator down to the named child or attribute,
 * acts, and moves back up, so each call starts from the same element. A caller that moves
 * Navigator changes what later calls see. Child elements are matched in NamespaceURI and
 * attributes always in no namespace, and the XmlSerializer paths retry a failed call up to three
 * times before rethrowing.
 */
namespace Talrelor.Lib.Xml
{
  using System;
  using System.IO;
  using System.Text;
  using System.Xml;
  using System.Runtime.Serialization;
  using System.Xml.Serialization;
  using System.Xml.XPath;
  using System.Collections.Generic;
  using System.Text.RegularExpressions;
  using System.Threading;
  using System.Globalization;
  using Talrelor.Lib;

  public class XmlAccessor
  {
    /// <summary>
    /// Shared cursor. Instance methods assume it rests on the element whose children they address,
    /// and they return it there when they succeed.
    /// </summary>
    private XPathNavigator nav;
    /// <summary>
    /// Namespace used for every child element lookup. The empty default matches only elements in no
    /// namespace.
    /// </summary>
    private string ns = string.Empty;

    public XmlAccessor(XPathNavigator navigator)
    {
      this.nav = navigator;
    }

    /// <summary>
    /// Create an XML Accessor straight from a string.
    /// </summary>
    /// <param name="xml">XML to accesss</param>
    /// <param name="canEdit">True to enable editing the xml</param>
    public XmlAccessor(string xml, bool canEdit)
    {
      // Editing needs a navigator from XmlDocument. The XPathDocument branch gives a read-only
      // navigator, on which Set and SetAttribute throw NotSupportedException. Null or empty xml
      // throws from LoadXml in this branch but gives a null navigator in the other.
      if (canEdit)
      {
        XmlDocument d = new XmlDocument();
        // With no resolver, external DTDs and entities are not fetched while loading.
        d.XmlResolver = null;
        d.LoadXml(xml);
        this.nav = d.CreateNavigator();
      }
      else
      {
        if (string.IsNullOrEmpty(xml))
          this.nav = null;
        else
        {
          using (StringReader br = new StringReader(xml))
          {
            XmlTextReader xr = new XmlTextReader(br);
            xr.XmlResolver = null;
            xr.EntityHandling = EntityHandling.ExpandEntities;
            XPathDocument xpd = new XPathDocument(xr);
            this.nav = xpd.CreateNavigator();
          }
        }
      }
      // Move to root element
      if (this.nav != null)
      {
        // Moves from the document root node to its first element child, the root element, so
        // child lookups start under it.
        this.nav.MoveToChild(XPathNodeType.Element);
      }
    }

    #region Properties

    /// <summary>
    /// The XML navigator used by this accessor
    /// </summary>
    public XPathNavigator Navigator
    {
      get { return this.nav; }
      set { this.nav = value; }
    }

    /// <summary>
    /// Named of namespace being used
    /// </summary>
    public string NamespaceURI
    {
      get { return this.ns; }
      set { this.ns = value; }
    }

    /// <summary>
    /// Default indexer method to get/set elements
    /// </summary>
    public string this[string elementName]
    {
      get
      {
        return this.GetAsString(elementName);
      }
      set
      {
        this.Set(elementName, value);
      }
    }
    #endregion

    #region Xml Serialization/Deserialization methods

    /// <summary>
    /// Deserialize an object from a serialized string.
    /// </summary>
    /// <typeparam name="T">Object Type</typeparam>
    /// <param name="serial">Serialized Object</param>
    /// <returns>Deserialized object</returns>
    public static T DeserializeDataContract<T>(string serial)
    {
      // No retry here, unlike DeserializeXml, so exceptions from ReadObject reach the caller
      // directly.
      T t = default(T);
      using (StringReader sr = new StringReader(serial))
      {
        XmlTextReader reader = new XmlTextReader(sr);
        reader.XmlResolver = null;
        DataContractSerializer serializer = new DataContractSerializer(typeof(T));
        t = (T)serializer.ReadObject(reader);
      }
      return t;
    }

    /// <summary>
    /// Deserializes an XML string to a typed object
    /// </summary>
    /// <param name="xml">String of XML</param>
    /// <typeparam name="T">Type to cast string to</typeparam>
    /// <returns>The T type object</returns>
    public static T DeserializeXml<T>(string xml)
      where T : class
    {
      object obj = default(T);
      // Three attempts in all. Pauses of 10, 50 and 250 ms follow the failed attempts, so a call
      // that always fails sleeps 310 ms before the last exception is rethrown. Only
      // InvalidOperationException, which XmlSerializer raises for content errors, is retried;
      // other exceptions escape at once.
      int retries = 3;
      int delay = 10;
      Exception e = null;

      do
      {
        XmlSerializer serializer = new XmlSerializer(typeof(T));

        try
        {
          // If a class implements IXmlSerializable and returns an empty string for the inner xml,
          // then deserializing throws an XmlException. So we do a check first for this condition.
          try
          {
            using (TextReader checker = new StringReader(xml))
            using (XmlReader xmlReader = XmlReader.Create(checker))
            {
              // Reads just the first node. An element such as <x xsi:nil="true"/> with the literal
              // xsi prefix makes the method return null without deserializing. If the first node
              // is an XML declaration, its attributes are checked instead and the test does not
              // fire.
              xmlReader.Read();
              string isNil = xmlReader.GetAttribute("xsi:nil");
              bool b = false;
              if ((isNil != null) && bool.TryParse(isNil, out b))
              {
                if (b && xmlReader.IsEmptyElement)
                {
                  // Looks like a null value.  We can't create one here though. We could create one using reflection but
                  // to do that, we would need to know if the type is a class (we could pass back a null) or a value
                  // type (in which case we would need a value that the caller/framework would understand to mean null).
                  return default(T);
                }
              }
            }
          }
          catch (System.Xml.XmlException xe)
          {
            // just throw a basic exception here to prevent the caller from blindly handling this exception.
            throw new InvalidOperationException("XmlAccessor null check error", xe);
          }

          using (TextReader reader = new StringReader(xml))
          using (XmlReader xmlReader = XmlReader.Create(reader))
          {
            obj = serializer.Deserialize(xmlReader);
          }
          e = null;
        }
        catch (InvalidOperationException ex)
        {
          // Also reached by the wrapped XmlException from the nil check, so malformed XML is
          // retried as well and finally surfaces as InvalidOperationException.
          e = ex;
          Thread.Sleep(delay);
          delay = delay * 5;
          retries--;
        }
      } while (e != null && retries > 0);

      if (e != null)
      {
        throw e;
      }

      // obj comes from a serializer built for typeof(T), so the cast changes only the static type.
      return obj as T;
    }

    /// <summary>
    /// Serialize an object using DataContractSerializer
    /// </summary>
    /// <typeparam name="T"></typeparam> 
    /// <param name="instance"></param>
    /// <returns></returns>
    public static string SerializeDataContract<T>(T instance)
    {
      StringBuilder sb = new StringBuilder();
      XmlWriterSettings s = new XmlWriterSettings();
      s.OmitXmlDeclaration = true;
      XmlWriter writer = XmlWriter.Create(new StringWriter(sb), s);
      DataContractSerializer serializer = new DataContractSerializer(typeof(T));
      serializer.WriteObject(writer, instance);
      // The writer is flushed and closed before the builder is read, so all buffered output is in
      // the result. No retry or culture change happens in this method.
      writer.Flush();
      writer.Close();
      return sb.ToString();
    }

    /// <summary>
    /// Serializes a typed object to an XmlString
    /// </summary>
    /// <param name="obj">The object to serialize</param>
    /// <typeparam name="T">The object type. This determines the 
    /// namespace of the serialized object.</typeparam>
    /// <returns>Xml String</returns>
    public static string SerializeXml<T>(T instance)
      where T : class
    {
      XmlSerializer serializer = new XmlSerializer(typeof(T));
      // Force the invariant NaN symbol so we can have a consistent representation.
      NumberFormatInfo numFormat = NumberFormatInfo.CurrentInfo.Clone() as NumberFormatInfo;
      // Only NaN changes: the clone keeps every other number setting of the current culture and
      // takes the invariant NaN symbol.
      numFormat.NaNSymbol = NumberFormatInfo.InvariantInfo.NaNSymbol;
      CultureInfo saveCulture = CultureInfo.CurrentCulture;
      CultureInfo cultureInfo = CultureInfo.CurrentCulture.Clone() as CultureInfo;
      cultureInfo.NumberFormat = numFormat;
      // The altered culture stays on the thread for every attempt and is put back after the loop.
      Thread.CurrentThread.CurrentCulture = cultureInfo;

      XmlWriterSettings s = new XmlWriterSettings();
      s.OmitXmlDeclaration = true;
      StringBuilder sb = new StringBuilder();
      // Same schedule as DeserializeXml: three attempts with 10, 50 and 250 ms pauses, retrying
      // only InvalidOperationException.
      int retries = 3;
      int delay = 10;
      Exception e = null;

      do
      {
        sb.Length = 0;
        XmlWriter writer = XmlWriter.Create(sb, s);
        if (writer != null)
        {

          try
          {
            serializer.Serialize(writer, instance);
            e = null;
          }
          catch (InvalidOperationException ex)
          {
            e = ex;
            Thread.Sleep(delay);
            delay = delay * 5;
            retries--;
          }
          // Flush and close run after success and failure alike, so each attempt releases its
          // writer.
          writer.Flush();
          writer.Close();
          writer = null;
        }
      } while (e != null && retries > 0);

      Thread.CurrentThread.CurrentCulture = saveCulture;

      if (e != null)
      {
        throw e;
      }

      return sb.ToString();
    }

    /// <summary>
    /// Static method to return a string w/ the leading/trailing whitespace and the
    /// whitespace between closing/opening tags stripped.
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    public static string StripWhitespace(string xml)
    {
      // Trims whitespace at both ends of the whole string.
      string s = Regex.Replace(xml, @"(^\s*)|(\s*$)", "");
      // Removes any whitespace between '>' and the next '<', so " <a>\n  <b/> </a>\n" becomes
      // "<a><b/></a>". This also empties whitespace-only text such as <s> </s>.
      s = Regex.Replace(s, @">\s*<", "><");
      return s;
    }

    #endregion

    #region Public Methods

    public void DeleteEmptyElements()
    {
      if (!this.nav.MoveToFirstChild())
        return;  //Nothing to delete!
      bool movenext = true;
      while (movenext)
      {
        // Get inner xml to see if it is empty
        if (nav.InnerXml.Length == 0)
        {
          // XPathNavigator.DeleteSelf() moves to the parent, so the element cannot be deleted here.
          throw new NotImplementedException("Microsoft screwed up DeleteSelf() -- it always moves to parent");
        }
        movenext = this.nav.MoveToNext(XPathNodeType.Element);
        if (!movenext)
          this.nav.MoveToParent();
      }
    }

    /// <summary>
    /// Specify the element name to verify existence, or specify its attributeName to verify
    /// an attribute of the provided elementName.
    /// </summary>
    /// <param name="elementName"></param>
    /// <returns></returns>
    public bool Exists(string elementName)
    {
      // Succeeds only for a direct child in NamespaceURI. The navigator moves back only when it
      // actually moved.
      bool exists = this.nav.MoveToChild(elementName, this.ns);
      if (exists)
      {
        this.nav.MoveToParent();
      }
      return exists;
    }

    /// <summary>
    /// Specify an attribute on the top element exists.
    /// </summary>
    /// <param name="attributeName">Att name</param>
    /// <returns>Exists</returns>
    public bool ExistsAttribute(string attributeName)
    {
      // Looks on the current element only, in no namespace. From an attribute, MoveToParent
      // returns to its owner element.
      bool exists = this.nav.MoveToAttribute(attributeName, "");
      if (exists)
      {
        this.nav.MoveToParent();
      }
      return exists;
    }

    /// <summary>
    /// Verify existence of an attribute for the specified element.
    /// </summary>
    /// <param name="elementName">Element name</param>
    /// <param name="attributeName">Att name</param>
    /// <returns>Exists</returns>
    public bool ExistsAttribute(string elementName, string attributeName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        return false;
      bool exists = this.nav.MoveToAttribute(attributeName, "");
      if (exists)
      {
        this.nav.MoveToParent();
      }
      // When the attribute is missing, the navigator is still on the child, so this single step up
      // restores the starting element.
      this.nav.MoveToParent();
      return exists;
    }

    public bool GetAsBoolean(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // ValueAsBoolean accepts the XML Schema forms true, false, 1 and 0. Other text throws, and
      // the navigator is then left on the child.
      bool rtnval = this.nav.ValueAsBoolean;
      this.nav.MoveToParent();
      return rtnval;
    }

    public SelralinDateTime GetAsSelralinDateTime(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // The element's full string value goes to SelralinDateTime.FromString, which decides the accepted
      // format.
      SelralinDateTime rtnval = SelralinDateTime.FromString(this.nav.Value);
      this.nav.MoveToParent();
      return rtnval;
    }
    public double GetAsDouble(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // Conversion follows XML Schema lexical rules, so text such as INF or NaN parses regardless
      // of the current culture.
      double rtnval = this.nav.ValueAsDouble;
      this.nav.MoveToParent();
      return rtnval;
    }
    public int GetAsInt(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // Text outside the int range, such as 3000000000, fails to convert here, but GetAsLong
      // accepts it.
      int rtnval = this.nav.ValueAsInt;
      this.nav.MoveToParent();
      return rtnval;
    }
    public long GetAsLong(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      long rtnval = this.nav.ValueAsLong;
      this.nav.MoveToParent();
      return rtnval;
    }
    public string GetAsString(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // Value is the concatenated text of the element and all its descendants, so <n>a<b>c</b></n>
      // gives "ac".
      string rtnval = this.nav.Value;
      this.nav.MoveToParent();
      return rtnval;
    }
    public List<string> GetAsStrings(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      List<string> rtnval = new List<string>();
      // MoveToNext steps through the following siblings with the same name, so only direct
      // children are collected. When it fails, the navigator stays on the last match, and the
      // final MoveToParent returns to the starting element.
      do
      {
        rtnval.Add(this.nav.Value);
      } while (this.nav.MoveToNext(elementName, this.ns));
      this.nav.MoveToParent();
      return rtnval;
    }
    public string GetAsXml(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // InnerXml gives the child's content markup without its own start and end tags.
      string rtnval = this.nav.InnerXml;
      this.nav.MoveToParent();
      return rtnval;
    }
    public string GetAttributeAsString(string attributeName)
    {
      if (!this.nav.MoveToAttribute(attributeName, ""))
        throw new XmlException("No attribute named " + attributeName);
      string rtnval = this.nav.Value;
      this.nav.MoveToParent();
      return rtnval;
    }
    public string GetAttributeAsString(string elementName, string attributeName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      if (!this.nav.MoveToAttribute(attributeName, ""))
        throw new XmlException("No attribute named " + attributeName);
      string rtnval = this.nav.Value;
      // Two steps up: from the attribute to the child element, then from the child to the starting
      // element.
      this.nav.MoveToParent();
      this.nav.MoveToParent();
      return rtnval;
    }
    public string GetXsiType(string elementName)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // Looks for the type attribute in the namespace SelralinNamespaces gives for "xsi". Returns its
      // raw text with the prefix unresolved, such as "xsd:int".
      if (!this.nav.MoveToAttribute("type", SelralinNamespaces.GetNamespace("xsi")))
        throw new XmlException("No xsi:type in element " + elementName);
      string rtnval = this.nav.Value;
      this.nav.MoveToParent();
      this.nav.MoveToParent();
      return rtnval;
    }
    public void Set(string elementName, object value)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      // SetTypedValue turns value into the element's text and needs an editable navigator. A
      // read-only one, such as the string constructor builds when canEdit is false, throws
      // NotSupportedException.
      this.nav.SetTypedValue(value);
      this.nav.MoveToParent();
    }
    public void SetAttribute(string attributeName, object value)
    {
      if (!this.nav.MoveToAttribute(attributeName, ""))
        throw new XmlException("No attribute named " + attributeName);
      // Same edit rule as Set. The attribute must already exist, since none is created.
      this.nav.SetTypedValue(value);
      this.nav.MoveToParent();
    }
    public void SetAttribute(string elementName, string attributeName, object value)
    {
      if (!this.nav.MoveToChild(elementName, this.ns))
        throw new XmlException("No element named " + elementName);
      if (!this.nav.MoveToAttribute(attributeName, ""))
        throw new XmlException("No attribute named " + attributeName);
      this.nav.SetTypedValue(value);
      this.nav.MoveToParent();
      this.nav.MoveToParent();
    }
    #endregion
  }
}
