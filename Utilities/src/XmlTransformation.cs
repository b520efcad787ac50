/*
 * Runs XSLT over XML strings, evaluates XPath, and turns XML into lists of fragments, pairs of Id
 * and XML, or JSON. GetXmlDocument retries input that is not a single well-formed document inside
 * a synthetic root named by _mycustomroot. The list converters recognise that root by name and
 * treat each of its children as a separate item. Transform reports failures through its out
 * parameter. The XPath methods map XPath errors to an empty string and parse errors to
 * InvalidOperationException. FormatXmlString falls back to the unchanged input.
 */
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Utilities
{
    public class XmlTransformation
    {
        /// <summary>
        /// Wrapper element name used by GetXmlDocument. A document whose real root has this name is
        /// treated exactly like a wrapped list of fragments.
        /// </summary>
        private const string _mycustomroot = "mycustomroot";
        public XmlTransformation()
        {
        }

        /// <summary>
        /// Returns the transformation output, or an empty string with error set; error stays empty
        /// on success.
        /// </summary>
        public string Transform(string xslttext, string xmltext, out string error, string workingDir = null)
        {
            string resultString = string.Empty;
            error = string.Empty;

            try
            {
                // Change working directory.
                if (string.IsNullOrEmpty(workingDir) == false)
                {
                    // workingDir may be a file, in which case its folder is used, or a directory;
                    // a path that is neither is ignored. SetCurrentDirectory changes the directory
                    // for the whole process, and it is not restored afterwards.
                    if(File.Exists(workingDir) == true)
                    {
                        FileInfo fi = new FileInfo(workingDir);
                        Directory.SetCurrentDirectory(fi.DirectoryName);
                    }
                    if (Directory.Exists(workingDir) == true)
                    {
                        Directory.SetCurrentDirectory(workingDir);
                    }
                }

                XslCompiledTransform transform = new XslCompiledTransform();
                // XsltSettings(true, true) enables the document() function and embedded script
                // blocks.
                XsltSettings settings = new XsltSettings(true, true);
                // No parameters are ever added, so stylesheet parameters keep their declared
                // defaults.
                XsltArgumentList transformParam = new XsltArgumentList();
                XmlUrlResolver xuResolver = new XmlUrlResolver();

                using (StringReader readerXsl1 = new StringReader(xslttext))
                using (XmlReader readerXsl = XmlReader.Create(readerXsl1))
                {
                    // The stylesheet is read from a string without a base URI. The resolver
                    // therefore resolves relative xsl:include, xsl:import and document()
                    // references against the current directory, which is why the working directory
                    // is set first.
                    transform.Load(readerXsl, settings, xuResolver);
                }

                // The source is loaded into a read-only XPathDocument, which the transform queries
                // through its navigator.
                XPathDocument xPathDocument;
                using (StringReader readerXml1 = new StringReader(xmltext))
                    xPathDocument = new XPathDocument(readerXml1);

                XPathNavigator xPathNavigator = xPathDocument.CreateNavigator();

                using (StringWriter resultWriter = new StringWriter())
                {
                    transform.Transform(xPathNavigator, transformParam, resultWriter);
                    resultString = resultWriter.ToString();
                }

                // Do we need to format the output?
                if (xslttext.Contains("<!-- Formatter=TSQL -->") == true)
                {
                    // The marker comments are searched for in the stylesheet text, not in the
                    // output. When both are present, the SQL formatter runs first and the JSON
                    // formatter receives its result.
                    SQLFormatter sqlFormatter = new SQLFormatter();
                    resultString = sqlFormatter.DoFormat(resultString);
                }

                if (xslttext.Contains("<!-- Formatter=Json -->") == true)
                {
                    JsonFormatter jsonFormatter = new JsonFormatter();
                    resultString = jsonFormatter.DoFormat(resultString);
                }                
            }
            catch (Exception ex)
            {
                // If a formatter throws, resultString already holds the raw transformation output,
                // so the caller gets that output together with a non-empty error.
                string errorHead = string.Empty;
                string errorDetail = string.Empty;

                if (ex != null && string.IsNullOrEmpty(ex.Message) == false)
                {
                    errorHead = ex.Message;
                }

                if (ex != null && ex.InnerException != null && string.IsNullOrEmpty(ex.InnerException.Message) == false)
                {
                    errorDetail = ex.InnerException.Message;
                }

                // error is the message, then Environment.NewLine, then the inner exception's
                // message. Without an inner exception it ends in the bare line break.
                error = string.Format("{0}{1}{2}", errorHead, Environment.NewLine, errorDetail);
            }

            return resultString;
        }

        public string FilterXmlWithXPath(string xmlString, string xpathString)
        {
            if (string.IsNullOrWhiteSpace(xmlString))
                throw new ArgumentNullException(nameof(xmlString));

            if (string.IsNullOrWhiteSpace(xpathString))
                throw new ArgumentNullException(nameof(xpathString));

            try
            {
                XmlDocument xmlDocument = new XmlDocument();

                xmlDocument.LoadXml(xmlString);

                // Select throws XPathException for expressions that do not yield a node set, such
                // as count(//a), and that ends in an empty string, just like a syntax error.
                XPathNodeIterator nodes = xmlDocument.CreateNavigator().Select(xpathString);

                StringBuilder sb = new StringBuilder(); // Es werden viele Strings an einen Bestandteil angehängt. Der StringBuilder ist hier viel performanter

                // Es wird eine Iteration über die gefundenen Knoten durchgeführt.
                while (nodes.MoveNext())
                {
                    // Each matched node contributes its OuterXml on its own line. The final Trim
                    // removes the trailing line break, and no match gives an empty string.
                    sb.AppendLine(nodes.Current.OuterXml);
                }

                return sb.ToString().Trim();
            }
            catch (XmlException xmlEx)
            {
                throw new InvalidOperationException("Die Verarbeitung des XML-Strings ist fehlgeschlagen.", xmlEx);
            }
            catch (XPathException)
            {
                return string.Empty;
            }
        }

        public string ApplyXPath(string xmlString, string xpathString)
        {
            if (string.IsNullOrWhiteSpace(xmlString))
            {
                throw new ArgumentNullException(nameof(xmlString));
            }

            if (string.IsNullOrWhiteSpace(xpathString))
            {
                throw new ArgumentNullException(nameof(xpathString));
            }

            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xmlString);

                var navigator = doc.CreateNavigator();
                if (navigator == null)
                {
                    return "Error: Unable to create XPath navigator.";
                }

                // Evaluate yields a string, a double, a boolean or a node iterator. Booleans reach
                // the result.ToString() branch and come back as "True" or "False".
                var result = navigator.Evaluate(xpathString);

                if (result is string)
                {
                    return (string)result;
                }
                else if (result is double || result is int || result is float)
                {
                    // Doubles are formatted with the current culture, so 0.5 may come back as
                    // "0,5".
                    return result.ToString();
                }
                else if (result is XPathNodeIterator nodeIterator)
                {
                    // Node sets are joined with ", " using each node's InnerXml, its content
                    // without its own tags: //b on <a><b>1</b><b>2</b></a> gives "1, 2".
                    return string.Join(", ", nodeIterator.Cast<XPathNavigator>().Select(node => node.InnerXml));
                }
                else if (result != null)
                {
                    return result.ToString();
                }
                else
                {
                    return string.Empty; // XPath expression returned no results.
                }
            }
            catch (XmlException xmlEx)
            {
                throw new InvalidOperationException("Die Verarbeitung des XML-Strings ist fehlgeschlagen.", xmlEx);
            }
            catch (XPathException)
            {
                return string.Empty; // XPath syntax error
            }
            catch (Exception ex)
            {
                // Any other failure is returned as a string starting with "Error: " rather than
                // thrown.
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Gibt ein XmlDocument zurück.
        /// </summary>
        /// <param name="xmlString">Muss ein valider XML-String sein</param>
        /// <returns>Zurück wird das XmlDocument</returns>
        /// <exception cref="ArgumentNullException">Der String darf nicht NULL sein.</exception>
        /// <exception cref="InvalidOperationException">Der XML-String kann nicht verarbeitet werden. Möglicherweise fehlen die Wurzelknoten.</exception>
        public XmlDocument GetXmlDocument(string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString))
                throw new ArgumentNullException(nameof(xmlString));

            try
            {
                XmlDocument xmlDocument = new XmlDocument();

                // Only an XmlException from the first parse triggers the wrapping retry. Example:
                // "<a/><b/>" has two roots and fails, so it becomes
                // <mycustomroot><a/><b/></mycustomroot>. Plain text "abc" likewise loads as the
                // wrapper with one text child.
                try
                {
                    xmlDocument.LoadXml(xmlString);
                }
                catch (XmlException)
                {
                    // Definieren Sie ein XML-Root-Element 
                    xmlString = $"<{_mycustomroot}>" + xmlString + $"</{_mycustomroot}>";
                    xmlDocument.LoadXml(xmlString);
                }

                return xmlDocument;
            }
            catch (XmlException xmlEx)
            {
                // A second failure, on the wrapped string, becomes InvalidOperationException with
                // the parser error inside.
                throw new InvalidOperationException("Die Verarbeitung des XML-Strings ist fehlgeschlagen.", xmlEx);
            }
        }

        public string FormatXmlString(string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString))
                throw new ArgumentNullException(nameof(xmlString));

            string formattedXml = xmlString;

            try
            {
                XmlValidator xmlV = new XmlValidator();

                // XmlValidator reads with default reader settings, which require a single root and
                // reject a DOCTYPE. Such inputs are therefore returned unformatted, even though
                // GetXmlDocument could wrap a multi-root fragment.
                if (xmlV.XmlValid(xmlString) == true)
                {
                    XmlDocument xmlDocument = GetXmlDocument(xmlString);

                    // Verwende einen StringBuilder, um den XML-String zu generieren; dieser wird dann als String wieder zurückgegeben
                    StringBuilder stringBuilder = new StringBuilder();
                    // Four-space indent and CRLF line breaks. Any failure below leaves
                    // formattedXml as the original input.
                    XmlWriterSettings settings = new XmlWriterSettings
                    {
                        Indent = true, // Aktiviert die Einrückung
                        IndentChars = "    ", // Anzahl der Leerzeichen für jede Einrückung
                        NewLineChars = "\r\n", // Standard-Zeilenumbruch für Windows
                        NewLineHandling = NewLineHandling.Replace // Ersetzt benutzerdefinierte Zeilenumbrüche im Inhalt
                    };

                    // Verwendung von XmlWriter, um das XmlDocument in einen formatierten String umzuwandeln
                    using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, settings))
                    {
                        xmlDocument.Save(xmlWriter); // Schreibt das XML mit Einrückung und Zeilenumbruch in den StringBuilder
                    }                       
                    formattedXml = stringBuilder.ToString();
                }
            }
            // Wenn Fehler beim Erstellen wird einfach der ursprüngliche String zurückgegeben
            catch (Exception)
            {
            }
            return formattedXml;
        }

        public List<string> ConvertXmlStringToJsonStringList(string xmlString)
        {
            if (xmlString == null)
                throw new ArgumentNullException(nameof(xmlString));

            XmlDocument xmlDocument = GetXmlDocument(xmlString);
            List<string> resultJson = new List<string>();
            XmlElement? rootelem = xmlDocument.DocumentElement;

            if (rootelem == null)
                throw new InvalidOperationException("Das XmlDocument hat kein Root-Element.");

            // The name check relies on GetXmlDocument having wrapped the input, so each child node
            // becomes its own JSON string. Whitespace-only nodes were dropped on load, but any
            // other non-element child, such as text, becomes {}.
            if (rootelem.Name == _mycustomroot)
            {
                // Das DocumentElement ist unser eigenes Root-Element "_mycustomroot",
                // deshalb werden alle danach folgenden Childnodes als einzelne JSON-Strings behandelt.
                // Wenn kein _mycustomroot, dann gibt es nur einen JSON-String

                // Jeden Kindknoten in JSON umwandeln
                foreach (XmlNode childNode in rootelem.ChildNodes)
                {
                    var childDict = XmlNodeToDictionary(childNode);
                    // Serialized without indentation, unlike ConvertXmlStringToJsonString.
                    var childJson = System.Text.Json.JsonSerializer.Serialize(childDict); 
                    resultJson.Add(childJson);
                }
            }
            else
            {
                var childDict = XmlNodeToDictionary(rootelem);
                var childJson = System.Text.Json.JsonSerializer.Serialize(childDict);
                resultJson.Add(childJson);
            }
            
            return resultJson;
        }

        public string ConvertXmlStringToJsonString(string xmlString)
        {
            if (xmlString == null)
                throw new ArgumentNullException(nameof(xmlString));

            XmlDocument xmlDocument = GetXmlDocument(xmlString);

            XmlElement rootelem = xmlDocument.DocumentElement ?? throw new InvalidOperationException("Das XmlDocument hat kein Root-Element.");

            // The whole document becomes one object whose keys are the root's attributes and
            // children, not the root's name. Example: "<a/><b/>" is wrapped and gives
            // {"a":[{}],"b":[{}]}, indented.
            Dictionary<string, object> xmlDict = XmlNodeToDictionary(rootelem);

            var options = new JsonSerializerOptions
            {
                WriteIndented = true // JSON-Output schön formatiert
            };

            string json = JsonSerializer.Serialize(xmlDict, options);

            return json;
        }

        public List<string> ConvertXmlStringToXmlStringList(string xmlString, string? rootName=null)
        {
            if (xmlString == null)
                throw new ArgumentNullException(nameof(xmlString));

            XmlDocument xmlDocument = GetXmlDocument(xmlString);
            List<string> resultXml = new List<string>();
            XmlElement? rootelem = xmlDocument.DocumentElement;

            if (rootelem == null)
                throw new InvalidOperationException("Das XmlDocument hat kein Root-Element.");

            // Three cases. For the wrapper, each child node's OuterXml is returned. With rootName,
            // the root's children are returned only if its qualified name equals rootName,
            // otherwise the list is empty. Without rootName, the root's own OuterXml is the single
            // item.
            if (rootelem.Name == _mycustomroot)
            {
                // Das DocumentElement ist unser eigenes Root-Element "_mycustomroot",
                // deshalb werden alle danach folgenden Childnodes als einzelne XML-Strings behandelt.
                // Wenn kein _mycustomroot, dann gibt es nur einen XML-String

                // Jeden Kindknoten als XML-String übernehmen
                foreach (XmlNode childNode in rootelem.ChildNodes)
                {
                    var childXml = childNode.OuterXml;
                    resultXml.Add(childXml);
                }
            }
            else if (rootName != null) 
            {
                if (rootelem.Name == rootName)
                {
                    foreach (XmlNode childNode in rootelem.ChildNodes)
                    {
                        var childXml = childNode.OuterXml;
                        resultXml.Add(childXml);
                    }
                }
            }        
            else
            {
                var childXml = rootelem.OuterXml;
                resultXml.Add(childXml);
            }

            return resultXml;
        }

        public List<(string Id, string XmlString)> ConvertXmlStringToIdAndXmlList(string xmlString, string? rootName = null)
        {
            // Argumente validieren
            if (xmlString == null)
                throw new ArgumentNullException(nameof(xmlString));

            // Same three-way split as ConvertXmlStringToXmlStringList, but only nodes with an Id
            // found by HasAttributeIgnoreCase are kept, so case and namespace of the attribute
            // name are ignored. A root without an Id in the last case gives an empty list.
            XmlDocument xmlDocument = GetXmlDocument(xmlString);

            // Ergebnisliste vorbereiten
            var resultList = new List<(string Id, string XmlString)>();

            XmlElement? rootelem = xmlDocument.DocumentElement;

            if (rootelem == null)
                throw new InvalidOperationException("Das XmlDocument hat kein Root-Element.");

            // Wenn unser eigenes Root-Element vorhanden ist, erwarten wir Child-Knoten
            if (rootelem.Name == _mycustomroot)
            {
                // Für jedes Child prüfen, ob es das Attribut "Id" besitzt
                foreach (XmlNode childNode in rootelem.ChildNodes)
                {
                    // Prüfe, ob das Attribut existiert
                    if (childNode.Attributes != null && childNode.HasAttributeIgnoreCase("Id"))
                    {
                        // Attribut abfragen
                        var idAttrValue = childNode.GetAttributeValueIgnoreCase("Id");

                        // OuterXml enthält den gesamten XML-String inkl. der Child-Kinder
                        var childXml = childNode.OuterXml;

                        // Tupel (Id, XmlString) zur Liste hinzufügen
                        resultList.Add((idAttrValue, childXml));
                    }
                }
            }
            // Oder es gibt rootName, was wir nutzen
            else if (rootName != null)
            {
                // Check ob der Name stimmt
                if (rootelem.Name == rootName)
                {
                    // Iteriere auch hier über alle Childnodes
                    foreach (XmlNode childNode in rootelem.ChildNodes)
                    {
                        // The Attributes check passes over text and other non-element nodes before
                        // the lookup.
                        if (childNode.Attributes != null && childNode.HasAttributeIgnoreCase("Id"))
                        {
                            var idAttrValue = childNode.GetAttributeValueIgnoreCase("Id");
                            var childXml = childNode.OuterXml;
                            resultList.Add((idAttrValue, childXml));
                        }
                    }
                }
            }
            else
            {
                // Kein _mycustomroot, aber ggf. ein direktes Attribut "Id" am Root-Element
                if (rootelem.Attributes != null && rootelem.HasAttributeIgnoreCase("Id"))
                {
                    var idAttrValue = rootelem.GetAttributeValueIgnoreCase("Id");
                    var xmlContent = rootelem.OuterXml;
                    resultList.Add((idAttrValue, xmlContent));
                }
            }

            return resultList;
        }

        /// <summary>
        /// Attributes become string entries keyed by qualified name. Child elements are grouped
        /// into lists under their name, in document order. Text or CDATA is stored under the node's
        /// own name, and a later piece replaces an earlier one. Example: &lt;a
        /// x="1"&gt;&lt;b/&gt;&lt;b/&gt;t&lt;/a&gt; gives {"x":"1","b":[{},{}],"a":"t"}.
        /// </summary>
        private Dictionary<string, object> XmlNodeToDictionary(XmlNode node)
        {
            var dict = new Dictionary<string, object>();

            // Attribute hinzufügen
            if (node.Attributes != null)
            {
                foreach (XmlAttribute attr in node.Attributes)
                {
                    dict[attr.Name] = attr.Value;
                }
            }

            // Kindelemente hinzufügen
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    if (!dict.ContainsKey(child.Name))
                    {
                        dict[child.Name] = new List<object>();
                    }
                    var childDict = XmlNodeToDictionary(child);
                    (dict[child.Name] as List<object>)?.Add(childDict);
                }
                else if (child.NodeType == XmlNodeType.Text || child.NodeType == XmlNodeType.CDATA)
                {
                    dict[node.Name] = child.Value; // Text im Knoten
                }
            }

            return dict;
        }
    }
}
