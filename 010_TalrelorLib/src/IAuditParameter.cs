/*
 * Contract for an audit parameter with a read-only string value and an XElement form of itself.
 */
namespace Talrelor.Lib
{
  using System.Xml.Linq;

  public interface IAuditParameter
  {
    string Value
    {
      get;
    }

    XElement GetXElement();
  }
}
