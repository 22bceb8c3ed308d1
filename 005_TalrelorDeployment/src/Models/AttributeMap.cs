/*
 * Dictionary of string keys to string values that writes itself as a flat run of Attr elements,
 * each carrying its key in a key attribute and its value as text, and reads that same shape back.
 * ReadXml and WriteXml both go through an XmlSerializer for the nested FCStringAttribute type.
 * WriteXml writes only the Attr children, so the caller supplies the enclosing element.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Talrelor.Deployment.Models
{
    [DataContract]
    [XmlRoot(ElementName = "Attributes", Namespace = "urn:www.talrelor.com/deployment")]
    public class AttributeMap : Dictionary<string, string>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var serializer = new XmlSerializer(typeof(FCStringAttribute));

            // This is captured before Read because Read moves past the start tag. An empty
            // <Attributes/> has no end tag, so ReadEndElement must then be skipped.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Every child must be an Attr element. Add throws on a key that has already been
                // read.
                var inst = (FCStringAttribute) serializer.Deserialize(reader);
                Add(inst.Key, inst.Value);
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var serializer = new XmlSerializer(typeof(FCStringAttribute));
            foreach (KeyValuePair<string, string> pair in this)
            {
                var inst = new FCStringAttribute(pair.Key, pair.Value);
                serializer.Serialize(writer, inst);
            }
        }

        [XmlRoot(ElementName = "Attr", Namespace = "urn:www.talrelor.com/deployment")]
        public class FCStringAttribute
        {
            public FCStringAttribute()
            {
            }
            public FCStringAttribute(string key, string value)
            {
                Key = key;
                Value = value;
            }

            [XmlAttribute("key")]
            public string Key { get; set; }

            [XmlText]
            public string Value { get; set; }
        }


        /// <summary>
        /// If either operand is null, the other instance itself is returned, not a copy. Otherwise
        /// a new map gets a's pairs and then b's, so for a {x:1,y:2} and b {y:3} the result is
        /// {x:1,y:3}.
        /// </summary>
        public static AttributeMap operator +(AttributeMap a, AttributeMap b)
        {
            if (a == null && b == null)
                return null;

            if (a == null)
                return b;

            if (b == null)
                return a;

            var m = new AttributeMap();
            foreach (var kvp in a) //copy a over.
                m[kvp.Key] = kvp.Value;
            foreach (var kvp in b) //override with b.
                m[kvp.Key] = kvp.Value;
            return m;
        }

    }
}
