/*
 * Pretty-prints XML with a two-space indent and no XML declaration. The string overload first
 * parses with DTDs ignored, no resolver and character checking off. Both overloads log any parse
 * or write failure through LogHelper.Debug and return the input text unchanged rather than
 * throwing.
 */
using System.Text;
using System.Xml;
using Utilities.Logging;

namespace Utilities
{
    public class XmlFormatter
    {
        private XmlTransformation _xmlt = new XmlTransformation();

        public XmlFormatter() { }

        public string DoFormat(string xmlString)
        {
            try
            {
                // XmlDocument korrekt laden
                XmlDocument xmlDoc = LoadXmlWithoutResolvingEntities(xmlString);

                // Formatiertes XML erstellen
                string formattedXml = FormatXmlDocument(xmlDoc);

                return formattedXml;
            }
            catch (Exception ex)
            {
                LogHelper.Debug("Fehler beim Formatieren: " + ex.Message);

                return xmlString;
            }
        }

        public string DoFormat(XmlDocument xmlDoc)
        {
            try
            {
                // Formatiertes XML erstellen
                string formattedXml = FormatXmlDocument(xmlDoc);

                return formattedXml;
            }
            catch (Exception ex)
            {
                LogHelper.Debug("Fehler beim Formatieren: " + ex.Message);

                return xmlDoc.OuterXml;
            }
        }

        /// <summary>
        /// Reading through an XmlReader is what applies these settings; XmlDocument.LoadXml would
        /// use its own defaults.
        /// </summary>
        private XmlDocument LoadXmlWithoutResolvingEntities(string xmlString)
        {
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore, // DTD ignorieren
                XmlResolver = null, // Keine externen Ressourcen auflösen
                CheckCharacters = false // Keine strikte Zeichenüberprüfung
            };

            using (StringReader stringReader = new StringReader(xmlString))
            using (XmlReader reader = XmlReader.Create(stringReader, settings))
            {
                // PreserveWhitespace keeps every whitespace node at load time; FormatXmlDocument
                // decides later which of them to drop.
                XmlDocument xmlDoc = new XmlDocument
                {
                    PreserveWhitespace = true // Originalstruktur beibehalten
                };
                xmlDoc.Load(reader);

                return xmlDoc;
            }
        }

        private string FormatXmlDocument(XmlDocument xmlDoc)
        {
            // Works on a reparsed copy of OuterXml, so the caller's document is not changed by the
            // removal below. The selected nodes are copied into a list first, so deleting them
            // does not disturb the enumeration. Only Whitespace nodes are removed;
            // SignificantWhitespace, as under xml:space="preserve", is kept.
            XmlDocument xmlDocument = new XmlDocument { PreserveWhitespace = true };
            xmlDocument.LoadXml(xmlDoc.OuterXml);
            // Whitespace between elements is dropped so that the writer indents anew; whitespace
            // that is an element's only content, as in <xsl:text> </xsl:text>, stays.
            foreach (XmlNode whitespace in xmlDocument.SelectNodes("//*[*]/text()[normalize-space()='']")!.Cast<XmlNode>().ToList())
                if (whitespace.NodeType == XmlNodeType.Whitespace) whitespace.ParentNode!.RemoveChild(whitespace);
            StringBuilder stringBuilder = new StringBuilder();
            // NewLineHandling.Replace also rewrites line breaks inside text content to
            // Environment.NewLine.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ", // 2 Leerzeichen für Einrückung
                NewLineChars = Environment.NewLine, // Einheitliche Zeilenumbrüche
                NewLineHandling = NewLineHandling.Replace,
                Encoding = System.Text.Encoding.UTF8, // Standard-Encoding sicherstellen
                OmitXmlDeclaration = true // XML-Deklaration nicht speichern
            };

            using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, settings))
            {
                xmlDocument.Save(xmlWriter); // Schreibe das XmlDocument in den StringBuilder
            }
            return stringBuilder.ToString();
        }
    }
}
