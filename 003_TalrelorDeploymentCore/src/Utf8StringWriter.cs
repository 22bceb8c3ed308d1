/*
 * A StringWriter that reports UTF-8 instead of UTF-16, so an XmlWriter over it declares UTF-8.
 */
using System.Text;
using System.IO;

namespace Talrelor.Deployment.Core
{
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
