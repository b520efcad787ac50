/*
 * Small conversions between XML forms: wrapping a document in a Metadata root, and moving elements
 * between LINQ to XML and the XmlDocument DOM.
 */
using System.Xml;
using System.Xml.Linq;

namespace Utilities
{
    public static class XmlHelper
    {
        public static string EnsureMetadataRoot(string superXmlString)
        {
            if (string.IsNullOrWhiteSpace(superXmlString))
            {
                return superXmlString;
            }

            // Parse throws on malformed input. Only null, empty or whitespace strings pass through
            // unparsed, and the Metadata check is case-sensitive.
            var superXDoc = XDocument.Parse(superXmlString);
            if (superXDoc.Root != null && superXDoc.Root.Name.LocalName == "Metadata") // Wenn die Wurzel schon "Metadata" ist, dann fertig
            {
                return superXmlString;
            }

            var originalRoot = superXDoc.Root; // Original-Root sichern
            if (originalRoot == null)
            {
                return superXmlString;
            }

            // Passing an element that already has a parent to the XElement constructor copies it,
            // so the new document holds a clone. ToString re-serializes with indentation, so
            // <Object Id="A"/> comes back on its own indented line inside Metadata.
            var newDoc = new XDocument(
                new XDeclaration("1.0", "utf-16", "yes"),
                new XElement("Metadata", originalRoot) // Root in <Metadata> eingepackt
            );

            return newDoc.ToString();
        }
        public static XmlElement ToXmlElement(XElement xElement)
        {
            // The returned element belongs to a new XmlDocument created here, so adding it to
            // another document requires ImportNode.
            XmlDocument xmlDoc = new XmlDocument();
            using (var xmlReader = xElement.CreateReader())
            {
                xmlDoc.Load(xmlReader);
            }
            return xmlDoc.DocumentElement;
        }

        public static XElement ToXElement(XmlElement xmlElement)
        {
            using (var nodeReader = new XmlNodeReader(xmlElement))
            {
                return XElement.Load(nodeReader);
            }
        }
    }
}
