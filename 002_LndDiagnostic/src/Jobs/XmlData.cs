/*
 * Carries a whole XML element through two serialization paths. The XmlSerializer path uses ReadXml
 * and WriteXml. The binary ISerializable path stores the element as one unformatted string under
 * the key "data" and parses it again on load.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace LndDiagnostic.Jobs {
	[XmlRoot(ElementName = "xml", Namespace = Xml.JobsNamespace)]
	[Serializable]
	public sealed class XmlData : IXmlSerializable, ISerializable {
		public XmlData() {
		}

		public XmlData(XElement element) {
			Element = element;
		}

		/// <summary>
		/// Only the binary formatter calls this. A missing or malformed "data" string makes
		/// XElement.Parse throw.
		/// </summary>
		private XmlData(SerializationInfo info, StreamingContext context) {
			Element = XElement.Parse(info.GetString("data"));
		}

		public XElement Element { get; set; }

		public void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("data", Element.ToString(SaveOptions.DisableFormatting));
		}

		public XmlSchema GetSchema() {
			return null;
		}

		/// <summary>
		/// Read steps past the wrapping start element and MoveToContent skips whitespace, so
		/// ReadFrom gets the first real child element.
		/// </summary>
		public void ReadXml(System.Xml.XmlReader reader) {
			reader.Read();
			reader.MoveToContent();
			Element = (XElement)XNode.ReadFrom(reader);
		}

		public void WriteXml(System.Xml.XmlWriter writer) {
			Element.WriteTo(writer);
		}
	}
}
