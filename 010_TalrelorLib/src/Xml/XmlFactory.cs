/*
 * Turns an exception into XML text for logging: one exception element per exception, holding its
 * type, message, source and stack trace, with the inner exception nested inside its outer one.
 */
namespace Talrelor.Lib.Xml
{
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// Builds XML representations of framework objects.
    /// </summary>
    public static class XmlFactory
    {
        /// <summary>
        /// Encodes the exception and its inner exceptions as an XML element.
        /// </summary>
        /// <param name="exception">The exception to encode; null gives an empty string.</param>
        /// <returns>The XML text of the exception element.</returns>
        public static string Encode(Exception exception)
        {
            return exception == null ? string.Empty : ToElement(exception).ToString();
        }

        private static XElement ToElement(Exception exception)
        {
            XElement element = new XElement("exception",
                new XAttribute("type", exception.GetType().FullName),
                new XElement("message", exception.Message ?? string.Empty),
                new XElement("source", exception.Source ?? string.Empty),
                new XElement("stackTrace", exception.StackTrace ?? string.Empty));

            if (exception.InnerException != null)
            {
                element.Add(new XElement("innerException", ToElement(exception.InnerException)));
            }
            return element;
        }
    }
}
