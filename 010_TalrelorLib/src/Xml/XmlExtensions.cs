/*
 * Converts between XmlDocument and XDocument by streaming one through a reader into the other. It
 * also keeps a static table from prefixes to namespace URIs, from which namespace managers,
 * writers and navigators are filled. The table is built once in the static constructor and only
 * read afterwards, so every call sees the same prefixes. Two prefixes share the Core URI, which
 * matters when looking a prefix up by URI.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Collections.Specialized;

namespace Talrelor.Lib.Xml
{
    /// <summary>
    /// Extension methods for <see cref="System.Xml.XmlDocument"/> and <see cref="System.Xml.Linq.XDocument"/>.
    /// </summary>
    public static class XmlDocumentExtensions
    {
        /// <summary>
        /// Converts an <see cref="XDocument"/> to an <see cref="XmlDocument"/>.
        /// </summary>
        /// <param name="xDocument">
        /// The <see cref="XDocument"/> instance to convert.
        /// </param>
        /// <returns>
        /// An <see cref="XmlDocument"/> being the converted instance of <paramref name="xDocument"/>.
        /// </returns>
        public static XmlDocument ToXmlDocument(this XDocument xDocument)
        {
            // The reader from CreateReader feeds Load, and the using block disposes the reader
            // once loading is done.
            var xmlDocument = new XmlDocument();

            using (var reader = xDocument.CreateReader())
            {
                xmlDocument.Load(reader);
            }

            return xmlDocument;
        }

        /// <summary>
        /// Converts an <see cref="XmlDocument"/> to an <see cref="XDocument"/>.
        /// </summary>
        /// <param name="xmlDocument">
        /// The <see cref="XmlDocument"/> instance to convert.
        /// </param>
        /// <returns>
        /// An <see cref="XDocument"/> being the converted instance of <paramref name="xmlDocument"/>.
        /// </returns>
        public static XDocument ToXDocument(this XmlDocument xmlDocument)
        {
            using (var xmlNodeReader = new XmlNodeReader(xmlDocument))
            {
                // MoveToContent skips any declaration, comments and processing instructions before
                // the root element, so they are not carried into the new XDocument.
                xmlNodeReader.MoveToContent();
                return XDocument.Load(xmlNodeReader);
            }
        }
    }

    /// <summary>
    /// Class responsible for managing URNs (namespaces) in Talrelor XML documents.
    /// </summary>
    public static class SelralinNamespaces
    {
        // Statics
        // ====================================================================

        /// <summary>
        /// Namespace for the Core XML elements.
        /// </summary>
        public const String Core = "urn:www.talrelor.com/Core";

        /// <summary>
        /// Namespace for the Security XML elements.
        /// </summary>
        public const String Security = "urn:www.talrelor.com/Security";

        // Members
        // ====================================================================

        private static HybridDictionary namespaces;

        // Constructors
        // ====================================================================

        static SelralinNamespaces()
        {
            // Add throws on a duplicate key, so each prefix may appear only once. URIs may repeat:
            // cor and wc both map to Core.
            namespaces = new HybridDictionary();
            namespaces.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            namespaces.Add("cor", Core);
            namespaces.Add("sec", Security);
            namespaces.Add("wi", "urn:www.talrelor.com/Instruments");
            namespaces.Add("wp", "urn:www.talrelor.com/Processing");
            namespaces.Add("wr", "urn:www.talrelor.com/Reporting");
            namespaces.Add("wc", Core);
            namespaces.Add("pro", "urn:www.talrelor.com/pro");
            namespaces.Add("udf", "urn:www.talrelor.com/udf");
        }

        // Methods
        // ====================================================================

        /// <summary>
        /// Creates a new instance of an <see cref="XmlNamespaceManager"/> with all namespaces
        /// registered.
        /// </summary>
        /// <returns>
        /// The created <see cref="XmlNamespaceManager"/> instance.
        /// </returns>
        public static XmlNamespaceManager GetManager()
        {
            return GetManager(new NameTable());
        }

        /// <summary>
        /// Creates a new instance of an XmlNamespaceManager with all namespaces registered.
        /// </summary>
        /// <param name="names">
        /// A table containing string constants for efficient work of the created namespace
        /// manager instance.
        /// </param>
        /// <returns>
        /// The created <see cref="XmlNamespaceManager"/> instance.
        /// </returns>
        public static XmlNamespaceManager GetManager(XmlNameTable names)
        {
            // Every table entry is registered on the given name table. Passing the document's own
            // NameTable lets the manager share its string table.
            var manager = new XmlNamespaceManager(names);
            var enumerator = namespaces.GetEnumerator();

            while (enumerator.MoveNext())
            {
                manager.AddNamespace((String)enumerator.Key, (String)enumerator.Value);
            }

            return manager;
        }

        /// <summary>
        /// Retrieves a namespace URI associated with a prefix such as in the context of a document.
        /// </summary>
        /// <param name="prefix">
        /// The prefix to resolve into a namespace URI.
        /// </param>
        /// <returns>
        /// The URI associated with the prefix if found, otherwise NULL.
        /// </returns>
        public static String GetNamespace(String prefix)
        {
            // The indexer returns null for an unknown prefix.
            return (String)namespaces[prefix];
        }

        /// <summary>
        /// Retrieves the prefix associated with a namespace URI that is in the current scope.
        /// </summary>
        /// <param name="namespaceURI">
        /// The namespace URI to match to a prefix.
        /// </param>
        /// <returns>
        /// The prefix associated with the namespace if found, otherwise NULL.
        /// </returns>
        public static String GetPrefix(String namespaceURI)
        {
            // The scan stops at the first matching URI. Because cor and wc share the Core URI,
            // which one is returned depends on the dictionary's enumeration order. A null URI
            // throws NullReferenceException at the Equals call.
            var enumerator = namespaces.GetEnumerator();
            String namespacePrefix = null;

            while (enumerator.MoveNext() && (namespacePrefix == null))
            {
                if (namespaceURI.Equals((String)enumerator.Value))
                {
                    namespacePrefix = (String)enumerator.Key;
                }
            }

            return namespacePrefix;
        }

        /// <summary>
        /// Writes all Talrelor ratified XML namespaces to an instance of an <see cref="XmlWriter"/>.
        /// </summary>
        /// <param name="writer">
        /// The XmlWriter to write the Talrelor namespaces to.
        /// </param>
        public static void DeclareNamespaces(XmlWriter writer)
        {
            var enumerator = namespaces.GetEnumerator();

            while (enumerator.MoveNext())
            {
                // This writes one xmlns:prefix attribute per entry. The writer must be inside an
                // element's start tag when it is called.
                writer.WriteAttributeString("xmlns", (String)enumerator.Key, null, (String)enumerator.Value);
            }
        }

        /// <summary>
        /// Adds all Talrelor ratified XML namespaces to an instance of an XPathNavigator.
        /// </summary>
        /// <param name="navigator">
        /// The XPathNavigator to write the Talrelor namespaces to.
        /// </param>
        public static void DeclareNamespaces(XPathNavigator navigator)
        {
            var enumerator = namespaces.GetEnumerator();

            while (enumerator.MoveNext())
            {
                // Each declaration is tried on its own, so a prefix already present on the element
                // does not stop the others from being added.
                try
                {
                    navigator.CreateAttribute("xmlns", (String)enumerator.Key, null, (String)enumerator.Value);
                }
                catch (XmlException error)
                {
                    // Occurs when trying to add a duplicate namespace
                    if (!error.Message.Contains("duplicate"))
                        throw;
                }
            }
        }
    }
}
