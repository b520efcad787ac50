/*
 * Builds the HTML fragments for three sidebar panels (home, business and technical) from the
 * metadata XML held in `_metadata`, the top-level objects returned by `GetTopLevelObjects`, and
 * the `_glossaryTerms` collection. Each generator fills its own `StringBuilder` and returns a
 * closed `<div>`. Only the home panel is emitted visible; the business and technical panels start
 * with `display:none`. Clicks and dropdowns call script functions by name, such as `showView`,
 * `navigateToTechnicalSource`, `filterBusinessObjects` and `showTechnicalObject`. Each list item
 * carries `data-*` attributes whose escaped values are built the same way as the escaped option
 * values of the matching filter dropdowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;			// needed for SecurityElement.Escape()
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Xml;
using static System.Net.Mime.MediaTypeNames;
using static System.Reflection.Metadata.BlobBuilder;
using Utilities;
using static Utilities.XmlNodeExtensions;
using Microsoft.VisualBasic;

namespace MetadataCompiler
{
    public partial class DnAMLDocumentationGenerator
    {
        // Encodes a value for a single-quoted JavaScript string inside an HTML attribute.
        private static string JsStringInAttribute(string value)
        {
            // Encoding runs in two layers, in an order that matters: first as a JavaScript string
            // literal, then with XML/HTML entity escaping. The browser decodes attribute entities
            // before the script engine parses the handler, so reversing the steps would let entity
            // output be read as script syntax. A null value becomes an empty string instead of
            // throwing.
            return SecurityElement.Escape(JavaScriptEncoder.Default.Encode(value ?? string.Empty));
        }

        /// <summary>
        /// Builds the visible landing sidebar. It has a fixed Quick Navigation list with a count
        /// per view. A Data Sources list follows, present only when statistics report sources. A
        /// Folders list comes last, present only when root-level folders exist. Each source or
        /// folder entry shows how many top-level objects belong to it.
        /// </summary>
        private string GenerateHomeSidebar()
        {
            var html = new StringBuilder();

            // Both values are computed once here and reused by every count below, including the
            // per-source and per-folder lambdas that scan `topLevelObjects` again for each entry.
            var stats = CalculateStatistics();
            var topLevelObjects = GetTopLevelObjects();

            html.AppendLine("                <div id=\"home-sidebar\" class=\"sidebar-view-content\">");

            // Quick navigation
            html.AppendLine("                    <div class=\"sidebar-section\">");
            html.AppendLine("                        <div class=\"sidebar-section-title\">Quick Navigation</div>");
            html.AppendLine("                        <ul class=\"object-list\">");
            // Counts only top-level objects that have a direct `Documentation/Business` child.
            // Objects without business documentation are left out of this badge.
            var businessCount = topLevelObjects.Count(o => o.SelectSingleNode("Documentation/Business") != null);
            html.AppendLine("                            <li class=\"object-item\" onclick=\"showView('business')\">");
            html.AppendLine("                                <span class=\"object-icon\">📊</span>");
            html.AppendLine("                                <span>Business View</span>");
            html.AppendLine($"                                <span class=\"object-count\">{businessCount}</span>");
            html.AppendLine("                            </li>");
            // The Technical View badge comes from the statistics object, not from counting
            // `topLevelObjects` here, so it follows whatever `CalculateStatistics` counts.
            html.AppendLine("                            <li class=\"object-item\" onclick=\"showView('technical')\">");
            html.AppendLine("                                <span class=\"object-icon\">⚙️</span>");
            html.AppendLine("                                <span>Technical View</span>");
            html.AppendLine($"                                <span class=\"object-count\">{stats.TotalObjects}</span>");
            html.AppendLine("                            </li>");
            var governanceCount = topLevelObjects.Count(o => o.SelectSingleNode("Documentation/Governance") != null);
            html.AppendLine("                            <li class=\"object-item\" onclick=\"showView('governance')\">");
            html.AppendLine("                                <span class=\"object-icon\">🔒</span>");
            html.AppendLine("                                <span>Governance View</span>");
            html.AppendLine($"                                <span class=\"object-count\">{governanceCount}</span>");
            html.AppendLine("                            </li>");
            html.AppendLine("                            <li class=\"object-item\" onclick=\"showView('glossary')\">");
            html.AppendLine("                                <span class=\"object-icon\">📖</span>");
            html.AppendLine("                                <span>Glossary</span>");
            // The glossary badge is the size of `_glossaryTerms` as it stands when this method
            // runs, so that collection must be filled before the sidebar is generated.
            html.AppendLine($"                                <span class=\"object-count\">{_glossaryTerms.Count}</span>");
            html.AppendLine("                            </li>");
            html.AppendLine("                        </ul>");
            html.AppendLine("                    </div>");

            // Data sources section - uses grouping pattern like technical view but links to detail pages
            if (stats.TotalSources > 0)
            {
                // This section depends on `stats.TotalSources` being positive. The node query
                // below is separate, so the section can still render with an empty list if the two
                // disagree.
                html.AppendLine("                    <div class=\"sidebar-section\">");
                html.AppendLine("                        <div class=\"sidebar-section-title\">Data Sources</div>");
                html.AppendLine("                        <ul class=\"object-list\">");

                // `//` matches `Source` elements under any `Sources` element anywhere in the
                // document, not just at the root.
                var sourceNodes = _metadata.SelectNodes("//Sources/Source");
                if (sourceNodes != null)
                {
                    foreach (XmlNode sourceNode in sourceNodes)
                    {
                        // Missing attributes fall back to "Unknown". Two unnamed sources would
                        // then both show as "Unknown" and share the same count.
                        var sourceName = sourceNode.GetAttributeValueIgnoreCase("Name") ?? "Unknown";
                        var sourceType = sourceNode.GetAttributeValueIgnoreCase("SourceType") ?? "Unknown";
                        var htmlSafeName = SecurityElement.Escape(sourceName);

                        // An object counts toward a source if it sits inside a `Source` element
                        // with that name. If it has no such ancestor, its own `SourceName`
                        // attribute is used instead. Both comparisons ignore case, so an object
                        // nested under `Name="SALES"` counts for a source named "Sales".
                        var objectCount = topLevelObjects.Count(o =>
                        {
                            var sourceAncestor = o.SelectSingleNode("ancestor::Source");
                            if (sourceAncestor != null)
                            {
                                return string.Equals(sourceAncestor.GetAttributeValueIgnoreCase("Name"), sourceName, StringComparison.OrdinalIgnoreCase);
                            }
                            return string.Equals(o.GetAttributeValueIgnoreCase("SourceName"), sourceName, StringComparison.OrdinalIgnoreCase);
                        });

                        // The name goes through `JsStringInAttribute` because it lands inside a
                        // quoted script argument. The visible text just below only needs
                        // `SecurityElement.Escape`.
                        html.AppendLine($"                            <li class=\"object-item\" onclick=\"navigateToTechnicalSource('{JsStringInAttribute(sourceName)}')\">");
                        html.AppendLine("                                <span class=\"object-icon\">💾</span>");
                        html.AppendLine($"                                <span>{htmlSafeName} ({SecurityElement.Escape(sourceType)})</span>");
                        html.AppendLine($"                                <span class=\"object-count\">{objectCount}</span>");
                        html.AppendLine("                            </li>");
                    }
                }

                html.AppendLine("                        </ul>");
                html.AppendLine("                    </div>");
            }

            // Data folders section - uses grouping pattern like technical view but links to detail pages
            var folderNodes = _metadata.SelectNodes("/Metadata/*[@IsFolder='1']");
            // The XPath matches only direct children of the root `Metadata` element whose
            // `IsFolder` attribute is exactly the string '1'. Nested folders and other values such
            // as "true" are not listed.
            if (folderNodes != null && folderNodes.Count > 0)
            {
                html.AppendLine("                    <div class=\"sidebar-section\">");
                html.AppendLine("                        <div class=\"sidebar-section-title\">Folders</div>");
                html.AppendLine("                        <ul class=\"object-list\">");

                foreach (XmlNode folderNode in folderNodes)
                {
                    // The folder label falls back from `Name` to `Id` to "Unknown". The count
                    // lambda below applies the same `Name`-then-`Id` fallback to the ancestor, so
                    // the two can match.
                    var folderName = folderNode.GetAttributeValueIgnoreCase("Name") ?? folderNode.GetAttributeValueIgnoreCase("Id") ?? "Unknown";
                    var htmlSafeName = SecurityElement.Escape(folderName);

                    // Objects with no ancestor marked `IsFolder='1'` return false and count toward
                    // no folder. Names are compared ignoring case.
                    var objectCount = topLevelObjects.Count(o =>
                    {
                        var folderAncestor = o.SelectSingleNode("ancestor::*[@IsFolder='1']");
                        if (folderAncestor == null) return false;
                        var ancestorName = folderAncestor.GetAttributeValueIgnoreCase("Name") ?? folderAncestor.GetAttributeValueIgnoreCase("Id");
                        return string.Equals(ancestorName, folderName, StringComparison.OrdinalIgnoreCase);
                    });

                    // Folder entries call the same `navigateToTechnicalSource` function as source
                    // entries, passing the folder label as if it were a source name.
                    html.AppendLine($"                            <li class=\"object-item\" onclick=\"navigateToTechnicalSource('{JsStringInAttribute(folderName)}')\">");
                    html.AppendLine("                                <span class=\"object-icon\">📁</span>");
                    html.AppendLine($"                                <span>{htmlSafeName}</span>");
                    html.AppendLine($"                                <span class=\"object-count\">{objectCount}</span>");
                    html.AppendLine("                            </li>");
                }

                html.AppendLine("                        </ul>");
                html.AppendLine("                    </div>");
            }

            // Closes the `home-sidebar` wrapper opened at the start. Every branch above appends
            // balanced sections, so the fragment stays well-formed whether or not the optional
            // sections appear.
            html.AppendLine("                </div>");
            return html.ToString();
        }

        /// <summary>
        /// Builds the hidden business panel. It shows optional Category and Owner dropdowns, then
        /// lists business-documented objects grouped under one section per category. Each item
        /// carries `data-category` (on its section) and `data-owner`, whose escaped values are
        /// built the same way as the dropdown options.
        /// </summary>
        private string GenerateBusinessSidebar()
        {
            var html = new StringBuilder();
            // Keeps only top-level objects with `Documentation/Business`. This is the same test
            // the home sidebar uses for its Business View count, so the two numbers agree.
            var businessObjects = GetTopLevelObjects().Where(o => o.SelectSingleNode("Documentation/Business") != null).ToList();

            // The panel starts hidden. Showing it is left to the view-switching script.
            html.AppendLine("                <div id=\"business-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");

            // When there are no business objects, a message is written and both open `div`s are
            // closed before the early return, so no filter or group markup is produced.
            if (businessObjects == null || businessObjects.Count == 0)
            {
                // Show empty state
                html.AppendLine("                    <div class=\"sidebar-section filters\">");
                html.AppendLine("                        <div style=\"padding: 16px; color: var(--text-muted); text-align: center;\">No business objects found</div>");
                html.AppendLine("                    </div>");
                html.AppendLine("                </div>");
                return html.ToString();
            }
            
            // Filters section
            html.AppendLine("                    <div class=\"sidebar-section filters\">");
            html.AppendLine("                        <div class=\"sidebar-section-title\">Filters</div>");
            html.AppendLine("                        <div style=\"padding: 0 16px;\">");
            
            // Get unique categories
            var categories = new HashSet<string>();
            // A missing `Category` element becomes "Uncategorized". An element present but empty
            // gives an empty-string category, because `??` only replaces null. The set is
            // case-sensitive, so "Finance" and "finance" are separate entries.
            foreach (var obj in businessObjects)
            {
                var category = obj.SelectSingleNode("Documentation/Business/Category")?.InnerText ?? "Uncategorized";
                categories.Add(category);
            }
            
            // The dropdown appears only when there are at least two categories, because a single
            // choice would filter nothing.
            if (categories.Count > 1)
            {
                html.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Category</label>");
                html.AppendLine("                            <select id=\"business-category-filter\" onchange=\"filterBusinessObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
                html.AppendLine("                                <option value=\"\">All Categories</option>");
                // The option value and the visible text are escaped identically. The
                // `data-category` attribute on each section below uses the same escaping, so the
                // markup values line up.
                foreach (var category in categories.OrderBy(c => c))
                {
                    html.AppendLine($"                                <option value=\"{SecurityElement.Escape(category)}\">{SecurityElement.Escape(category)}</option>");
                }
                html.AppendLine("                            </select>");
            }
            
            // Get unique owners
            var owners = new HashSet<string>();
            foreach (var obj in businessObjects)
            {
                // Owners that are missing, empty or whitespace-only are skipped, so no blank
                // option appears. Items without an owner still render, with an empty `data-owner`.
                var owner = obj.SelectSingleNode("Documentation/Business/Owner")?.InnerText;
                if (!string.IsNullOrWhiteSpace(owner))
                {
                    owners.Add(owner);
                }
            }
            
            // As with categories, at least two distinct owners are needed before the Owner
            // dropdown is written.
            if (owners.Count > 1)
            {
                html.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Owner</label>");
                html.AppendLine("                            <select id=\"business-owner-filter\" onchange=\"filterBusinessObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
                html.AppendLine("                                <option value=\"\">All Owners</option>");
                foreach (var owner in owners.OrderBy(o => o))
                {
                    html.AppendLine($"                                <option value=\"{SecurityElement.Escape(owner)}\">{SecurityElement.Escape(owner)}</option>");
                }
                html.AppendLine("                            </select>");
            }
            
            html.AppendLine("                        </div>");
            html.AppendLine("                    </div>");
            
            // Group by category
            var groupedObjects = new Dictionary<string, List<XmlNode>>();
            // Grouping reuses the exact category rule from the filter loop, including the
            // "Uncategorized" default. Every section key therefore has a matching dropdown option
            // whenever the dropdown is shown.
            foreach (var obj in businessObjects)
            {
                var category = obj.SelectSingleNode("Documentation/Business/Category")?.InnerText ?? "Uncategorized";
                if (!groupedObjects.ContainsKey(category))
                {
                    groupedObjects[category] = new List<XmlNode>();
                }
                groupedObjects[category].Add(obj);
            }
            
            // Navigation list
            foreach (var group in groupedObjects.OrderBy(g => g.Key))
            {
                // Sections are ordered by category name using the default string ordering. The
                // `data-category` value is escaped the same way as the filter options.
                html.AppendLine($"                    <div class=\"sidebar-section\" data-category=\"{SecurityElement.Escape(group.Key)}\">");
                html.AppendLine($"                        <div class=\"sidebar-section-title\">{SecurityElement.Escape(group.Key)}</div>");
                html.AppendLine($"                        <ul class=\"object-list\">");
                
                // Sorting is by the `ObjectName` attribute only. Objects without it have a null
                // key and sort before named ones, even though they display a `TableName` or
                // `ViewName`.
                foreach (var obj in group.Value.OrderBy(o => o.GetAttributeValueIgnoreCase("ObjectName")))
                {
                    var objectId = obj.GetAttributeValueIgnoreCase("Id");
                    // The display name tries `ObjectName`, then `TableName`, then `ViewName`, and
                    // finally "Unknown".
                    var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ?? 
                                    obj.GetAttributeValueIgnoreCase("TableName") ?? 
                                    obj.GetAttributeValueIgnoreCase("ViewName") ?? 
                                    "Unknown";
                    var objectType = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Table";
                    var owner = obj.SelectSingleNode("Documentation/Business/Owner")?.InnerText ?? "";
                    
                    // Only an exact, case-sensitive "View" gets the eye icon. Any other type,
                    // including the "Table" default for a missing `ObjectType`, gets the table
                    // icon.
                    var icon = objectType == "View" ? "👁️" : "📋";
                    // `BuildCanonicalId` supplies both the `data-object` key and the argument to
                    // `showObjectInView`, so the list item and its click target use the same id.
                    html.AppendLine($"                            <li class=\"object-item\" data-object=\"{BuildCanonicalId(obj)}\" data-owner=\"{SecurityElement.Escape(owner)}\" onclick=\"showObjectInView('{BuildCanonicalId(obj)}', 'business')\">");
                    html.AppendLine($"                                <span class=\"object-icon\">{icon}</span>");
                    html.AppendLine($"                                <span>{SecurityElement.Escape(objectName)}</span>");
                    html.AppendLine($"                            </li>");
                }
                
                html.AppendLine($"                        </ul>");
                html.AppendLine($"                    </div>");
            }

            html.AppendLine("                </div>");
            return html.ToString();
        }

        /// <summary>
        /// Builds the hidden technical panel. It writes Type, Schema and Source/Folder filter
        /// dropdowns, then one section per group from `GetGroupedObjectsForSidebar`. Each object
        /// item carries `data-type`, `data-schema` and `data-sourcefolder` next to its column
        /// count.
        /// </summary>
        private string GenerateTechnicalSidebar()
        {
            var html = new StringBuilder();

            // delegated so we can swap methods easy
            var groupedObjects = GetGroupedObjectsForSidebar();

            html.AppendLine("                <div id=\"technical-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");

            // If grouping returns null or no groups, only a "No objects found" message is emitted
            // and no filter controls appear.
            if (groupedObjects == null || groupedObjects.Count == 0)
            {
                html.AppendLine("                    <div class=\"sidebar-section filters\">");
                html.AppendLine("                        <div style=\"padding: 16px; color: var(--text-muted); text-align: center;\">No objects found</div>");
                html.AppendLine("                    </div>");
                html.AppendLine("                </div>");
                return html.ToString();
            }

            // Collect filter options from all top-level objects across all groups
            var allTech = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Schema options come from all top-level objects whose `ObjectType` is exactly "Table"
            // or "View", not only from the grouped objects. The set ignores case, so "dbo" and
            // "DBO" collapse into one option.
            var allTechTopLevel = GetTopLevelObjects()
                .Where(o =>
                {
                    var ot = o.GetAttributeValueIgnoreCase("ObjectType");
                    return ot == "Table" || ot == "View";
                })
                .ToList();
            if (allTechTopLevel != null)
            {
                foreach (var o in allTechTopLevel)
                {
                    var sch = o.GetAttributeValueIgnoreCase("SchemaName");
                    if (!string.IsNullOrWhiteSpace(sch)) allTech.Add(sch);
                }
            }

            // Collect data sources
            var allSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Source names go into a case-insensitive set that folder names also fill below. A
            // source and a folder that share a name therefore produce one dropdown option.
            var sourceNodes = _metadata.SelectNodes("//Sources/Source");
            if (sourceNodes != null)
            {
                foreach (XmlNode sourceNode in sourceNodes)
                {
                    var sourceName = sourceNode.GetAttributeValueIgnoreCase("Name");
                    if (!string.IsNullOrWhiteSpace(sourceName)) allSources.Add(sourceName);
                }
            }

            // Collect folders into the same set as the sources
            var folderNodes = _metadata.SelectNodes("/Metadata/*[@IsFolder='1']");
            if (folderNodes != null)
            {
                foreach (XmlNode folderNode in folderNodes)
                {
                    // Folder labels use the `Name`-then-`Id` fallback from the home sidebar but
                    // skip blanks instead of using "Unknown". The home sidebar can list an
                    // "Unknown" entry that never appears as a filter option.
                    var folderName = folderNode.GetAttributeValueIgnoreCase("Name") ?? folderNode.GetAttributeValueIgnoreCase("Id");
                    if (!string.IsNullOrWhiteSpace(folderName)) allSources.Add(folderName);
                }
            }


            // Filters
            html.AppendLine("                    <div class=\"sidebar-section filters\">");
            html.AppendLine("                        <div class=\"sidebar-section-title\">Filters</div>");
            html.AppendLine("                        <div style=\"padding: 0 16px;\">");
            html.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Object Type</label>");
            html.AppendLine("                            <select id=\"technical-type-filter\" onchange=\"filterTechnicalObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
            html.AppendLine("                                <option value=\"\">All Types</option>");
            html.AppendLine("                                <option value=\"Table\">Tables</option>");
            html.AppendLine("                                <option value=\"View\">Views</option>");
            html.AppendLine("                            </select>");

            // The Schema dropdown needs at least two distinct schemas, the same threshold the
            // business filters use.
            if (allTech.Count > 1)
            {
                html.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Schema</label>");
                html.AppendLine("                            <select id=\"technical-schema-filter\" onchange=\"filterTechnicalObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
                html.AppendLine("                                <option value=\"\">All Schemas</option>");
                foreach (var schema in allTech.OrderBy(s => s))
                {
                    html.AppendLine($"                                <option value=\"{SecurityElement.Escape(schema)}\">{SecurityElement.Escape(schema)}</option>");
                }
                html.AppendLine("                            </select>");
            }

            // Source/Folder filter dropdown
            if (allSources.Count > 0)
            {
                // Unlike the schema filter, this dropdown is written as soon as there is a single
                // source or folder.
                html.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Source / Folder</label>");
                html.AppendLine("                            <select id=\"technical-source-filter\" onchange=\"filterTechnicalObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
                // The ampersand is written already escaped because this label is literal markup,
                // not passed through `SecurityElement.Escape`.
                html.AppendLine("                                <option value=\"\">All Sources &amp; Folders</option>");
                
                foreach (var source in allSources.OrderBy(s => s))
                {
                    var encodedSource = SecurityElement.Escape(source);
                    html.AppendLine($"                                <option value=\"{encodedSource}\">{encodedSource}</option>");
                }
                
                html.AppendLine("                            </select>");
            }

            html.AppendLine("                        </div>");
            html.AppendLine("                    </div>");

            // Render each group (e.g., sources or folders)
            foreach (var group in groupedObjects.OrderBy(g => g.Key))
            {
                // The group key is written escaped into `data-group` on both the section and its
                // list, so each group can be found by either element.
                html.AppendLine($"                    <div class=\"sidebar-section\" data-group=\"{SecurityElement.Escape(group.Key)}\">");
                html.AppendLine($"                        <div class=\"sidebar-section-title\">{SecurityElement.Escape(group.Key)}</div>");
                html.AppendLine($"                        <ul class=\"object-list\" data-group=\"{SecurityElement.Escape(group.Key)}\">");

                // Within a group, objects sort by the `ObjectName` attribute with null keys first.
                // The display name below falls back through `TableName` and `ViewName`.
                foreach (var obj in group.Value.OrderBy(o => o.GetAttributeValueIgnoreCase("ObjectName")))
                {
                    var objectId = obj.GetAttributeValueIgnoreCase("Id");
                    var objectName = obj.GetAttributeValueIgnoreCase("ObjectName")
                                   ?? obj.GetAttributeValueIgnoreCase("TableName")
                                   ?? obj.GetAttributeValueIgnoreCase("ViewName")
                                   ?? "Unknown";
                    var objectType = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Table";
                    var schemaName = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "";

                    // The badge counts only direct `Column` children of the object node. An object
                    // with none shows 0.
                    var columnCount = obj.SelectNodes("Column")?.Count ?? 0;

                    // The parent source or folder of the object, not just the menu group name
                    var objSourceFolder = DetermineSourceOrFolderForObject(obj); 

                    var icon = objectType == "View" ? "👁️" : "📋";

                    var canonObj = BuildCanonicalId(obj);  // e.g., "Table_Orders" or "Table_Orders_2"
                    // The escaped `data-type`, `data-schema` and `data-sourcefolder` values sit
                    // next to the dropdown options above. `objectType` defaults to "Table", which
                    // matches the static "Table" option. `schemaName` defaults to an empty string,
                    // which matches "All Schemas".
                    html.AppendLine($"                            <li class=\"object-item\" " +
                        $"data-object=\"{canonObj}\" " +
                        $"data-type=\"{SecurityElement.Escape(objectType)}\" " +
                        $"data-schema=\"{SecurityElement.Escape(schemaName)}\" " +
                        $"data-sourcefolder=\"{SecurityElement.Escape(objSourceFolder)}\" " +
                        $"onclick=\"showTechnicalObject('{canonObj}')\">");

                    html.AppendLine($"                                <span class=\"object-icon\">{icon}</span>");
                    html.AppendLine($"                                <span>{SecurityElement.Escape(objectName)}</span>");
                    html.AppendLine($"                                <span class=\"object-count\">{columnCount}</span>");

                    html.AppendLine("                                <span class=\"object-actions\" style=\"margin-left: auto; display: flex; gap: 4px;\">");
                     html.AppendLine("                                </span>");
                    html.AppendLine($"                            </li>");
                }

                html.AppendLine($"                        </ul>");
                html.AppendLine($"                    </div>");
            }

            html.AppendLine("                </div>");
            return html.ToString();
        }
    }
}
