using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Utilities;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// Ids, file paths and XML look-ups of the DnAML repository. An object's id is
    /// "Source.&lt;source&gt;[.&lt;catalog&gt;][.&lt;schema&gt;].&lt;name&gt;" for a source object and
    /// "&lt;folder&gt;[.&lt;schema&gt;].&lt;name&gt;" for a folder object; its files lie under Objects/ as
    /// Source/&lt;source&gt;[/&lt;catalog&gt;]/&lt;schema&gt;.&lt;name&gt;.dnaml and
    /// &lt;folder&gt;[/&lt;schema&gt;]/&lt;name&gt;.dnaml, each with its compiled .xml beside it.
    /// </summary>
    public static class DnamlUtilities
    {
        private const string SourcePrefix = "Source";

        public static string BuildObjectId(string folder, string? catalog, string? schema, string objectName, string? sourceName)
        {
            bool isSource = string.Equals(folder, SourcePrefix, StringComparison.OrdinalIgnoreCase);
            var parts = new[] { folder, isSource ? GetSourceNameFromId(sourceName ?? "") : null, catalog, schema, objectName };
            return string.Join(".", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// The file name (without extension) of a source object: "schema.name", or the name alone.
        /// </summary>
        public static string BuildSafeFileName(string? schema, string objectName)
        {
            return ToSafeFileName(string.IsNullOrWhiteSpace(schema) ? objectName : schema + "." + objectName);
        }

        public static string ToSafeFileName(string name)
        {
            return FileHelper.SanitizeFileName(name);
        }

        /// <summary>
        /// "Source.Erp" gives "Erp"; a name without the prefix comes back as it is.
        /// </summary>
        public static string GetSourceNameFromId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return id;
            return id.StartsWith(SourcePrefix + ".", StringComparison.OrdinalIgnoreCase) ? id[(SourcePrefix.Length + 1)..] : id;
        }

        /// <summary>
        /// "Erp" gives "Source.Erp"; an id that already has the prefix stays.
        /// </summary>
        public static string NormalizeSourceNameToId(string sourceName)
        {
            var name = NormalizeSourceKey(sourceName);
            return name.StartsWith(SourcePrefix + ".", StringComparison.OrdinalIgnoreCase) ? name : SourcePrefix + "." + name;
        }

        /// <summary>
        /// The key under which the index groups a source's objects: the name trimmed and without
        /// quotes; null gives an empty key.
        /// </summary>
        public static string NormalizeSourceKey(string? sourceName)
        {
            return (sourceName ?? string.Empty).Trim().Trim('"', '\'', '[', ']', '`').Trim();
        }

        /// <summary>
        /// The .dnaml path of an object id under the repository root.
        /// </summary>
        public static string NormalizeIdToPath(string root, string id, string? catalog)
        {
            var parts = id.Split('.');
            string objects = Path.Combine(root, "Objects");
            if (parts.Length >= 3 && parts[0].Equals(SourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                string folder = Path.Combine(objects, SourcePrefix, ToSafeFileName(parts[1]));
                var rest = parts.Skip(2).ToList();
                if (!string.IsNullOrWhiteSpace(catalog) && rest.Count > 1 && rest[0].Equals(catalog, StringComparison.OrdinalIgnoreCase))
                {
                    folder = Path.Combine(folder, ToSafeFileName(rest[0]));
                    rest.RemoveAt(0);
                }
                return Path.Combine(folder, BuildSafeFileName(string.Join(".", rest.Take(rest.Count - 1)), rest[^1]) + ".dnaml");
            }
            if (parts.Length == 1)
                return Path.Combine(objects, ToSafeFileName(parts[0]) + ".dnaml");
            string path = Path.Combine(new[] { objects }.Concat(parts.Take(parts.Length - 1).Select(ToSafeFileName)).ToArray());
            return Path.Combine(path, ToSafeFileName(parts[^1]) + ".dnaml");
        }

        /// <summary>
        /// Reads id, folder, catalog, schema and name of an object from where its .dnaml file
        /// lies under Objects/ (the fallback when its XML cannot be read).
        /// </summary>
        public static (string? Id, string? Folder, string? Catalog, string? Schema, string? ObjectName) ParseObjectIdFromPath(string file)
        {
            var segments = Path.GetFullPath(file).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            int objects = Array.FindLastIndex(segments, s => s.Equals("Objects", StringComparison.OrdinalIgnoreCase));
            var rel = segments.Skip(objects + 1).ToList();
            if (rel.Count == 0)
                return (null, null, null, null, null);
            rel[^1] = Path.GetFileNameWithoutExtension(rel[^1]);

            if (rel.Count >= 3 && rel[0].Equals(SourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                string source = rel[1];
                string? catalog = rel.Count >= 4 ? rel[2] : null;
                string fileName = rel[^1];
                int dot = fileName.IndexOf('.');
                string? schema = dot > 0 ? fileName[..dot] : null;
                string name = dot > 0 ? fileName[(dot + 1)..] : fileName;
                return (BuildObjectId(SourcePrefix, catalog, schema, name, source), SourcePrefix, catalog, schema, name);
            }

            string? folder = rel.Count >= 2 ? rel[0] : null;
            string? folderSchema = rel.Count >= 3 ? string.Join(".", rel.Skip(1).Take(rel.Count - 2)) : null;
            return (BuildObjectId(folder ?? string.Empty, null, folderSchema, rel[^1], null), folder, null, folderSchema, rel[^1]);
        }

        /// <summary>
        /// Id, folder, catalog, schema and name of the first object in compiled XML; nulls for what
        /// the XML lacks.
        /// </summary>
        public static (string? Id, string? Folder, string? Catalog, string? Schema, string? ObjectName) ExtractObjectInfoFromXmlString(string xmlContent)
        {
            var obj = FirstElement(xmlContent, e => e.Name.LocalName == "Object" && e.Attribute("Id") != null)
                      ?? FirstElement(xmlContent, e => e.Attribute("Id") != null);
            if (obj == null)
                return (null, null, null, null, null);
            string? id = (string?)obj.Attribute("Id");
            string? folder = null;
            if (!string.IsNullOrWhiteSpace(id) && id.Contains('.'))
                folder = id.StartsWith(SourcePrefix + ".", StringComparison.OrdinalIgnoreCase) ? SourcePrefix : id[..id.IndexOf('.')];
            string? name = (string?)obj.Attribute("ObjectName") ?? id?.Split('.')[^1];
            return (id, folder, (string?)obj.Attribute("CatalogName"), (string?)obj.Attribute("SchemaName"), name);
        }

        public static string? TryExtractIdFromXmlString(string xmlContent)
        {
            return (string?)FirstElement(xmlContent, e => e.Attribute("Id") != null)?.Attribute("Id");
        }

        public static string? TryExtractIdFromXmlFile(string xmlPath)
        {
            return TryReadFile(xmlPath, TryExtractIdFromXmlString);
        }

        public static string? TryExtractSourceTypeFromXmlString(string xmlContent)
        {
            return (string?)FirstElement(xmlContent, e => e.Attribute("SourceType") != null)?.Attribute("SourceType");
        }

        public static string? TryExtractSourceTypeFromXmlFile(string xmlPath)
        {
            return TryReadFile(xmlPath, TryExtractSourceTypeFromXmlString);
        }

        public static string? TryReadObjectCatalogNameFromXmlString(string xmlContent)
        {
            return (string?)FirstElement(xmlContent, e => e.Name.LocalName == "Object")?.Attribute("CatalogName");
        }

        /// <summary>
        /// The object's SourceName attribute, else the source named by an id "Source.&lt;source&gt;...".
        /// </summary>
        public static string? TryReadObjectSourceNameFromXmlString(string xmlContent)
        {
            var obj = FirstElement(xmlContent, e => e.Name.LocalName == "Object");
            if (obj == null)
                return null;
            var sourceName = (string?)obj.Attribute("SourceName");
            if (!string.IsNullOrWhiteSpace(sourceName))
                return sourceName;
            var idParts = ((string?)obj.Attribute("Id") ?? string.Empty).Split('.');
            return idParts.Length >= 3 && idParts[0].Equals(SourcePrefix, StringComparison.OrdinalIgnoreCase) ? idParts[1] : null;
        }

        /// <summary>
        /// "Table" or "View", from the first TABLE or VIEW keyword of the object's DnAML.
        /// </summary>
        public static string? TryReadObjectType(string dnamlFile)
        {
            var text = TryReadFile(dnamlFile, t => t);
            if (text == null)
                return null;
            text = Regex.Replace(text, @"/\*.*?\*/", " ", RegexOptions.Singleline);
            var match = Regex.Match(text, @"\b(TABLE|VIEW)\b", RegexOptions.IgnoreCase);
            return !match.Success ? null : match.Value.Equals("VIEW", StringComparison.OrdinalIgnoreCase) ? "View" : "Table";
        }

        /// <summary>
        /// True when the compiled XML holds a reference, or, without XML, the DnAML a REFERENCE.
        /// </summary>
        public static bool TryDetectHasReferences(string xmlFile, string dnamlFile)
        {
            var fromXml = TryReadFile(xmlFile, x => FirstElement(x, e => e.Name.LocalName == "Reference") != null ? "1" : "0");
            if (fromXml != null)
                return fromXml == "1";
            var dnaml = TryReadFile(dnamlFile, t => t);
            return dnaml != null && Regex.IsMatch(dnaml, @"\bREFERENCE\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Gives an object of a source the id its source, catalog, schema and name call for
        /// (BuildObjectId), and its columns and other parts the same prefix. True when the id was
        /// corrected.
        /// </summary>
        public static bool ValidateAndCorrectObjectId(XmlElement objectElem, string? sourceName)
        {
            if (objectElem == null || string.IsNullOrWhiteSpace(sourceName))
                return false;
            string oldId = objectElem.GetAttribute("Id");
            string name = objectElem.GetAttribute("ObjectName");
            if (string.IsNullOrWhiteSpace(name))
                name = oldId.Split('.')[^1];
            string expected = BuildObjectId(SourcePrefix, objectElem.GetAttribute("CatalogName"), objectElem.GetAttribute("SchemaName"), name, NormalizeSourceKey(sourceName));
            if (string.Equals(oldId, expected, StringComparison.Ordinal))
                return false;

            objectElem.SetAttribute("Id", expected);
            foreach (XmlElement child in objectElem.SelectNodes(".//*[@Id]")!)
            {
                string childId = child.GetAttribute("Id");
                if (!string.IsNullOrEmpty(oldId) && childId.StartsWith(oldId + ".", StringComparison.Ordinal))
                    child.SetAttribute("Id", expected + childId[oldId.Length..]);
            }
            return true;
        }

        /// <summary>
        /// Writes the .dnaml file and its compiled .xml beside it, each through a temporary file
        /// that replaces the target, so a reader never sees half a file.
        /// </summary>
        public static void WriteContentToDnAMLFile(string filePath, string dnamlContent, string xmlContent)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            WriteAtomically(filePath, dnamlContent ?? string.Empty);
            if (xmlContent != null)
                WriteAtomically(Path.ChangeExtension(filePath, ".xml"), xmlContent);
        }

        private static void WriteAtomically(string path, string content)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }

        private static XElement? FirstElement(string xmlContent, Func<XElement, bool> predicate)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
                return null;
            try
            {
                return XDocument.Parse(xmlContent).Root?.DescendantsAndSelf().FirstOrDefault(predicate);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static string? TryReadFile(string path, Func<string, string?> read)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? read(File.ReadAllText(path, Encoding.UTF8)) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
