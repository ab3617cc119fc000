/*
 * Converts an XmlDocument to a LINQ to XML XDocument by reading its nodes through an
 * XmlNodeReader, using LoadOptions.None unless options are given.
 */
using System.Xml;
using System.Xml.Linq;

namespace Tools
{
    public static class XmlDocumentExtensions
    {
        public static XDocument ToXDocument(this XmlDocument document)
        {
            return ToXDocument(document, LoadOptions.None);
        }

        public static XDocument ToXDocument(this XmlDocument document, LoadOptions options)
        {
            using (XmlNodeReader reader = new XmlNodeReader(document))
            {
                return XDocument.Load(reader, options);
            }
        }
    }
}
