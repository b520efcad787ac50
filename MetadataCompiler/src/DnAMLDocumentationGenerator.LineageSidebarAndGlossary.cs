/*
 * Builds HTML fragments for the documentation page: the lineage sidebar with its filter dropdowns
 * and schema-grouped object list, the glossary cards, an info-panel placeholder and the closing
 * script block. The sidebar and glossary methods return strings from their own StringBuilder,
 * while AppendInfoPanel and AppendHTMLFooter write into the shared _html builder, so their output
 * lands wherever the caller has reached in that builder. Object data comes from XML nodes returned
 * by GetTopLevelObjects. DetermineSourceOrFolderForObject and BuildCanonicalId turn each node into
 * a source-or-folder label and a joined identifier, which the sidebar embeds in data attributes
 * and click handlers. Every value taken from the XML or the glossary is XML-escaped before it is
 * written into markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Xml;
using Utilities;

namespace MetadataCompiler
{
    /// <summary>
    /// Interactive documentation generator.
    /// </summary>
    public partial class DnAMLDocumentationGenerator
    {
        /// <summary>
        /// Builds the hidden lineage sidebar. One pass groups top-level objects by schema, and a
        /// second pass collects distinct schemas and source/folder labels for the dropdowns. It
        /// then emits the filters, followed by one list per schema group. Each list item carries
        /// data-type, data-schema and data-sourcefolder attributes, escaped the same way as the
        /// matching option values. Each item also has a click handler that passes the canonical id
        /// to showObjectInDiagram.
        /// </summary>
        private string GenerateLineageDiagramSidebar()
        {
            var sb = new StringBuilder();
            var allObjects = GetTopLevelObjects();

            // With no objects it still emits the outer div with the same id and hidden style,
            // holding only a message, so the page structure stays the same.
            if (allObjects == null || allObjects.Count == 0)
            {
                sb.AppendLine("                <div id=\"lineage-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");
                sb.AppendLine("                    <div class=\"sidebar-section filters\">");
                sb.AppendLine("                        <div style=\"padding: 16px; color: var(--text-muted); text-align: center;\">No objects found</div>");
                sb.AppendLine("                    </div>");
                sb.AppendLine("                </div>");
                return sb.ToString();
            }

            // Group objects by schema for sidebar display
            var schemaGroups = new Dictionary<string, List<XmlNode>>(StringComparer.OrdinalIgnoreCase);
            // The dictionary ignores case, so 'dbo' and 'DBO' land in one group whose heading
            // keeps the spelling seen first.
            foreach (var obj in allObjects)
            {
                // Only a null SchemaName becomes 'No Schema'; an empty or blank value is not
                // replaced and forms its own group.
                string? schema = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "No Schema";
                if (!schemaGroups.TryGetValue(schema, out var schemaObjs))
                {
                    schemaObjs = new List<XmlNode>();
                    schemaGroups[schema] = schemaObjs;
                }
                schemaObjs.Add(obj);
            }

            sb.AppendLine("                <div id=\"lineage-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");

            // Extract unique schemas and sources/folders for filter dropdowns
            var uniqueSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var uniqueSourcesOrFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var obj in allObjects)
            {
                // Unlike the grouping above, blank schemas are skipped here, so the 'No Schema'
                // group never appears as a filter option.
                string schema = obj.GetAttributeValueIgnoreCase("SchemaName");
                if (!string.IsNullOrWhiteSpace(schema)) uniqueSchemas.Add(schema);
                
                // The label can fall back to the schema name, so this dropdown may list schema
                // names alongside source and folder names.
                string sourceOrFolder = DetermineSourceOrFolderForObject(obj);
                if (!string.IsNullOrWhiteSpace(sourceOrFolder)) uniqueSourcesOrFolders.Add(sourceOrFolder);
            }

            // Filters Section
            sb.AppendLine("                    <div class=\"sidebar-section filters\">");
            sb.AppendLine("                        <div class=\"sidebar-section-title\">Filters</div>");
            sb.AppendLine("                        <div style=\"padding: 0 16px;\">");
            sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Object Type</label>");
            sb.AppendLine("                            <select id=\"lineage-type-filter\" onchange=\"filterLineageSidebarObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
            sb.AppendLine("                                <option value=\"\">All Types</option>");
            // These values match the strings written into data-type below, where a missing
            // ObjectType becomes 'Table'.
            sb.AppendLine("                                <option value=\"Table\">Tables</option>");
            sb.AppendLine("                                <option value=\"View\">Views</option>");
            sb.AppendLine("                            </select>");
            
            // The schema dropdown appears only when at least two distinct non-blank schemas exist,
            // whereas the source/folder dropdown below appears for even one label.
            if (uniqueSchemas.Count > 1)
            {
                sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Schema</label>");
                sb.AppendLine("                            <select id=\"lineage-schema-filter\" onchange=\"filterLineageSidebarObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
                sb.AppendLine("                                <option value=\"\">All Schemas</option>");
                foreach (var schemaName in uniqueSchemas.OrderBy(s => s))
                {
                    // SecurityElement.Escape turns &, <, >, " and ' into entities, so the name can
                    // sit in both the quoted attribute and the element text without breaking the
                    // markup.
                    sb.AppendLine($"                                <option value=\"{System.Security.SecurityElement.Escape(schemaName)}\">{System.Security.SecurityElement.Escape(schemaName)}</option>");
                }
                sb.AppendLine("                            </select>");
            }
            
            if (uniqueSourcesOrFolders.Count > 0)
            {
                sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Source / Folder</label>");
                sb.AppendLine("                            <select id=\"lineage-source-filter\" onchange=\"filterLineageSidebarObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
                sb.AppendLine("                                <option value=\"\">All Sources &amp; Folders</option>");
                foreach (var sourceOrFolderName in uniqueSourcesOrFolders.OrderBy(n => n))
                {
                    string escapedSourceFolderName = System.Security.SecurityElement.Escape(sourceOrFolderName);
                    sb.AppendLine($"                                <option value=\"{escapedSourceFolderName}\">{escapedSourceFolderName}</option>");
                }
                sb.AppendLine("                            </select>");
            }
            
            sb.AppendLine("                        </div>");
            sb.AppendLine("                    </div>");

            // Objects by Schema
            foreach (var schemaGroup in schemaGroups.OrderBy(g => g.Key))
            {
                // Groups are ordered by key with the default string comparer, so 'No Schema' sorts
                // among the real schema names rather than last.
                string schemaKey = schemaGroup.Key;
                sb.AppendLine($"                    <div class=\"sidebar-section\" data-group=\"{System.Security.SecurityElement.Escape(schemaKey)}\">");
                sb.AppendLine($"                        <div class=\"sidebar-section-title\">{System.Security.SecurityElement.Escape(schemaKey)}</div>");
                sb.AppendLine($"                        <ul class=\"object-list\" data-group=\"{System.Security.SecurityElement.Escape(schemaKey)}\">");

                // Sorting uses ObjectName only. Nodes that lack it and fall back to TableName or
                // ViewName for display sort by a null key, which places them first in the group.
                foreach (var obj in schemaGroup.Value.OrderBy(o => o.GetAttributeValueIgnoreCase("ObjectName")))
                {
                    string id = obj.GetAttributeValueIgnoreCase("Id");
                    // Display names fall back from ObjectName to TableName to ViewName and then
                    // 'Unknown', the same chain BuildCanonicalId uses for its last part.
                    string name = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                                  obj.GetAttributeValueIgnoreCase("TableName") ??
                                  obj.GetAttributeValueIgnoreCase("ViewName") ??
                                  "Unknown";
                    string type = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Table";
                    string schema = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "";
                    // This is the same label that fed the source dropdown, so data-sourcefolder
                    // holds a string that also appears as an option value.
                    string sourceOrFolder = DetermineSourceOrFolderForObject(obj);

                    // The type test is case-sensitive, so only the exact value 'View' gets the eye
                    // icon; anything else, including 'view', gets the table icon.
                    string icon = type == "View" ? "👁️" : "📋";
                    string canonicalId = BuildCanonicalId(obj);
                    string canonicalIdAttr = System.Security.SecurityElement.Escape(canonicalId);
                    string canonicalIdJs = System.Security.SecurityElement.Escape(JavaScriptEncoder.Default.Encode(canonicalId));

                    sb.AppendLine($"                            <li class=\"object-item\" " +
                        $"data-object=\"{canonicalIdAttr}\" " +
                        $"data-type=\"{System.Security.SecurityElement.Escape(type)}\" " +
                        $"data-schema=\"{System.Security.SecurityElement.Escape(schema)}\" " +
                        $"data-sourcefolder=\"{System.Security.SecurityElement.Escape(sourceOrFolder)}\" " +
                        $"onclick=\"showObjectInDiagram('{canonicalIdJs}', 'lineage')\">");
                    sb.AppendLine($"                                <span class=\"object-icon\">{icon}</span>");
                    sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(name)}</span>");
                    sb.AppendLine("                            </li>");
                }

                sb.AppendLine("                        </ul>");
                sb.AppendLine("                    </div>");
            }

            sb.AppendLine("                </div>");
            return sb.ToString();
        }

        /// <summary>
        /// Helper method to determine the source or folder name for an object.
        /// </summary>
        private string DetermineSourceOrFolderForObject(XmlNode obj)
        {
            // Checks four places in order and returns the first non-blank label. First is the Name
            // of a Source ancestor, then a folder ancestor whose Id prefixes the object's Id. Next
            // is the same folder test on any top-level object sharing this Id, and last the
            // object's SchemaName. Otherwise it returns an empty string.
            if (obj == null) return string.Empty;
            
            // First, check if object is within a Source element
            XmlNode? sourceNode = obj.SelectSingleNode("ancestor::Source");
            // XPath element names are case-sensitive, so only an ancestor named exactly 'Source'
            // matches here, while GetObjectGroupKey below matches 'Source' in any case.
            if (sourceNode != null)
            {
                string sourceName = sourceNode.GetAttributeValueIgnoreCase("Name");
                if (!string.IsNullOrWhiteSpace(sourceName))
                    return sourceName;
            }
            
            // Check if object's Id matches folder structure
            XmlNode? folderNode = obj.SelectSingleNode("ancestor::*[@IsFolder='1']");
            // The folder counts only when its IsFolder attribute is exactly '1' and the object's
            // Id begins with the folder's Id, compared case-insensitively under the current
            // culture. For example, folder Id 'Sales' matches object Id 'Sales.Orders' and also
            // 'SalesArchive.Orders'.
            if (folderNode != null && obj.GetAttributeValueIgnoreCase("Id").StartsWith(folderNode.GetAttributeValueIgnoreCase("Id"), StringComparison.CurrentCultureIgnoreCase))
            {
                // Name is preferred; the folder's Id is used only when Name comes back null.
                string folderName = folderNode.GetAttributeValueIgnoreCase("Name") ?? folderNode.GetAttributeValueIgnoreCase("Id");
                if (!string.IsNullOrWhiteSpace(folderName))
                    return folderName;
            }
            
            // Check folder structure of top-level objects with the same Id
            string? originalObjId = obj.GetAttributeValueIgnoreCase("Id");
            // Each call scans every top-level object, comparing Ids with ordinal case-sensitive
            // equality. This lets another node with the same Id, found elsewhere in the tree,
            // supply the folder when the given node has none.
            var topLevelObjectsWithSameId = GetTopLevelObjects().Where(o => o.GetAttributeValueIgnoreCase("Id") == originalObjId).ToList();
            if (topLevelObjectsWithSameId != null)
            {
                foreach (var tlo in topLevelObjectsWithSameId)
                {
                    folderNode = tlo.SelectSingleNode("ancestor::*[@IsFolder='1']");
                    if (folderNode != null && tlo.GetAttributeValueIgnoreCase("Id").StartsWith(folderNode.GetAttributeValueIgnoreCase("Id"), StringComparison.CurrentCultureIgnoreCase))
                    {
                        string folderName = folderNode.GetAttributeValueIgnoreCase("Name") ?? folderNode.GetAttributeValueIgnoreCase("Id");
                        if (!string.IsNullOrWhiteSpace(folderName))
                            return folderName;
                    }
                }
            }

            // Fallback to schema name
            string? schemaName = obj.GetAttributeValueIgnoreCase("SchemaName");
            // Reaching here means no source or folder was found, so the label becomes the schema
            // name, and BuildCanonicalId then uses it as a prefix.
            if (!string.IsNullOrWhiteSpace(schemaName))
                return schemaName;
            
            return string.Empty;
        }

        /// <summary>
        /// Writes a fixed placeholder info panel directly into the shared _html builder, so it
        /// lands at whatever point the caller has reached. The infoPanel and infoPanelContent ids
        /// are its element hooks in the page.
        /// </summary>
        private void AppendInfoPanel()
        {
            _html.AppendLine("        <div class=\"info-panel\" id=\"infoPanel\">");
            _html.AppendLine("            <div id=\"infoPanelContent\">");
            _html.AppendLine("                <div class=\"info-section\">");
            _html.AppendLine("                    <div class=\"info-title\">Quick Stats</div>");
            _html.AppendLine("                    <div class=\"info-item\">");
            _html.AppendLine("                        <div class=\"info-label\">Select an object</div>");
            _html.AppendLine("                        <div class=\"info-value\" style=\"color: var(--text-muted);\">Details will appear here</div>");
            _html.AppendLine("                    </div>");
            _html.AppendLine("                </div>");
            _html.AppendLine("            </div>");
            _html.AppendLine("        </div>");
        }

        /// <summary>
        /// Returns the glossary page: a fixed header, then either a single 'no terms' card or cards
        /// grouped under letter headings. Each card shows only the fields that have content.
        /// </summary>
        private string GenerateGlossaryContent()
        {
            var sb = new StringBuilder();

            sb.AppendLine("                <div class=\"content-header\">");
            sb.AppendLine("                    <h1 class=\"content-title\">📖 Glossary</h1>");
            sb.AppendLine("                    <p class=\"content-subtitle\">Business terminology and definitions</p>");
            sb.AppendLine("                </div>");

            if (_glossaryTerms.Count == 0)
            {
                sb.AppendLine("                <div class=\"card\">");
                sb.AppendLine("                    <p style=\"color: var(--text-muted);\">No glossary terms defined.</p>");
                sb.AppendLine("                </div>");
                return sb.ToString();
            }

            // Group by first letter
            var grouped = _glossaryTerms.Values
                .Where(t => t.Name == _glossaryTerms[t.Name].Name) // Remove duplicates
                .GroupBy(t => t.Name.Substring(0, 1).ToUpper())
                .OrderBy(g => g.Key);

            // Terms are kept only when the entry stored under their own Name carries that same
            // Name. They are then bucketed by upper-cased first character, so 'cost' and
            // 'Customer' share heading C. Headings, and the terms within each, are ordered with
            // the default string comparer.
            foreach (var group in grouped)
            {
                sb.AppendLine($"                <h2 style=\"margin-top: 24px; color: var(--text-primary);\">{System.Security.SecurityElement.Escape(group.Key)}</h2>");

                foreach (var term in group.OrderBy(t => t.Name))
                {
                    // The card id is 'glossary-' plus the term Id with dots, spaces and slashes
                    // turned into hyphens. For example, Id 'Sales.Net Revenue' gives
                    // glossary-Sales-Net-Revenue, and a blank Id gives glossary-unknown.
                    sb.AppendLine($"                <div class=\"card\" id=\"glossary-{System.Security.SecurityElement.Escape(EscapeId(term.Id))}\">");
                    sb.AppendLine($"                    <h3 class=\"card-title\">{System.Security.SecurityElement.Escape(term.Name)}</h3>");

                    // Each optional row is written only when it has content: text fields must be
                    // non-blank, and list fields must be non-null and non-empty.
                    if (!string.IsNullOrWhiteSpace(term.Definition))
                    {
                        sb.AppendLine("                    <div class=\"card-row\">");
                        sb.AppendLine("                        <div class=\"card-label\">Definition</div>");
                        sb.AppendLine($"                        <div class=\"card-value\">{System.Security.SecurityElement.Escape(term.Definition)}</div>");
                        sb.AppendLine("                    </div>");
                    }

                    if (!string.IsNullOrWhiteSpace(term.Extends))
                    {
                        sb.AppendLine("                    <div class=\"card-row\">");
                        sb.AppendLine("                        <div class=\"card-label\">Extends</div>");
                        sb.AppendLine($"                        <div class=\"card-value\"><code>{System.Security.SecurityElement.Escape(term.Extends)}</code></div>");
                        sb.AppendLine("                    </div>");
                    }

                    if (!string.IsNullOrWhiteSpace(term.Owner))
                    {
                        sb.AppendLine("                    <div class=\"card-row\">");
                        sb.AppendLine("                        <div class=\"card-label\">Owner</div>");
                        sb.AppendLine($"                        <div class=\"card-value\">{System.Security.SecurityElement.Escape(term.Owner)}</div>");
                        sb.AppendLine("                    </div>");
                    }

                    if (term.Synonyms != null && term.Synonyms.Count > 0)
                    {
                        sb.AppendLine("                    <div class=\"card-row\">");
                        sb.AppendLine("                        <div class=\"card-label\">Synonyms</div>");
                        sb.AppendLine("                        <div class=\"card-value\">");
                        // Each synonym becomes its own badge, written in list order without
                        // sorting or de-duplication; related terms below are handled the same way.
                        foreach (var synonym in term.Synonyms)
                        {
                            sb.AppendLine($"                            <span class=\"badge\" style=\"background: var(--bg-content);\">{System.Security.SecurityElement.Escape(synonym)}</span>");
                        }
                        sb.AppendLine("                        </div>");
                        sb.AppendLine("                    </div>");
                    }

                    if (term.RelatedTerms != null && term.RelatedTerms.Count > 0)
                    {
                        sb.AppendLine("                    <div class=\"card-row\">");
                        sb.AppendLine("                        <div class=\"card-label\">Related Terms</div>");
                        sb.AppendLine("                        <div class=\"card-value\">");
                        foreach (var related in term.RelatedTerms)
                        {
                            sb.AppendLine($"                            <span class=\"badge\" style=\"background: var(--bg-content);\">{System.Security.SecurityElement.Escape(related)}</span>");
                        }
                        sb.AppendLine("                        </div>");
                        sb.AppendLine("                    </div>");
                    }

                    sb.AppendLine("                </div>");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Walks up from the parent and returns at the nearest element that is either a folder
        /// (IsFolder exactly '1') or named Source in any case, so a folder nested inside a Source
        /// wins over the Source. Without either, it falls back to 'Schema: name', then
        /// 'Uncategorized'. A folder without a Name also yields 'Uncategorized'.
        /// </summary>
        private string GetObjectGroupKey(XmlNode obj)
        {
            // Get the source or folder group from the ancestors
            var current = obj.ParentNode;
            // The loop stops at the document node, whose NodeType is not Element, and the same
            // test makes the cast below valid.
            while (current != null && current.NodeType == XmlNodeType.Element)
            {
                var elem = (XmlElement)current;
                if (elem.GetAttributeValueIgnoreCase("IsFolder") == "1")
                {
                    return elem.GetAttributeValueIgnoreCase("Name") ?? "Uncategorized";
                }
                if (elem.Name.Equals("Source", StringComparison.OrdinalIgnoreCase))
                {
                    return $"Source: {elem.GetAttributeValueIgnoreCase("Name") ?? "Unknown"}";
                }
                current = current.ParentNode;
            }

            // Fallback to schema
            string? schemaName = obj.GetAttributeValueIgnoreCase("SchemaName");
            if (!string.IsNullOrWhiteSpace(schemaName))
            {
                return $"Schema: {schemaName}";
            }

            return "Uncategorized";
        }

        /// <summary>
        /// Joins up to five parts with _canonicalIdSeparator: a prefix, the optional catalog, the
        /// optional schema and the object name. The prefix is 'Source' plus SourceName when the
        /// Id's first dot-separated segment is 'Source' or a SourceName is set. Otherwise the
        /// prefix is the label from DetermineSourceOrFolderForObject.
        /// </summary>
        private string BuildCanonicalId(XmlNode obj)
        {
            var parts = new List<string>();

            // Canonical format: [Source → SourceName | SourceOrFolder] → [Catalog] → [Schema] → ObjectName

            // Build source name from existing parts:
            string originalObjId = obj.GetAttributeValueIgnoreCase("Id");
            string? originalObjSourceName = obj.GetAttributeValueIgnoreCase("SourceName");
            string? sourceName = string.IsNullOrWhiteSpace(originalObjSourceName) ? null : originalObjSourceName;

            // Check if Id already starts with Source
            string[] idParts = originalObjId.Split('.');
            bool idStartsWithSource = idParts.Length > 0 && idParts[0].Equals("Source", StringComparison.OrdinalIgnoreCase);
            
            string sourceOrFolder = DetermineSourceOrFolderForObject(obj);
            // Example: Id 'Source.CRM.Customer' with SourceName 'CRM', schema 'dbo' and ObjectName
            // 'Customer' gives Source, CRM, dbo, Customer. The same Id without a SourceName gives
            // just Source as the prefix, and the folder label is ignored. With no source or
            // folder, the label falls back to the schema, so schema 'dbo' and ObjectName 'Ledger'
            // give dbo, dbo, Ledger.
            if (idStartsWithSource || !string.IsNullOrWhiteSpace(sourceName))
            {
                // Id starts with Source or a source name is set
                parts.Add("Source");
                if (!string.IsNullOrWhiteSpace(sourceName))
                {
                    parts.Add(sourceName);
                }
            }
            else if (!string.IsNullOrWhiteSpace(sourceOrFolder))
            {
                // Otherwise use the source or folder as prefix
                parts.Add(sourceOrFolder);
            }

            // Catalog (optional)
            string? catalogName = obj.GetAttributeValueIgnoreCase("CatalogName");
            if (!string.IsNullOrWhiteSpace(catalogName))
            {
                parts.Add(catalogName);
            }

            // Schema
            string? schemaName = obj.GetAttributeValueIgnoreCase("SchemaName");
            if (!string.IsNullOrWhiteSpace(schemaName))
            {
                parts.Add(schemaName);
            }

            // Object name
            string objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                               obj.GetAttributeValueIgnoreCase("TableName") ??
                               obj.GetAttributeValueIgnoreCase("ViewName") ??
                               "Unknown";
            parts.Add(objectName);

            // Join with separator
            return string.Join(_canonicalIdSeparator, parts);
        }

        /// <summary>
        /// Maps an id to a hyphenated form for element ids. The characters '.', ' ' and '/' each
        /// become '-', so 'a.b' and 'a b' produce the same result, and all other characters pass
        /// through. Null or blank input yields 'unknown'.
        /// </summary>
        private string EscapeId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "unknown";

            return id
                .Replace(".", "-")
                .Replace(" ", "-")
                .Replace("/", "-");
        }

        /// <summary>
        /// Appends the Mermaid script and its setup, then the closing html tag, to _html, so it has
        /// to be the last write to the builder. Setting startOnLoad to false stops Mermaid from
        /// rendering diagrams by itself when the page loads, leaving rendering to other page
        /// script.
        /// </summary>
        private void AppendHTMLFooter()
        {
            _html.AppendLine("    <script src=\"https://cdn.jsdelivr.net/npm/mermaid@10/dist/mermaid.min.js\"></script>");
            _html.AppendLine("    <script>");
            _html.AppendLine("        mermaid.initialize({ startOnLoad: false, securityLevel: 'loose' });");
            _html.AppendLine("    </script>");

            _html.AppendLine("</html>");
        }
    }
}
