/*
 * Converts between an element's place in an XPath document and a pointer string of the form
 * xmlns(p=uri) xpointer(path). SelectSingleNode adds each declared prefix to the caller's
 * namespace manager and then evaluates the path. GetPointer walks from an element up to the root
 * to build such a path.
 */
namespace Talrelor.Lib.Xml
{
  using System;
  using System.Text;
  using System.Xml;
  using System.Xml.XPath;
  using System.Collections.Generic;

  public static class XPointer
  {
    /// <summary>
    /// Restricted implementation of xpointer spec that supports:
    /// xmlns(foo=http://foo) SPACE foo:nav/bar  
    /// Namespace resolution is mandatory because we don't have (nor do we want to write)
    /// an adapaer class from XmlNamespaceManager to IXmlNamespaceResolver
    /// 
    /// Using RelaxNG I define the following grammar for the pointer:
    /// 
    /// (xmlns( name = [uri] ) .space)* xpointer( xpath [.space xpath]* )
    /// </summary>
    /// <param name="navigator"></param>
    /// <param name="pointer"></param>
    /// <param name="manager"></param>
    /// <returns></returns>
    public static XPathNavigator SelectSingleNode(XPathNavigator navigator, string pointer,
        XmlNamespaceManager manager)
    {
      // here() becomes the context node, so it resolves against the navigator passed in.
      pointer = pointer.Replace("here()", ".");
      int start = 0;
      int end = 0;
      while ((start = pointer.IndexOf("xmlns(", start)) > -1)
      {
        end = pointer.IndexOf(')', start);
        string nsdef = pointer.Substring(start + 6, (end - (start + 6)));
        // A URI containing '=' splits into more than two parts and throws. Prefixes added to the
        // manager stay there after the call.
        string[] parts = nsdef.Split(new char[] { '=' });
        switch (parts.Length)
        {
          case 0: // Ignore this pass
            break;
          case 2:
            string ns = parts[0];
            string uri = parts[1];
            manager.AddNamespace(ns.Trim(), uri.Trim());
            break;
          default:
            throw new XmlException("Cannot resolve xmlns() specification " + nsdef);
        }
        // The next search starts at this ')', so declarations are read left to right.
        start = end;
      }
      start = end;
      start = pointer.IndexOf("xpointer(", start);
      // The expression ends at the last ')' after xpointer(. With no
      // xpointer( at all, start is -1 and this LastIndexOf throws ArgumentOutOfRangeException.
      end = pointer.LastIndexOf(')', pointer.Length - 1, pointer.Length - start);
      string xpath = pointer.Substring(start + 9, (end - (start + 9)));
      return navigator.SelectSingleNode(xpath.Trim(), manager);
    }

    public static string GetPointer(XPathNavigator navigator, bool withNamespaces)
    {
      if (withNamespaces)
        throw new NotImplementedException();
      if (!(navigator.NodeType == XPathNodeType.Element))
        throw new XmlException("Not positioned on an element");
      Stack<string> items = new Stack<string>();
      bool res;
      do
      {
        // An element with same-named siblings before it gets its position, as in c[2].
        int position = 1;
        XPathNavigator sibling = navigator.Clone();
        while (sibling.MoveToPrevious())
        {
          if (sibling.NodeType == XPathNodeType.Element && sibling.LocalName == navigator.LocalName && sibling.NamespaceURI == navigator.NamespaceURI)
            position++;
        }
        string index = position > 1 ? "[" + position + "]" : string.Empty;

        // This may not be completely right, but as we cannot discover the default namespace
        // we need to return it as "def:NodeName"
        if ((navigator.Prefix != null) && (navigator.Prefix.Length == 0) && (navigator.NamespaceURI.Length > 0))
        {
          items.Push("def:" + navigator.Name + index);
        }
        else
        {
          items.Push(navigator.Name + index);
        }

        // The loop leaves the navigator on the document root. On c in <r xmlns="u"><c/></r> the
        // result is xpointer(/def:r/def:c), and reading it back needs def mapped to u.
        res = (navigator.MoveToParent() && (navigator.NodeType == XPathNodeType.Element));
      } while (res);
      StringBuilder pt = new StringBuilder("xpointer(/");
      while (items.Count > 0)
      {
        pt.Append(items.Pop());
        if (items.Count > 0)
        {
          pt.Append("/");
        }
      }
      pt.Append(")");
      return pt.ToString();
    }
  }
}
