/*
 * Turns XML metadata nodes for data objects into Markdown documentation. The business tabs are
 * built from each object's Documentation/Business child elements, and the Technical View page is
 * built from the attributes and child elements of table and view nodes. Every method appends to a
 * StringBuilder passed in by its caller; the two public generators create that builder, write a
 * table-of-contents marker, hand off to a section method and return the text. GetTechnicalAnchorId
 * is the one place anchor ids are made, so links from the Objects & Entities tab, from references
 * and from lineage point at the headings the technical section writes for the same Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Utilities;

namespace MetadataCompiler
{
    /// <summary>
    /// Partial class containing Markdown Business and Technical rendering logic for the documentation generator.
    /// </summary>
    public partial class DnAMLDocumentationGenerator
    {
        /// <summary>
        /// Appends the markdown Objects & Entities tab content for business documentation.
        /// This tab presents business objects grouped by category with owner details,
        /// descriptions and a link to the technical view of each object.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="businessObjects">List of business objects with documentation</param>
        private void AppendMarkdownBusinessObjectsTab(StringBuilder sb, List<XmlNode> businessObjects)
        {
            // The heading and caption are written before any check, so a null or empty list still
            // produces them, followed by the placeholder line and an early return.
            sb.AppendLine("### Objects & Entities");
            sb.AppendLine();

            sb.AppendLine("_Business objects grouped by category._");
            sb.AppendLine();

            if (businessObjects == null || businessObjects.Count == 0)
            {
                sb.AppendLine("_No objects found._");
                sb.AppendLine();
                return;
            }

            // Group business objects by category, defaulting to "Uncategorized" for missing
            var objectsByCategory = new Dictionary<string, List<XmlNode>>(StringComparer.OrdinalIgnoreCase);
            // The dictionary ignores case, so "Finance" and "finance" share one bucket whose key
            // keeps whichever spelling came first. Objects without a Documentation/Business node
            // are dropped here and never appear in any table of this tab.
            foreach (var obj in businessObjects)
            {
                var businessNode = obj.SelectSingleNode("Documentation/Business");
                if (businessNode != null)
                {
                    // A missing Category element gives "Uncategorized", but an element that is
                    // present and empty gives the empty string, which is only relabelled when the
                    // category heading is written below.
                    var category = businessNode.SelectSingleNode("Category")?.InnerText ?? "Uncategorized";
                    if (!objectsByCategory.ContainsKey(category))
                    {
                        objectsByCategory[category] = new List<XmlNode>();
                    }
                    objectsByCategory[category].Add(obj);
                }
            }

            // Reached when the list had entries but none of them carried Documentation/Business.
            // For example, three objects with only technical documentation produce this message
            // rather than empty tables.
            if (objectsByCategory.Count == 0)
            {
                sb.AppendLine("_No business objects available._");
                sb.AppendLine();
                return;
            }

            // For each category create a table with a single technical-view link
            foreach (var category in objectsByCategory.OrderBy(c => c.Key))
            {
                // Categories are ordered by key with the default string comparer, so an empty or
                // whitespace key sorts first and is titled "Uncategorized" at this point.
                var categoryName = string.IsNullOrWhiteSpace(category.Key) ? "Uncategorized" : category.Key;
                sb.AppendLine($"#### {EscapeMarkdown(categoryName)}");
                sb.AppendLine();

                // Table with Technical View link as its own column
                sb.AppendLine("| Object | Type | Description | Owner | Technical Details |");
                // The header and separator fix five columns, so each row written below must emit
                // exactly five cells or the table breaks.
                sb.AppendLine("|--------|------|-------------|-------|-------------------|");

                // Output each object as a table row
                foreach (var obj in category.Value.OrderBy(o => o.GetAttributeValueIgnoreCase("ObjectName")))
                {
                    // Rows are ordered by the ObjectName attribute alone, and null keys sort
                    // first. Objects named only through TableName or ViewName therefore come ahead
                    // of those with an ObjectName. Id defaults to empty so the link test below can
                    // simply skip it.
                    var objectId = obj.GetAttributeValueIgnoreCase("Id") ?? "";
                    // The name falls back from ObjectName to TableName, then ViewName, then
                    // "Unknown". The same chain is used by every method that prints an object
                    // name.
                    var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ?? obj.GetAttributeValueIgnoreCase("TableName") ?? obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
                    var objectType = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Unknown";
                    var businessNode = obj.SelectSingleNode("Documentation/Business");
                    var description = businessNode?.SelectSingleNode("Description")?.InnerText ?? "";
                    var owner = businessNode?.SelectSingleNode("Owner")?.InnerText ?? "";
                    
                    var cleanDescription = EscapeMarkdown(description);
                    var cleanOwner = EscapeMarkdown(owner);
                    
                    // Format object name as code
                    var objectNameCode = $"`{EscapeMarkdown(objectName)}`";

                    // Build a single Technical View link in its own column (if we have an Id)
                    var technicalLink = "";
                    // Objects without an Id get an empty last cell instead of a link, keeping the
                    // row at five cells.
                    if (!string.IsNullOrWhiteSpace(objectId))
                    {
                        // The anchor matches the one AppendMarkdownTechnicalObject writes for the
                        // same Id, so Id "dbo.Customer" links to "#tech-dbo.Customer". That
                        // heading is only written for objects whose ObjectType is Table or View.
                        var techAnchor = GetTechnicalAnchorId(objectId);
                        technicalLink = $"[Technical View](#{techAnchor})";
                    }

                    // Each free-text value goes through EscapeMarkdown before entering a cell; the
                    // name cell wraps the escaped name in backticks.
                    sb.AppendLine($"| {objectNameCode} | {EscapeMarkdown(objectType)} | {cleanDescription} | {cleanOwner} | {technicalLink} |");
                }

                sb.AppendLine();
            }
        }

        /// <summary>
        /// Appends the markdown KPIs & Metrics tab content for business documentation.
        /// This tab shows validity periods and descriptions of objects.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        private void AppendMarkdownBusinessKpisTab(StringBuilder sb)
        {
            // Unlike the Objects & Entities tab, this tab takes no object list and reads
            // GetTopLevelObjects itself.
            sb.AppendLine("### KPIs & Metrics");
            sb.AppendLine();

            sb.AppendLine("_Business metrics and validity periods for objects._");
            sb.AppendLine();

            // An object qualifies if either a ValidFrom or a ValidUntil element exists, even an
            // empty one. An object with only ValidUntil gets an empty Valid From cell.
            var validityObjects = GetTopLevelObjects()
                .Where(o => o.SelectSingleNode("Documentation/Business/ValidFrom") != null ||
                            o.SelectSingleNode("Documentation/Business/ValidUntil") != null)
                .ToList();

            // An empty selection writes the placeholder instead of a table that has a header and
            // no rows.
            if (validityObjects == null || validityObjects.Count == 0)
            {
                sb.AppendLine("_No KPIs or metrics defined._");
                sb.AppendLine();
                return;
            }

            // Table header for KPIs
            sb.AppendLine("| Object | Valid From | Valid Until | Description |");
            sb.AppendLine("|--------|------------|-------------|-------------|");

            // Table rows for KPIs
            foreach (var obj in validityObjects)
            {
                // Rows follow the order GetTopLevelObjects returned; nothing is sorted here.
                var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ?? obj.GetAttributeValueIgnoreCase("TableName") ?? obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
                var businessNode = obj.SelectSingleNode("Documentation/Business");
                // The filter above only admits objects that have a Documentation/Business path, so
                // this test passes for each selected object and each one yields a row.
                if (businessNode != null)
                {
                    var validFrom = businessNode.SelectSingleNode("ValidFrom")?.InnerText ?? "";
                    var validUntil = businessNode.SelectSingleNode("ValidUntil")?.InnerText ?? "";
                    var description = businessNode.SelectSingleNode("Description")?.InnerText ?? "";

                    // Validity values are printed as the raw element text; no date parsing or
                    // reformatting happens.
                    sb.AppendLine($"| `{EscapeMarkdown(objectName)}` | {EscapeMarkdown(validFrom)} | {EscapeMarkdown(validUntil)} | {EscapeMarkdown(description)} |");
                }
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Appends the markdown Ownership tab content for business documentation.
        /// Presents owner, steward and category details and a per-owner summary table.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        private void AppendMarkdownBusinessOwnershipTab(StringBuilder sb)
        {
            sb.AppendLine("### Ownership");
            sb.AppendLine();

            sb.AppendLine("_Ownership information for business objects._");
            sb.AppendLine();

            // Selection requires an Owner or a Steward element. An object that has only a Category
            // is left out of both the detail table and the summary.
            var ownershipObjects = GetTopLevelObjects()
                .Where(o => o.SelectSingleNode("Documentation/Business/Owner") != null ||
                            o.SelectSingleNode("Documentation/Business/Steward") != null)
                .ToList();

            if (ownershipObjects == null || ownershipObjects.Count == 0)
            {
                sb.AppendLine("_No ownership information available._");
                sb.AppendLine();
                return;
            }

            // Table header for ownership
            sb.AppendLine("| Object | Owner | Steward | Category |");
            sb.AppendLine("|--------|-------|---------|----------|");

            // Table rows for ownership
            foreach (var obj in ownershipObjects)
            {
                // Detail rows keep the order GetTopLevelObjects returned.
                var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ?? obj.GetAttributeValueIgnoreCase("TableName") ?? obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
                var businessNode = obj.SelectSingleNode("Documentation/Business");
                if (businessNode != null)
                {
                    var owner = businessNode.SelectSingleNode("Owner")?.InnerText ?? "";
                    var steward = businessNode.SelectSingleNode("Steward")?.InnerText ?? "";
                    // Category is shown raw here and is empty when missing, unlike the
                    // "Uncategorized" default used in the Objects & Entities tab.
                    var category = businessNode.SelectSingleNode("Category")?.InnerText ?? "";

                    sb.AppendLine($"| `{EscapeMarkdown(objectName)}` | {EscapeMarkdown(owner)} | {EscapeMarkdown(steward)} | {EscapeMarkdown(category)} |");
                }
            }

            sb.AppendLine();

            // Ownership summary
            sb.AppendLine("#### Ownership Summary");
            sb.AppendLine();

            sb.AppendLine("_Number of objects per owner._");
            sb.AppendLine();

            // Counting walks the same selection, so steward-only objects are counted under
            // "Unassigned". For example, owners "Finance" and "finance" plus one steward-only
            // object give Finance 2 and Unassigned 1, because the key ignores case and keeps the
            // first spelling.
            var ownerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var obj in ownershipObjects)
            {
                // An Owner element that is present but empty is counted under the empty key and
                // appears as a blank owner cell, separate from "Unassigned".
                var owner = obj.SelectSingleNode("Documentation/Business/Owner")?.InnerText ?? "Unassigned";
                if (!ownerCounts.ContainsKey(owner))
                {
                    ownerCounts[owner] = 0;
                }
                ownerCounts[owner]++;
            }

            sb.AppendLine("| Owner | Objects |");
            // The colon on the right of the separator right-aligns the count column.
            sb.AppendLine("|-------|--------:|");
            // Owners with the most objects are listed first.
            foreach (var owner in ownerCounts.OrderByDescending(o => o.Value))
            {
                sb.AppendLine($"| {EscapeMarkdown(owner.Key)} | {owner.Value} |");
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Generates a markdown page with the Technical tab content for all top‑level
        /// technical objects.
        /// </summary>
        /// <returns>Markdown string with the Technical documentation.</returns>
        public string GenerateMarkdownTechnical()
        {
            // A new builder is made on each call, so the returned page holds only the
            // table-of-contents marker and the Technical View section.
            var sb = new StringBuilder();

            // The full top-level list is passed on unfiltered; narrowing it to tables and views
            // happens inside AppendMarkdownTechnicalSection.
            var topLevelObjects = GetTopLevelObjects();

            // Add a simple Table of Contents placeholder
            sb.AppendLine("[[_TOC_]]");
            sb.AppendLine();

            // Technical section grouped by source or folder
            AppendMarkdownTechnicalSection(sb, topLevelObjects);

            return sb.ToString();
        }

        /// <summary>
        /// Appends the markdown Technical View content for technical documentation.
        /// This section is intended for data engineers and developers and focuses
        /// on technical artefacts such as tables, columns, references, lineage and load config.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="topLevelObjects">List of top-level technical objects</param>
        private void AppendMarkdownTechnicalSection(StringBuilder sb, List<XmlNode> topLevelObjects)
        {
            sb.AppendLine("## Technical View");
            sb.AppendLine();

            sb.AppendLine("_Technical documentation for data engineers and developers._");
            sb.AppendLine();

            // The folder names in this note are fixed text; the real group titles come from
            // DetermineSourceOrFolderForObject.
            sb.AppendLine("> Objects are grouped by their Source or Folder (e.g. LS_SapHCM, LS_SapSF, Bronze, Silver).");
            sb.AppendLine("> Within each group, you will find the full technical metadata, columns, references, lineage and load configuration.");
            sb.AppendLine();

            // Filter technical objects - only Tables and Views
            var technicalObjects = topLevelObjects
                .Where(o =>
                {
                    // The type comparison ignores case, so "table" and "VIEW" both qualify.
                    // Objects with no ObjectType, or any other type, are left off the whole page,
                    // and so have no anchor for links to reach.
                    var objType = o.GetAttributeValueIgnoreCase("ObjectType");
                    return string.Equals(objType, "Table", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(objType, "View", StringComparison.OrdinalIgnoreCase);
                })
                .ToList();

            // When nothing passes the filter, the intro block has already been written and only
            // the placeholder follows it.
            if (!technicalObjects.Any())
            {
                sb.AppendLine("_No technical objects available._");
                sb.AppendLine();
                return;
            }

            // Objects are grouped by the name DetermineSourceOrFolderForObject returns, and a
            // null, empty or whitespace name is merged into "Unassigned". GroupBy compares keys
            // exactly, so "Bronze" and "bronze" would form two separate groups.
            var technicalGroups = technicalObjects
                .GroupBy(o =>
                {
                    // Prefer an explicit source/folder name if defined; otherwise
                    // fall back to a generic "Unassigned" bucket.
                    var name = DetermineSourceOrFolderForObject(o);
                    return string.IsNullOrWhiteSpace(name) ? "Unassigned" : name;
                })
                .OrderBy(g => g.Key)
                .ToList();

            foreach (var group in technicalGroups)
            {
                var folderName = group.Key;

                sb.AppendLine($"### {EscapeMarkdown(folderName)}");
                sb.AppendLine();

                // For easier navigation, list all tables/views in this folder up front.
                var folderObjectNames = group
                    .Select(o =>
                    {
                        // Each list entry is "schema.name", or just the name when SchemaName is
                        // blank. For example, SchemaName "dbo" and TableName "Customer" give
                        // "dbo.Customer".
                        var schemaName = o.GetAttributeValueIgnoreCase("SchemaName") ?? "";
                        var name = o.GetAttributeValueIgnoreCase("ObjectName")
                                   ?? o.GetAttributeValueIgnoreCase("TableName")
                                   ?? o.GetAttributeValueIgnoreCase("ViewName")
                                   ?? "Unknown";
                        return string.IsNullOrWhiteSpace(schemaName)
                            ? name
                            : $"{schemaName}.{name}";
                    })
                    .OrderBy(n => n)
                    .ToList();

                // The list is sorted on the combined string, while the sections below sort
                // attribute by attribute. An object "Zeta" with no schema is listed after
                // "dbo.Alpha", yet its section comes first because a null SchemaName sorts before
                // "dbo".
                if (folderObjectNames.Count > 0)
                {
                    sb.AppendLine("Objects:");
                    sb.AppendLine();
                    foreach (var nameItem in folderObjectNames)
                    {
                        sb.AppendLine($"- {EscapeMarkdown(nameItem)}");
                    }
                    sb.AppendLine();
                }

                // The sort keys run from schema to name attributes, with nulls first at every
                // level, which gives a deterministic section order within each group.
                var orderedObjects = group
                    .OrderBy(o => o.GetAttributeValueIgnoreCase("SchemaName"))
                    .ThenBy(o => o.GetAttributeValueIgnoreCase("ObjectName"))
                    .ThenBy(o => o.GetAttributeValueIgnoreCase("TableName"))
                    .ThenBy(o => o.GetAttributeValueIgnoreCase("ViewName"))
                    .ToList();

                foreach (var obj in orderedObjects)
                {
                    // The blank line after each object keeps its last table apart from the next
                    // object's heading.
                    AppendMarkdownTechnicalObject(sb, obj);
                    sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Appends a single technical object to the markdown output.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="obj">The technical object XmlNode</param>
        private void AppendMarkdownTechnicalObject(StringBuilder sb, XmlNode obj)
        {
            // Id defaults to empty, and GetTechnicalAnchorId turns that into "tech-unknown", so
            // several objects without an Id would share one anchor.
            var objectId = obj.GetAttributeValueIgnoreCase("Id") ?? "";
            var objectName = obj.GetAttributeValueIgnoreCase("ObjectName")
                             ?? obj.GetAttributeValueIgnoreCase("TableName")
                             ?? obj.GetAttributeValueIgnoreCase("ViewName")
                             ?? "Unknown";
            // ObjectType defaults to "Table" here, while the metadata table defaults to "Unknown".
            // On the Technical View path the type filter ensures the attribute is present.
            var objectType = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Table";
            var schemaName = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "";
            var technicalDescription = obj.SelectSingleNode("Documentation/Technical/Description")?.InnerText ?? "";

            // These presence checks decide which optional sub-sections are written; one matching
            // child element is enough to switch a sub-section on.
            var hasReferences = obj.SelectSingleNode("References/Reference") != null;
            var hasLineage = obj.SelectSingleNode("Origins/Object") != null;
            var hasLoad = obj.SelectSingleNode("Load") != null;

            // Object header
            var fullName = !string.IsNullOrWhiteSpace(schemaName) ? $"{schemaName}.{objectName}" : objectName;

            // Make the heading itself the anchor so links from the Objects & Entities
            // tab and References can jump here reliably.
            var anchorId = GetTechnicalAnchorId(objectId);
            // The output looks like: #### <a id="tech-dbo.Customer"></a>dbo.Customer `[Table]`.
            // The id sits in an inline HTML element, so the link target does not depend on how a
            // renderer turns heading text into an id.
            sb.AppendLine($"#### <a id=\"{anchorId}\"></a>{EscapeMarkdown(fullName)}  `[{EscapeMarkdown(objectType)}]`");
            sb.AppendLine();

            // The raw Id is printed on its own line; a blank Id leaves empty backticks.
            sb.AppendLine($"`{EscapeMarkdown(objectId)}`");
            sb.AppendLine();

            // Without a technical description a sentence is built from the type and schema. For
            // example, ObjectType "View" with no SchemaName gives "View in default schema".
            var descriptionText = !string.IsNullOrWhiteSpace(technicalDescription)
                ? technicalDescription
                : (objectType + " in " + (string.IsNullOrWhiteSpace(schemaName) ? "default schema" : schemaName));
            sb.AppendLine(EscapeMarkdown(descriptionText));
            sb.AppendLine();

            // Metadata table
            AppendMarkdownTechnicalMetadata(sb, obj);

            // Columns table
            AppendMarkdownTechnicalColumns(sb, obj);

            // References
            if (hasReferences)
            {
                // Sub-sections always come in this order: metadata, columns, references, lineage,
                // load. The last three appear only when their flags above were set.
                AppendMarkdownTechnicalReferences(sb, obj);
            }

            // Lineage
            if (hasLineage)
            {
                AppendMarkdownTechnicalLineage(sb, obj);
            }

            // Load config
            if (hasLoad)
            {
                AppendMarkdownTechnicalLoad(sb, obj);
            }
        }

        /// <summary>
        /// Builds an HTML anchor id for a technical object.
        /// Characters other than letters, digits, '.', '-' and '_' are replaced with '-'
        /// and the id is prefixed with "tech-".
        /// </summary>
        /// <param name="objectId">The logical Id of the object.</param>
        /// <returns>Sanitised anchor id, or "tech-unknown" when no Id is given.</returns>
        private static string GetTechnicalAnchorId(string objectId)
        {
            // Any blank Id maps to the same fallback anchor.
            if (string.IsNullOrWhiteSpace(objectId))
            {
                return "tech-unknown";
            }

            var sb = new StringBuilder("tech-");
            foreach (var ch in objectId)
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so an "ü" is
                // kept. Every other character becomes exactly one hyphen, so the length is kept:
                // "dbo.Customer Orders" gives "tech-dbo.Customer-Orders", and "a b" and "a/b" both
                // give "tech-a-b".
                if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_')
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append('-');
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends the metadata table for a technical object.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="obj">The object XmlNode</param>
        private void AppendMarkdownTechnicalMetadata(StringBuilder sb, XmlNode obj)
        {
            // Id has no default here, unlike in AppendMarkdownTechnicalObject, and is passed to
            // EscapeMarkdown as read.
            var objectId = obj.GetAttributeValueIgnoreCase("Id");
            var objectType = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Unknown";
            var schemaName = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "";
            var sourceType = obj.GetAttributeValueIgnoreCase("SourceType") ?? "";
            var technicalNode = obj.SelectSingleNode("Documentation/Technical");
            var refreshCycle = technicalNode?.SelectSingleNode("RefreshCycle")?.InnerText ?? "";
            var dataQuality = technicalNode?.SelectSingleNode("DataQuality")?.InnerText ?? "";
            var retention = technicalNode?.SelectSingleNode("Retention")?.InnerText ?? "";
            var partitionKey = technicalNode?.SelectSingleNode("PartitionKey")?.InnerText ?? "";
            // Only direct Column children of the object node are counted. Column elements nested
            // under References/Reference, used as join mappings, are not included.
            var columnCount = obj.SelectNodes("Column")?.Count ?? 0;

            sb.AppendLine("#### Metadata");
            sb.AppendLine();

            // The Type, Object ID and Total Columns rows are always written. Every other row
            // appears only when its value is non-blank, so the table length varies from object to
            // object.
            sb.AppendLine("| Field         | Value |");
            sb.AppendLine("|---------------|-------|");
            sb.AppendLine($"| Type          | `{EscapeMarkdown(objectType)}` |");

            if (!string.IsNullOrWhiteSpace(schemaName))
            {
                sb.AppendLine($"| Schema        | {EscapeMarkdown(schemaName)} |");
            }

            if (!string.IsNullOrWhiteSpace(sourceType))
            {
                sb.AppendLine($"| Source Type   | {EscapeMarkdown(sourceType)} |");
            }

            sb.AppendLine($"| Object ID     | `{EscapeMarkdown(objectId)}` |");
            sb.AppendLine($"| Total Columns | {columnCount} |");

            if (!string.IsNullOrWhiteSpace(refreshCycle))
            {
                sb.AppendLine($"| Refresh Cycle | {EscapeMarkdown(refreshCycle)} |");
            }

            if (!string.IsNullOrWhiteSpace(dataQuality))
            {
                sb.AppendLine($"| Data Quality  | {EscapeMarkdown(dataQuality)} |");
            }

            if (!string.IsNullOrWhiteSpace(retention))
            {
                sb.AppendLine($"| Retention     | {EscapeMarkdown(retention)} |");
            }

            if (!string.IsNullOrWhiteSpace(partitionKey))
            {
                sb.AppendLine($"| Partition Key | `{EscapeMarkdown(partitionKey)}` |");
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Appends the columns table for a technical object.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="obj">The object XmlNode</param>
        private void AppendMarkdownTechnicalColumns(StringBuilder sb, XmlNode obj)
        {
            // Columns are listed in document order; the Ordinal attribute is printed but not used
            // for sorting.
            var columns = obj.SelectNodes("Column");

            sb.AppendLine("#### Columns");
            sb.AppendLine();

            if (columns == null || columns.Count == 0)
            {
                sb.AppendLine("_No columns defined._");
                sb.AppendLine();
                return;
            }

            sb.AppendLine("| # | Name | Data Type | Nullable | Keys | Origin |");
            sb.AppendLine("|---|------|-----------|----------|------|--------|");

            foreach (XmlNode column in columns)
            {
                // Every attribute defaults to empty, so a missing attribute gives an empty cell,
                // and the string comparisons below never see null.
                var ordinal = column.GetAttributeValueIgnoreCase("Ordinal") ?? "";
                var columnName = column.GetAttributeValueIgnoreCase("ColumnName") ?? "";
                var dataType = column.GetAttributeValueIgnoreCase("DataType") ?? "";
                var length = column.GetAttributeValueIgnoreCase("Length") ?? "";
                var precision = column.GetAttributeValueIgnoreCase("NumericPrecision") ?? "";
                var scale = column.GetAttributeValueIgnoreCase("NumericScale") ?? "";
                var isNullable = column.GetAttributeValueIgnoreCase("IsNullable") ?? "";
                var isPk = column.GetAttributeValueIgnoreCase("IsPK") ?? "";
                var isBk = column.GetAttributeValueIgnoreCase("IsBK") ?? "";
                var isTech = column.GetAttributeValueIgnoreCase("IsTechnical") ?? "";
                var originColumnName = column.GetAttributeValueIgnoreCase("OriginColumnName") ?? "";
                var originId = column.GetAttributeValueIgnoreCase("OriginId") ?? "";

                // Length takes precedence over precision. For example, "nvarchar" with Length "50"
                // gives "nvarchar(50)", "decimal" with precision "18" and scale "2" gives
                // "decimal(18,2)", and precision without scale gives "decimal(18)". A scale on its
                // own is ignored.
                var dataTypeFormatted = dataType;
                if (!string.IsNullOrWhiteSpace(length))
                {
                    dataTypeFormatted += $"({length})";
                }
                else if (!string.IsNullOrWhiteSpace(precision))
                {
                    dataTypeFormatted += $"({precision}";
                    if (!string.IsNullOrWhiteSpace(scale))
                    {
                        dataTypeFormatted += $",{scale}";
                    }
                    dataTypeFormatted += ")";
                }

                string nullText = "";
                // The comparison is exact, so only "1" and "0" are recognised; "true" or "Y"
                // leaves the Nullable cell blank.
                if (isNullable == "1")
                    nullText = "NULL";
                else if (isNullable == "0")
                    nullText = "NOT NULL";

                // Flags keep a fixed PK, BK, Tech order. For example, a column with IsPK and
                // IsTechnical set to "1" shows "PK, Tech".
                var flags = new List<string>();
                if (isPk == "1") flags.Add("PK");
                if (isBk == "1") flags.Add("BK");
                if (isTech == "1") flags.Add("Tech");
                var flagsDisplay = string.Join(", ", flags);

                // An origin is shown only when OriginColumnName is set. OriginColumnName "CUST_ID"
                // with OriginId "src.Customer" gives "CUST_ID (src.Customer)", while an OriginId
                // on its own leaves the cell empty.
                var origin = "";
                if (!string.IsNullOrWhiteSpace(originColumnName))
                {
                    origin = originColumnName;
                    if (!string.IsNullOrWhiteSpace(originId))
                    {
                        origin += $" ({originId})";
                    }
                }

                sb.AppendLine($"| {EscapeMarkdown(ordinal)} | {EscapeMarkdown(columnName)} | {EscapeMarkdown(dataTypeFormatted)} | {EscapeMarkdown(nullText)} | {EscapeMarkdown(flagsDisplay)} | {EscapeMarkdown(origin)} |");
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Appends the references table for a technical object.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="obj">The object XmlNode</param>
        private void AppendMarkdownTechnicalReferences(StringBuilder sb, XmlNode obj)
        {
            // Only the first References element is read, and its Reference children are taken in
            // document order.
            var referenceNodes = obj.SelectSingleNode("References")?.SelectNodes("Reference");

            sb.AppendLine("#### References");
            sb.AppendLine();

            if (referenceNodes == null || referenceNodes.Count == 0)
            {
                sb.AppendLine("_No references defined._");
                sb.AppendLine();
                return;
            }

            foreach (XmlNode referenceNode in referenceNodes)
            {
                var referenceName = referenceNode.GetAttributeValueIgnoreCase("ReferenceName") ?? "Unnamed";
                var foreignObjectId = referenceNode.GetAttributeValueIgnoreCase("ForeignObjectId") ?? "";
                var primaryObjectId = referenceNode.GetAttributeValueIgnoreCase("PrimaryObjectId") ?? "";
                var inferredMember = referenceNode.GetAttributeValueIgnoreCase("InferredMember");

                // Only the exact value "1" marks a reference as inferred and adds the italic
                // suffix after the bold name.
                var inferredSuffix = inferredMember == "1" ? " _(Inferred)_" : string.Empty;

                // For readability, render the referenced object as a link back to
                // its corresponding technical section. This uses the same logical
                // Id values that are emitted elsewhere in the Technical View.
                var primaryAnchorId = GetTechnicalAnchorId(primaryObjectId);
                // A link is made only for a non-blank PrimaryObjectId. Its target is the heading
                // anchor for that Id, which exists on the page only when that object is a Table or
                // View.
                var primaryObjectLink = !string.IsNullOrWhiteSpace(primaryObjectId)
                    ? $"[{EscapeMarkdown(primaryObjectId)}](#{primaryAnchorId})"
                    : "";

                // Use bold text for reference name
                sb.AppendLine($"**{EscapeMarkdown(referenceName)}**{inferredSuffix}");
                sb.AppendLine();

                // Add foreign key → primary key arrow notation if either object is available
                // Foreign object is shown as code (no link) and primary as a link back to
                // its Technical section entry.
                if (!string.IsNullOrWhiteSpace(foreignObjectId) || !string.IsNullOrWhiteSpace(primaryObjectId))
                {
                    // With both Ids set the line reads "`dbo.Order` →
                    // [dbo.Customer](#tech-dbo.Customer)". When only the foreign Id is set, the
                    // arrow has nothing on its right side.
                    var foreignRef = !string.IsNullOrWhiteSpace(foreignObjectId)
                        ? $"`{EscapeMarkdown(foreignObjectId)}`"
                        : "";

                    var primaryRef = !string.IsNullOrWhiteSpace(primaryObjectLink)
                        ? primaryObjectLink
                        : (!string.IsNullOrWhiteSpace(primaryObjectId)
                            ? $"`{EscapeMarkdown(primaryObjectId)}`"
                            : "");

                    if (!string.IsNullOrWhiteSpace(foreignRef) || !string.IsNullOrWhiteSpace(primaryRef))
                    {
                        sb.AppendLine($"{foreignRef} → {primaryRef}");
                        sb.AppendLine();
                    }
                }

                // Column-pair mappings are the Column children of each Reference. A mapping
                // without a ComparisonOperator is shown with "=".
                var mappingNodes = referenceNode.SelectNodes("Column");
                if (mappingNodes != null && mappingNodes.Count > 0)
                {
                    sb.AppendLine("| Foreign Column | Operator | Primary Column |");
                    sb.AppendLine("|----------------|----------|---------------|");

                    foreach (XmlNode mapping in mappingNodes)
                    {
                        var foreignColumn = mapping.GetAttributeValueIgnoreCase("ForeignColumnName") ?? "";
                        var primaryColumn = mapping.GetAttributeValueIgnoreCase("PrimaryColumnName") ?? "";
                        var comparisonOperator = mapping.GetAttributeValueIgnoreCase("ComparisonOperator") ?? "=";

                        sb.AppendLine($"| {EscapeMarkdown(foreignColumn)} | {EscapeMarkdown(comparisonOperator)} | {EscapeMarkdown(primaryColumn)} |");
                    }

                    sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Appends the lineage table for a technical object.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="obj">The object XmlNode</param>
        private void AppendMarkdownTechnicalLineage(StringBuilder sb, XmlNode obj)
        {
            // Only the first Origins element is used.
            var origins = obj.SelectSingleNode("Origins");

            sb.AppendLine("#### Lineage");
            sb.AppendLine();

            if (origins == null)
            {
                sb.AppendLine("_No lineage information available._");
                sb.AppendLine();
                return;
            }

            // The Behaviour table is written only when that attribute is non-blank. Without it,
            // the Lineage heading is followed directly by the origin blocks.
            var behaviour = origins.GetAttributeValueIgnoreCase("Behaviour") ?? "";
            if (!string.IsNullOrWhiteSpace(behaviour))
            {
                sb.AppendLine("| Field     | Value |");
                sb.AppendLine("|-----------|-------|");
                sb.AppendLine($"| Behaviour | `{EscapeMarkdown(behaviour)}` |");
                sb.AppendLine();
            }

            var lineageObjects = origins.SelectNodes("Object");
            // An Origins element with no Object children ends the section after the optional
            // Behaviour table.
            if (lineageObjects == null || lineageObjects.Count == 0)
            {
                return;
            }

            foreach (XmlNode lineageObject in lineageObjects)
            {
                var originId = lineageObject.GetAttributeValueIgnoreCase("Id") ?? "";
                var originAliasName = lineageObject.GetAttributeValueIgnoreCase("AliasName") ?? "";

                // Show the origin as a link back to its definition in the Technical view.
                var originAnchorId = GetTechnicalAnchorId(originId);
                // For Id "stg.Customer" with AliasName "c" this becomes "Origin:
                // [stg.Customer](#tech-stg.Customer) (AS c)". A blank Id still yields a link, with
                // empty text, pointing at "tech-unknown".
                var originHeading = $"Origin: [{EscapeMarkdown(originId)}](#{originAnchorId})";
                if (!string.IsNullOrWhiteSpace(originAliasName))
                {
                    // The alias is added outside the link brackets, so only the Id is clickable.
                    originHeading = originHeading + " (AS " + EscapeMarkdown(originAliasName) + ")";
                }

                sb.AppendLine($"**{originHeading}**");
                sb.AppendLine();

                // SourceId and TargetId are printed raw and are not turned into links, unlike the
                // origin heading.
                var mappingNodes = lineageObject.SelectNodes("Mapping");
                if (mappingNodes != null && mappingNodes.Count > 0)
                {
                    sb.AppendLine("| Source | Target |");
                    sb.AppendLine("|--------|--------|");

                    foreach (XmlNode mapping in mappingNodes)
                    {
                        var sourceId = mapping.GetAttributeValueIgnoreCase("SourceId") ?? "";
                        var targetId = mapping.GetAttributeValueIgnoreCase("TargetId") ?? "";
                        sb.AppendLine($"| {EscapeMarkdown(sourceId)} | {EscapeMarkdown(targetId)} |");
                    }
                    sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Appends the load config table for a technical object.
        /// </summary>
        /// <param name="sb">The StringBuilder for markdown output</param>
        /// <param name="obj">The object XmlNode</param>
        private void AppendMarkdownTechnicalLoad(StringBuilder sb, XmlNode obj)
        {
            var load = obj.SelectSingleNode("Load");

            sb.AppendLine("#### Load Config");
            sb.AppendLine();

            if (load == null)
            {
                sb.AppendLine("_No load configuration defined._");
                sb.AppendLine();
                return;
            }

            // Load values come from the text of child elements, whereas column, reference and
            // lineage data are read from attributes.
            var loadType = load.SelectSingleNode("Type")?.InnerText ?? "";
            var schedule = load.SelectSingleNode("Schedule")?.InnerText ?? "";
            var window = load.SelectSingleNode("Window")?.InnerText ?? "";
            var sla = load.SelectSingleNode("SLA")?.InnerText ?? "";

            // The header is always written, so when all four values are blank the table has a
            // header and no rows.
            sb.AppendLine("| Field     | Value |");
            sb.AppendLine("|-----------|-------|");

            if (!string.IsNullOrWhiteSpace(loadType))
            {
                sb.AppendLine($"| Load Type | `{EscapeMarkdown(loadType)}` |");
            }

            if (!string.IsNullOrWhiteSpace(schedule))
            {
                sb.AppendLine($"| Schedule  | {EscapeMarkdown(schedule)} |");
            }

            if (!string.IsNullOrWhiteSpace(window))
            {
                sb.AppendLine($"| Window    | {EscapeMarkdown(window)} |");
            }

            if (!string.IsNullOrWhiteSpace(sla))
            {
                sb.AppendLine($"| SLA       | {EscapeMarkdown(sla)} |");
            }

            sb.AppendLine();
        }

        /// <summary>
        /// Generates a markdown page with the Governance tab content for all
        /// top‑level objects.
        /// </summary>
        public string GenerateMarkdownGovernance()
        {
            // This follows the same pattern as GenerateMarkdownTechnical: a new builder, the
            // table-of-contents marker, then the full top-level list handed to
            // AppendMarkdownGovernanceSection.
            var sb = new StringBuilder();
            var topLevelObjects = GetTopLevelObjects();

            // Add a simple Table of Contents placeholder
            sb.AppendLine("[[_TOC_]]");
            sb.AppendLine();

            // Governance section
            AppendMarkdownGovernanceSection(sb, topLevelObjects);

            return sb.ToString();
        }
    }
}
