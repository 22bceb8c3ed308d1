/*
 * Reads typed values from child elements in document order through a forward-only XmlReader. Each
 * Read method first calls ReadToElement, which accepts the current node if it is already the named
 * element in NamespaceURI and otherwise scans forward through its siblings. The
 * ReadElementContentAs call then consumes that element. Elements must be requested in the order
 * they occur, because skipped ones can't be revisited.
 */
namespace Talrelor.Lib.Xml
{
  using System.Xml;
  using System.Xml.Serialization;

  /// <summary>
  /// Forward-only accessor that reads typed element values from an XmlReader.
  /// </summary>
  public class XmlReadAccessor
  {
    private XmlReader r;
    /// <summary>
    /// Starts null. Set it, to an empty string for unqualified names, before reading, because the
    /// reader's NamespaceURI is never null and the already-positioned check can't match a null.
    /// </summary>
    private string ns;

    public XmlReadAccessor(XmlReader reader)
    {
      this.r = reader;
    }

    #region Properties

    public XmlReader Reader
    {
      get { return this.r; }
      set { this.r = value; }
    }
    /// <summary>
    /// Named of namespace being used
    /// </summary>
    public string NamespaceURI
    {
      get { return this.ns; }
      set { this.ns = value; }
    }


    #endregion

    #region Public Methods
    /// <summary>
    /// Advances one and moves to content
    /// </summary>
    public void MoveDown()
    {
      // From a start tag this steps to the first child while skipping whitespace and comments, for
      // example from <row> to its first element.
      r.Read();
      r.MoveToContent();
    }

    /// <summary>
    /// This method moves to the next sibling of the same depth and name as the element name given.
    /// It assumes the linear scan is at least one element in.  When the calls are nested, this
    /// may need some refinement.  That is if you nest within acall to ReadToElement.
    /// </summary>
    /// <param name="elementName"></param>
    public bool ReadToElement(string elementName)
    {
      if ((r.NodeType == XmlNodeType.Element) && (r.NamespaceURI == ns)
          && (r.LocalName == elementName))
      {
        return true;
      }
      else
      {
        // If no sibling matches, the reader ends on the parent's end tag and false is returned.
        // The callers turn that into an XmlException.
        return r.ReadToNextSibling(elementName, ns);
      }
    }
    /// <summary>
    /// SOMETIMES you need to cat Skip(), ReadEndElement() and MoveToContent(),
    /// when you are scanning a LOT the last few items.  In particular ReadToNextSibling
    /// steps on strings so...
    /// </summary>
    public void SkipRest()
    {
      // Skips each remaining sibling whole up to the parent's end tag, consumes that tag, then
      // moves to the next content node after the parent.
      while (r.NodeType != XmlNodeType.EndElement)
      {
        r.Skip();
      }
      r.ReadEndElement();
      r.MoveToContent();
    }
    public bool ReadAsBoolean(string elementName)
    {
      if (!ReadToElement(elementName))
        throw new XmlException(string.Format("No element named {0}", elementName));
      // Each ReadElementContentAs call consumes the element through its end tag, which leaves the
      // reader on the next node.
      return r.ReadElementContentAsBoolean();
    }
    public SelralinDateTime ReadAsSelralinDateTime(string elementName)
    {
      if (!ReadToElement(elementName))
        throw new XmlException(string.Format("No element named {0}", elementName));
      return SelralinDateTime.FromString(r.ReadElementContentAsString());
    }
    public double ReadAsDouble(string elementName)
    {
      if (!ReadToElement(elementName))
        throw new XmlException(string.Format("No element named {0}", elementName));
      return r.ReadElementContentAsDouble();
    }
    public int ReadAsInt(string elementName)
    {
      if (!ReadToElement(elementName))
        throw new XmlException(string.Format("No element named {0}", elementName));
      return r.ReadElementContentAsInt();
    }
    public long ReadAsLong(string elementName)
    {
      if (!ReadToElement(elementName))
        throw new XmlException(string.Format("No element named {0}", elementName));
      return r.ReadElementContentAsLong();
    }
    public string ReadAsString(string elementName)
    {
      if (!ReadToElement(elementName))
        throw new XmlException(string.Format("No element named {0}", elementName));
      return r.ReadElementContentAsString();
    }

    #endregion
  }
}
