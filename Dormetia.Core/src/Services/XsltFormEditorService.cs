using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Dormetia.Core.Models;
using MetadataCompiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Utilities;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// Result of XSLT preview computation.
    /// </summary>
    public class XsltPreviewResult
    {
        /// <summary>
        /// The transformed output.
        /// </summary>
        public string PreviewContent { get; set; } = string.Empty;

        /// <summary>
        /// Error messages from transformation and metadata compilation.
        /// </summary>
        public string ErrorContent { get; set; } = string.Empty;

        /// <summary>
        /// The generated metadata XML.
        /// </summary>
        public string PreviewMetadataContent { get; set; } = string.Empty;
    }

    /// <summary>
    /// JSON wrapper service for XSLT form editor state.
    /// Handles serialization/deserialization of XsltEditor model.
    /// </summary>
    public static class XsltFormEditorService
    {
        /// <summary>
        /// Both helpers are shared by every call of this static class.
        /// </summary>
        private static readonly XmlTransformation _xmlt = new XmlTransformation();
        private static readonly XmlFormatter _xmlFormatter = new XmlFormatter();

        /// <summary>
        /// Gets all supported grammar types from the MetadataCompiler enum.
        /// </summary>
        public static List<string> GetSupportedGrammarTypes()
        {
            return Enum.GetValues(typeof(SupportedGrammarType))
                .Cast<SupportedGrammarType>()
                .Select(g => g.ToString())
                .ToList();
        }

        /// <summary>
        /// Gets all supported encodings from FileHelper.SupportedEncoding enum.
        /// </summary>
        public static List<string> GetSupportedEncodings()
        {
            return Enum.GetValues(typeof(FileHelper.SupportedEncoding))
                .Cast<FileHelper.SupportedEncoding>()
                .Select(e => e.ToString())
                .ToList();
        }

        /// <summary>
        /// Creates a new default XsltEditor.
        /// </summary>
        public static XsltEditor CreateDefault(string defaultEncoding, string defaultGrammarType)
        {
            var editor = new XsltEditor();
            // The default stylesheet has only a text output declaration, so its preview is the
            // XSLT built-in template output.
            editor.XsltString = "<xsl:stylesheet xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:msxsl=\"urn:schemas-microsoft-com:xslt\" version=\"1.0\" exclude-result-prefixes=\"msxsl\">" + Environment.NewLine +
                "    <xsl:output method=\"text\" indent=\"yes\" />" + Environment.NewLine +
                "</xsl:stylesheet>";
            editor.OutputEncoding = defaultEncoding;
            editor.GrammarType = defaultGrammarType;
            return editor;
        }

        /// <summary>
        /// Deserializes a JSON string into an XsltEditor instance.
        /// </summary>
        public static XsltEditor ReadEditor(string jsonContent)
        {
            if (string.IsNullOrWhiteSpace(jsonContent))
            {
                return new XsltEditor();
            }

            try
            {
                // The JSON text "null" deserializes to null, which becomes a fresh editor.
                // Malformed JSON also yields a fresh editor.
                return JsonConvert.DeserializeObject<XsltEditor>(jsonContent) ?? new XsltEditor();
            }
            catch (JsonException)
            {
                return new XsltEditor();
            }
        }

        /// <summary>
        /// Serializes an XsltEditor instance into a JSON string with proper camelCase property names.
        /// </summary>
        public static string WriteEditor(XsltEditor editor)
        {
            // Property names are written in camelCase. ReadEditor uses Newtonsoft's default
            // settings, which match property names case-insensitively, so the file round-trips.
            return JsonConvert.SerializeObject(editor, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        /// <summary>
        /// Reads an XsltEditor from a JSON file.
        /// </summary>
        public static XsltEditor ReadEditorFromFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return new XsltEditor();
            }
            // An unreadable file makes ReadAllText throw. Only a missing or empty path falls back
            // to a fresh editor.
            return ReadEditor(File.ReadAllText(filePath));
        }

        /// <summary>
        /// Writes an XsltEditor to a JSON file.
        /// </summary>
        public static void WriteEditorToFile(string filePath, XsltEditor editor)
        {
            File.WriteAllText(filePath, WriteEditor(editor));
        }

        /// <summary>
        /// Formats XSLT string using XmlFormatter.
        /// </summary>
        public static string FormatXslt(string xsltString)
        {
            if (string.IsNullOrEmpty(xsltString))
                return xsltString ?? string.Empty;
            return _xmlFormatter.DoFormat(xsltString);
        }

        /// <summary>
        /// Filters metadata XML using XPath via XmlTransformation.
        /// </summary>
        public static string FilterMetadata(string metadataXml, string xpath)
        {
            if (string.IsNullOrEmpty(metadataXml) || string.IsNullOrEmpty(xpath))
                return string.Empty;
            return _xmlt.FilterXmlWithXPath(metadataXml, xpath);
        }

        /// <summary>
        /// Formats metadata XML for display.
        /// Filters out non-XML result strings and builds the display string by
        /// pretty-printing each valid XML string separated by blank lines.
        /// </summary>
        public static string FormatMetadataForDisplay(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
                return xmlContent ?? string.Empty;

            List<string> xmlResultList;
            try
            {
                // Content that cannot be split into a list is pretty-printed whole instead.
                xmlResultList = _xmlt.ConvertXmlStringToXmlStringList(xmlContent);
            }
            catch
            {
                // If the string is not a valid XML root element (e.g. a single value or bare element),
                // just pretty-print it directly instead of treating it as a list
                return _xmlFormatter.DoFormat(xmlContent);
            }

            // An empty split returns the input unformatted.
            if (xmlResultList == null || xmlResultList.Count == 0)
                return xmlContent;

            // Each element is formatted on its own, with one blank line between elements.
            return string.Join(Environment.NewLine + Environment.NewLine,
                xmlResultList.Select(r => _xmlFormatter.DoFormat(r)));
        }

        /// <summary>
        /// Computes the XSLT preview by transforming each metadata element using the XSLT,
        /// then optionally compiling the result into metadata XML using the grammar type.
        /// </summary>
        /// <param name="filteredMetadataXml">The metadata element(s) to transform.</param>
        /// <param name="fullMetadataXml">The full metadata XML (for compiler initialization).</param>
        /// <param name="xsltString">The XSLT stylesheet to apply.</param>
        /// <param name="grammarTypeName">The grammar type name.</param>
        /// <param name="fileSourcePath">The source file path.</param>
        /// <param name="maxElements">Maximum number of elements to process.</param>
        public static XsltPreviewResult ComputePreview(
            string filteredMetadataXml,
            string fullMetadataXml,
            string xsltString,
            string grammarTypeName,
            string fileSourcePath,
            int maxElements)
        {
            var result = new XsltPreviewResult();

            if (string.IsNullOrEmpty(filteredMetadataXml))
                return result;

            // Split filtered metadata into individual elements
            List<string> xmlResultList;
            try
            {
                xmlResultList = _xmlt.ConvertXmlStringToXmlStringList(filteredMetadataXml);
            }
            catch (Exception ex)
            {
                result.ErrorContent += ex.Message + Environment.NewLine;
                return result;
            }

            if (xmlResultList == null || xmlResultList.Count == 0)
                return result;

            // Parse grammar type
            Enum.TryParse<SupportedGrammarType>(grammarTypeName, out var grammarType);

            // The counter is checked after each transform, so at least one element is always
            // processed. maxElements 3 transforms 3 elements, and 0 or less transforms 1.
            int recordCount = 1;

            // Transform each metadata element with the XSLT
            foreach (string xml in xmlResultList)
            {
                string transformed = _xmlt.Transform(xsltString, xml, out string error, fileSourcePath);

                // Output is appended even when the transform reports an error, so the preview and
                // the errors stay aligned per element.
                result.PreviewContent += transformed + Environment.NewLine;

                if (!string.IsNullOrEmpty(error))
                {
                    result.ErrorContent += error + Environment.NewLine;
                }

                if (recordCount >= maxElements)
                    break;

                recordCount++;
            }

            // Compile transformed output to metadata XML using the grammar type
            if (!string.IsNullOrEmpty(result.PreviewContent) && grammarType != SupportedGrammarType.None)
            {
                string folder = string.Empty;

                if (!string.IsNullOrEmpty(fileSourcePath))
                {
                    // The compiler receives the name of the source file's parent folder:
                    // "C:\s\Views\a.xslt" gives "Views". That name is passed for both folder
                    // arguments.
                    var fsPath = new FileInfo(fileSourcePath).DirectoryName ?? string.Empty;
                    if (!string.IsNullOrEmpty(fsPath))
                        folder = new DirectoryInfo(fsPath).Name;
                }

                XmlDocument? currentXmlDoc = null;
                // Without full metadata, the compiler is given no document.
                if (!string.IsNullOrWhiteSpace(fullMetadataXml))
                    currentXmlDoc = _xmlt.GetXmlDocument(fullMetadataXml);

                var compiler = new MetadataCompiler.MetadataCompiler(
                    result.PreviewContent, grammarType, folder, folder, currentXmlDoc, null);

                // Compiler errors are appended whether or not compilation throws. On a throw,
                // PreviewMetadataContent stays empty.
                try
                {
                    result.PreviewMetadataContent = compiler.GetMetadataAsXmlString();
                    result.ErrorContent += compiler.Error;
                }
                catch (Exception)
                {
                    result.ErrorContent += compiler.Error;
                }
            }

            return result;
        }
    }
}
