/*
 * Builds display text from resource-backed XML presentation markup. GetPresentation fetches a
 * stored template by type name. TranslatePresentation copies markup node by node and replaces each
 * resID attribute with a res attribute holding the text Translator returns for it.
 */
namespace Talrelor.Lib.Xml
{
  using System.IO;
  using System.Xml;
  using Talrelor.Lib.Resources;

  public static class XmlPresentation
  {
    /// <summary>
    /// Give it a type.  It uses the type to look up the resource ID: TypeName_PRE.
    /// Primarily for Colmun Xml and Pump control Xml (2003-10-23)
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static string GetPresentation(string type, string assembly)
    {
      // The assembly value is passed as both Translator arguments. The key is the type plus
      // "_PRE", so "Column" looks up "Column_PRE".
      Translator translator = new Translator(assembly, assembly);
      string presentation = translator.GetString(type + "_PRE");
      // Null or empty results are returned unchanged; anything else is trimmed.
      return string.IsNullOrEmpty(presentation) ? presentation : presentation.Trim();
    }

    /// <summary>
    /// This version uses the current culture <c>CultureInfo.CurrentCulture</c>.
    /// </summary>
    /// <param name="presentation">xml presentation format that will be read. 
    /// Unknown or missing attributes will be ignored.</param>  
    /// <returns>Resultant text from presentation node or empty string if unknown type</returns>
    public static string TranslatePresentation(string presentation)
    {
      return TranslatePresentation(presentation, null);
    }

    /// <summary>
    /// Translate presentation using a culture name
    /// </summary>
    /// <param name="presentation">xml presentation format</param>
    /// <param name="cultureName">culture name</param>
    /// <returns>Resultant text from presentation node or empty string if unknown type</returns>
    public static string TranslatePresentation(string presentation, string cultureName)
    {
      XmlReader reader = XmlReader.Create(new StringReader(presentation));
      XmlWriterSettings s = new XmlWriterSettings();
      s.OmitXmlDeclaration = true;
      StringWriter result = new StringWriter();
      XmlWriter writer = XmlWriter.Create(result, s);

      if (cultureName != null)
      {
        // SetCulture is static and is not reset afterwards. A null culture name leaves
        // Translator's current culture in effect.
        Translator.SetCulture(cultureName);
      }
      Translator translator = new Translator();

      // Only elements, end tags, whitespace and text are copied. Comments, CDATA, processing
      // instructions and significant whitespace are dropped.
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
          case XmlNodeType.Element:
            writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
            for (int i = 0; i < reader.AttributeCount; ++i)
            {
              // A resID attribute keeps its prefix and namespace but is written as res with the
              // translated value. Every other attribute is copied unchanged.
              reader.MoveToAttribute(i);
              // we translate the 'resID' attribute into a 'res' attribute
              if (reader.LocalName == "resID")
              {
                string newName = translator.GetString(reader.Value);
                writer.WriteAttributeString(reader.Prefix, "res", reader.NamespaceURI, newName);
              }
              else
              {
                writer.WriteAttributeString(reader.Prefix, reader.LocalName, reader.NamespaceURI, reader.Value);
              }
            }
            // Returns from the last attribute to the element so IsEmptyElement reads correctly. An
            // empty element has no EndElement node, so it is closed here.
            reader.MoveToElement();
            if (reader.IsEmptyElement)
            {
              writer.WriteEndElement();
            }
            break;
          case XmlNodeType.EndElement:
            writer.WriteEndElement();
            break;
          case XmlNodeType.Whitespace:
            writer.WriteWhitespace(reader.Value);
            break;
          case XmlNodeType.Text:
            writer.WriteValue(reader.Value);
            break;
        } // end switch
      } // end while

      reader.Close();
      // Closing the writer flushes buffered output into the StringWriter before its text is read.
      writer.Close();

      return result.GetStringBuilder().ToString();
    }
  } // end XmlPresentation
}
