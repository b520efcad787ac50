/*
 * Renders two HTML fragments of the documentation page from DnAML object nodes. The Business View
 * is built from each object's Documentation/Business element. The Technical View is built from
 * object attributes, Column children and Documentation/Technical. Each builder gets objects from
 * GetTopLevelObjects, reads attributes with GetAttributeValueIgnoreCase and child elements by
 * XPath, and returns an HTML string that its caller places inside tab wrapper divs. The two views
 * are linked through BuildCanonicalId: Business rows emit buttons aimed at technical-object-{id}
 * blocks, and technical tab headers aim at technical-tab-{id}-{name} panels, so every place must
 * build those ids the same way.
 */
using Irony.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Utilities;

namespace MetadataCompiler
{
    /// <summary>
    /// Generates comprehensive HTML documentation from compiled DnAML metadata.
    /// </summary>
    public partial class DnAMLDocumentationGenerator
    {
        #region Business View Content

        /// <summary>
        /// Generates the Business View main content with all tabs.
        /// </summary>
        private string GenerateBusinessViewContent()
        {
            // Builds the Business View: a fixed header, then either an empty-state card or a
            // three-tab strip whose panels are filled by the three tab builders below.
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("                <div class=\"content-header\">");
            sb.AppendLine("                    <h1 class=\"content-title\">📊 Business View</h1>");
            sb.AppendLine("                    <p class=\"content-subtitle\">Business-oriented documentation for stakeholders and product owners</p>");
            sb.AppendLine("                </div>");

            // Only objects that have a Documentation/Business element count. When none do, the
            // method returns after the empty-state card, so no tab strip and no panels are
            // written. The KPI and Ownership filters also look under Documentation/Business, so
            // they could not have matched anything in that case either.
            var allObjects = GetTopLevelObjects().Where(o => o.SelectSingleNode("Documentation/Business") != null).ToList();
            if (allObjects == null || allObjects.Count == 0)
            {
                sb.AppendLine("                <div class=\"card\">");
                sb.AppendLine("                    <p style=\"color: var(--text-muted);\">No objects with business documentation found.</p>");
                sb.AppendLine("                </div>");
                return sb.ToString();
            }

            // The tab labels call switchBusinessTab with 'objects', 'kpis' and 'ownership', which
            // match the suffixes of the business-tab-* panel ids written below. The first tab and
            // the first panel both carry the active class, so they start in the same state.
            sb.AppendLine("                <div class=\"tabs\">");
            sb.AppendLine("                    <div class=\"tab active\" onclick=\"switchBusinessTab('objects')\">Objects & Entities</div>");
            sb.AppendLine("                    <div class=\"tab\" onclick=\"switchBusinessTab('kpis')\">KPIs & Metrics</div>");
            sb.AppendLine("                    <div class=\"tab\" onclick=\"switchBusinessTab('ownership')\">Ownership</div>");
            sb.AppendLine("                </div>");

            // Objects tab
            sb.AppendLine("                <div id=\"business-tab-objects\" class=\"tab-content active\">");
            // Each tab builder calls GetTopLevelObjects again and applies its own filter rather
            // than reusing allObjects, so the three panels may list different subsets.
            sb.Append(GenerateBusinessObjectsTab());
            sb.AppendLine("                </div>");

            // KPIs tab
            sb.AppendLine("                <div id=\"business-tab-kpis\" class=\"tab-content\">");
            sb.Append(GenerateBusinessKPIsTab());
            sb.AppendLine("                </div>");

            // Ownership tab
            sb.AppendLine("                <div id=\"business-tab-ownership\" class=\"tab-content\">");
            sb.Append(GenerateBusinessOwnershipTab());
            sb.AppendLine("                </div>");

            return sb.ToString();
        }

        /// <summary>
        /// Generates Objects tab for Business View showing all business-level objects.
        /// </summary>
        private string GenerateBusinessObjectsTab()
        {
            // Lists business-documented objects as one table per category, with the categories in
            // sorted order.
            var sb = new System.Text.StringBuilder();

            // Uses the same Documentation/Business filter as GenerateBusinessViewContent, so this
            // empty branch is reached only if that method's list differs from this one.
            var objects = GetTopLevelObjects().Where(o => o.SelectSingleNode("Documentation/Business") != null).ToList();
            if (objects == null || objects.Count == 0)
            {
                sb.AppendLine("                    <p style=\"color: var(--text-muted);\">No objects found.</p>");
                return sb.ToString();
            }

            // Group by category
            var objectsByCategory = new Dictionary<string, List<XmlNode>>();
            // Objects without a Category element go into the Uncategorized bucket. An empty
            // Category element keeps its empty string as the key, so it forms a separate group
            // with a blank heading.
            foreach (var obj in objects)
            {
                var category = obj.SelectSingleNode("Documentation/Business/Category")?.InnerText ?? "Uncategorized";
                if (!objectsByCategory.ContainsKey(category))
                {
                    objectsByCategory[category] = new List<XmlNode>();
                }
                objectsByCategory[category].Add(obj);
            }

            // Display each category
            foreach (var category in objectsByCategory.OrderBy(c => c.Key))
            {
                // Categories are written in ascending key order using the default string comparer,
                // whatever order the objects were found in.
                sb.AppendLine($"                    <h3 style=\"margin-top: 24px; color: var(--text-primary);\">{System.Security.SecurityElement.Escape(category.Key)}</h3>");
                sb.AppendLine("                    <table class=\"columns-table\">");
                sb.AppendLine("                        <thead>");
                sb.AppendLine("                            <tr>");
                sb.AppendLine("                                <th>Object</th>");
                sb.AppendLine("                                <th>Type</th>");
                sb.AppendLine("                                <th>Description</th>");
                sb.AppendLine("                                <th>Owner</th>");
                sb.AppendLine("                                <th>Actions</th>");
                sb.AppendLine("                            </tr>");
                sb.AppendLine("                        </thead>");
                sb.AppendLine("                        <tbody>");

                // Rows within a category are sorted by the ObjectName attribute only, even though
                // the displayed name can fall back to TableName or ViewName. Objects without
                // ObjectName get a null key, and the default comparer places null ahead of every
                // non-null name.
                foreach (var obj in category.Value.OrderBy(o => o.GetAttributeValueIgnoreCase("ObjectName")))
                {
                    var id = obj.GetAttributeValueIgnoreCase("Id") ?? "";
                    // The name falls back from ObjectName to TableName to ViewName, then to the
                    // literal Unknown. For example, an element that has only TableName="Sales"
                    // shows Sales.
                    var name = obj.GetAttributeValueIgnoreCase("ObjectName") ?? obj.GetAttributeValueIgnoreCase("TableName") ?? obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
                    var type = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Unknown";
                    var businessNode = obj.SelectSingleNode("Documentation/Business");
                    var description = businessNode?.SelectSingleNode("Description")?.InnerText ?? "";
                    // Owner and Description are read from the same Business node that qualified
                    // the object. A missing element becomes an empty cell.
                    var owner = businessNode?.SelectSingleNode("Owner")?.InnerText ?? "";

                    // Escaping runs before ApplyGlossaryLinks, and the result is inserted without
                    // further escaping. Characters such as < and & in the source text are already
                    // entities, while any markup that ApplyGlossaryLinks adds reaches the page
                    // intact. Swapping the two calls would escape that markup.
                    description = System.Security.SecurityElement.Escape(description);
                    description = ApplyGlossaryLinks(description);

                    sb.AppendLine("                            <tr>");
                    sb.AppendLine($"                                <td><code>{System.Security.SecurityElement.Escape(name)}</code></td>");
                    sb.AppendLine($"                                <td><span class=\"badge badge-business\">{System.Security.SecurityElement.Escape(type)}</span></td>");
                    sb.AppendLine($"                                <td>{description}</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(owner)}</td>");
                    // The Details button passes the same BuildCanonicalId value that
                    // GenerateTechnicalObjectDetail uses for its technical-object-{id} block, and
                    // 'technical' names the target view.
                    sb.AppendLine($"                                <td><button class=\"btn\" onclick=\"showObjectInView('{BuildCanonicalId(obj)}', 'technical')\" style=\"font-size: 12px; padding: 4px 12px;\">Details →</button></td>");
                    sb.AppendLine("                            </tr>");
                }

                sb.AppendLine("                        </tbody>");
                sb.AppendLine("                    </table>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Generates KPIs tab showing metrics and valid periods.
        /// </summary>
        private string GenerateBusinessKPIsTab()
        {
            // Builds one flat table of objects that declare a validity period, without grouping or
            // sorting.
            var sb = new System.Text.StringBuilder();

            // An object qualifies if it has either ValidFrom or ValidUntil. The one that is
            // missing renders as an empty cell. Rows follow the order that GetTopLevelObjects
            // returns.
            var objects = GetTopLevelObjects().Where(o =>
                o.SelectSingleNode("Documentation/Business/ValidFrom") != null ||
                o.SelectSingleNode("Documentation/Business/ValidUntil") != null).ToList();

            // The empty state is wrapped in a card here, unlike the bare paragraph in the Objects
            // tab.
            if (objects == null || objects.Count == 0)
            {
                sb.AppendLine("                    <div class=\"card\">");
                sb.AppendLine("                        <p style=\"color: var(--text-muted);\">No KPIs or metrics defined.</p>");
                sb.AppendLine("                    </div>");
                return sb.ToString();
            }

            sb.AppendLine("                    <table class=\"columns-table\">");
            sb.AppendLine("                        <thead>");
            sb.AppendLine("                            <tr>");
            sb.AppendLine("                                <th>Object</th>");
            sb.AppendLine("                                <th>Valid From</th>");
            sb.AppendLine("                                <th>Valid Until</th>");
            sb.AppendLine("                                <th>Description</th>");
            sb.AppendLine("                            </tr>");
            sb.AppendLine("                        </thead>");
            sb.AppendLine("                        <tbody>");

            foreach (var obj in objects)
            {
                // Only ObjectName is read here. An object identified only by TableName or ViewName
                // therefore appears as Unknown, unlike in the Objects tab.
                var name = obj.GetAttributeValueIgnoreCase("ObjectName") ?? "Unknown";
                var businessNode = obj.SelectSingleNode("Documentation/Business");
                // Any object that passed the filter has a Documentation/Business node, because
                // ValidFrom or ValidUntil was found beneath one. That makes this branch true for
                // every row.
                if (businessNode != null)
                {
                    var validFrom = businessNode.SelectSingleNode("ValidFrom")?.InnerText ?? "";
                    var validUntil = businessNode.SelectSingleNode("ValidUntil")?.InnerText ?? "";
                    var description = businessNode.SelectSingleNode("Description")?.InnerText ?? "";

                    // Uses the same escape-then-link order as the Objects tab, and for the same
                    // reason.
                    description = System.Security.SecurityElement.Escape(description);
                    description = ApplyGlossaryLinks(description);

                    sb.AppendLine("                            <tr>");
                    sb.AppendLine($"                                <td><code>{System.Security.SecurityElement.Escape(name)}</code></td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(validFrom)}</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(validUntil)}</td>");
                    sb.AppendLine($"                                <td>{description}</td>");
                    sb.AppendLine("                            </tr>");
                }
            }

            sb.AppendLine("                        </tbody>");
            sb.AppendLine("                    </table>");

            return sb.ToString();
        }

        /// <summary>
        /// Generates Ownership tab showing stewardship and ownership assignments.
        /// </summary>
        private string GenerateBusinessOwnershipTab()
        {
            // Builds an ownership table and then a per-owner count summary, both from the same
            // filtered list.
            var sb = new System.Text.StringBuilder();

            // An object qualifies with either an Owner or a Steward. Rows are in the order
            // returned by GetTopLevelObjects.
            var objects = GetTopLevelObjects().Where(o =>
                o.SelectSingleNode("Documentation/Business/Owner") != null ||
                o.SelectSingleNode("Documentation/Business/Steward") != null).ToList();

            if (objects == null || objects.Count == 0)
            {
                sb.AppendLine("                    <div class=\"card\">");
                sb.AppendLine("                        <p style=\"color: var(--text-muted);\">No ownership information available.</p>");
                sb.AppendLine("                    </div>");
                return sb.ToString();
            }

            sb.AppendLine("                    <table class=\"columns-table\">");
            sb.AppendLine("                        <thead>");
            sb.AppendLine("                            <tr>");
            sb.AppendLine("                                <th>Object</th>");
            sb.AppendLine("                                <th>Owner</th>");
            sb.AppendLine("                                <th>Steward</th>");
            sb.AppendLine("                                <th>Category</th>");
            sb.AppendLine("                            </tr>");
            sb.AppendLine("                        </thead>");
            sb.AppendLine("                        <tbody>");

            foreach (var obj in objects)
            {
                // As in the KPI tab, only ObjectName supplies the displayed name, with Unknown as
                // the fallback.
                var name = obj.GetAttributeValueIgnoreCase("ObjectName") ?? "Unknown";
                var businessNode = obj.SelectSingleNode("Documentation/Business");
                if (businessNode != null)
                {
                    // Owner, Steward and Category each render as an empty cell when missing.
                    // Category is shown as plain text here, without the Uncategorized default.
                    var owner = businessNode.SelectSingleNode("Owner")?.InnerText ?? "";
                    var steward = businessNode.SelectSingleNode("Steward")?.InnerText ?? "";
                    var category = businessNode.SelectSingleNode("Category")?.InnerText ?? "";

                    sb.AppendLine("                            <tr>");
                    sb.AppendLine($"                                <td><code>{System.Security.SecurityElement.Escape(name)}</code></td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(owner)}</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(steward)}</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(category)}</td>");
                    sb.AppendLine("                            </tr>");
                }
            }

            sb.AppendLine("                        </tbody>");
            sb.AppendLine("                    </table>");

            // Summary by owner
            sb.AppendLine("                    <h3 style=\"margin-top: 32px; color: var(--text-primary);\">Summary by Owner</h3>");
            // Counts the qualifying objects per Owner text. An object with only a Steward is
            // counted under Unassigned. An Owner element with empty text is counted under an empty
            // key, which yields a card with a blank label. For example, three objects owned by
            // Finance, one by Sales and one with only a Steward give Finance 3, Sales 1 and
            // Unassigned 1.
            var ownersSummary = new Dictionary<string, int>();
            foreach (var obj in objects)
            {
                var owner = obj.SelectSingleNode("Documentation/Business/Owner")?.InnerText ?? "Unassigned";
                if (!ownersSummary.ContainsKey(owner))
                {
                    ownersSummary[owner] = 0;
                }
                ownersSummary[owner]++;
            }

            sb.AppendLine("                    <div class=\"metrics-grid\">");
            // Cards are ordered by descending count. OrderByDescending is a stable sort, so owners
            // with equal counts keep the dictionary's enumeration order.
            foreach (var owner in ownersSummary.OrderByDescending(o => o.Value))
            {
                sb.AppendLine("                        <div class=\"metric-card\">");
                sb.AppendLine($"                            <div class=\"metric-value\">{owner.Value}</div>");
                sb.AppendLine($"                            <div class=\"metric-label\">{System.Security.SecurityElement.Escape(owner.Key)}</div>");
                sb.AppendLine("                        </div>");
            }
            sb.AppendLine("                    </div>");

            return sb.ToString();
        }

        #endregion

        #region Technical View Content

        /// <summary>
        /// Generates the Technical View main content with metadata cards and tabs for each object.
        /// </summary>
        private string GenerateTechnicalViewContent()
        {
            // Builds the Technical View as an introductory header followed by a detail block for
            // every top-level object, all written into the same fragment.
            var sb = new System.Text.StringBuilder();

            // The introductory header has its own id, technical-initial, which is distinct from
            // the technical-object-* ids of the per-object blocks.
            sb.AppendLine("                <div id=\"technical-initial\" class=\"content-header\">");
            sb.AppendLine("                    <h1 class=\"content-title\">⚙\uFE0F Technical View</h1>");
            sb.AppendLine("                    <p class=\"content-subtitle\">Technical documentation for data engineers and developers</p>");
            sb.AppendLine("                    <div class=\"card\" style=\"margin-top: 24px;\">");
            sb.AppendLine("                        <h3 style=\"color: var(--text-primary); margin-bottom: 12px;\">Select an object from the sidebar</h3>");
            sb.AppendLine("                        <p style=\"color: var(--text-secondary);\">Choose an object to view detailed technical information including:</p>");
            sb.AppendLine("                        <ul style=\"color: var(--text-secondary); padding-left: 20px; margin-top: 12px;\">");
            sb.AppendLine("                            <li>Complete column definitions with data types and constraints</li>");
            sb.AppendLine("                            <li>Data lineage and transformation logic</li>");
            sb.AppendLine("                            <li>References and relationships</li>");
            sb.AppendLine("                            <li>Load configuration and refresh cycles</li>");
            sb.AppendLine("                        </ul>");
            sb.AppendLine("                    </div>");
            sb.AppendLine("                </div>");

            // No documentation filter is applied here, unlike in the Business View. Every
            // top-level object gets a detail block, and a null result leaves only the introductory
            // header.
            var objects = GetTopLevelObjects();
            if (objects != null)
            {
                foreach (var obj in objects)
                {
                    sb.Append(GenerateTechnicalObjectDetail(obj));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Generates detailed technical documentation for a single object with metadata card and tabs.
        /// </summary>
        private string GenerateTechnicalObjectDetail(XmlNode obj)
        {
            // Builds one object's detail block in this order: header, metadata card, a tab strip,
            // then one panel per tab that appears in the strip.
            var sb = new System.Text.StringBuilder();

            var id = obj.GetAttributeValueIgnoreCase("Id");
            // Uses the same name fallback as the Business Objects tab. The type defaults to Table
            // here but to Unknown in the metadata card, so an object without ObjectType reads
            // Table in the subtitle and Unknown in the card badge.
            var name = obj.GetAttributeValueIgnoreCase("ObjectName") ?? obj.GetAttributeValueIgnoreCase("TableName") ?? obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
            var type = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Table";
            var schemaName = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "";

            // The block starts with display:none. Its id comes from BuildCanonicalId, which is
            // also the target of the Business View Details button.
            sb.AppendLine($"                <div id=\"technical-object-{BuildCanonicalId(obj)}\" class=\"technical-object-detail\" style=\"display:none;\">");
            sb.AppendLine("                    <div class=\"content-header\">");
            sb.AppendLine($"                        <h1 class=\"content-title\">{System.Security.SecurityElement.Escape(name)}</h1>");

            // The subtitle prefers Documentation/Technical/Description, and whitespace-only text
            // counts as absent.
            var description = obj.SelectSingleNode("Documentation/Technical/Description")?.InnerText ?? "";
            if (!string.IsNullOrWhiteSpace(description))
            {
                sb.AppendLine($"                        <p class=\"content-subtitle\">{System.Security.SecurityElement.Escape(description)}</p>");
            }
            else
            {
                // The fallback subtitle combines type and schema. For example, no ObjectType with
                // SchemaName dbo gives "Table in dbo", and no SchemaName gives "Table in default
                // schema".
                sb.AppendLine($"                        <p class=\"content-subtitle\">{type} in {(string.IsNullOrWhiteSpace(schemaName) ? "default schema" : schemaName)}</p>");
            }

            sb.AppendLine("                    </div>");

            // Metadata card
            sb.Append(GenerateTechnicalMetadataCard(obj));

            // Tabs
            sb.AppendLine("                    <div class=\"tabs\">");
            // Columns is always the first and active tab. The other tabs appear only when the
            // object has data for them. Each call passes the canonical id and a tab name that
            // matches the suffix of a technical-tab-{id}-{name} panel id written below.
            sb.AppendLine($"                        <div class=\"tab active\" onclick=\"switchTechnicalTab('{BuildCanonicalId(obj)}', 'columns')\">Columns</div>");

            // The References tab exists when at least one References/Reference element is present
            // under the object.
            var references = obj.SelectSingleNode("References/Reference") != null;
            if (references)
            {
                sb.AppendLine($"                        <div class=\"tab\" onclick=\"switchTechnicalTab('{BuildCanonicalId(obj)}', 'references')\">References</div>");
            }

            // Lineage appears if the object declares Origins/Object itself, or if
            // ObjectExistsInLineage returns true for it. This lets an object with no origins of
            // its own still get the tab.
            var lineage = obj.SelectSingleNode("Origins/Object") != null;
            if (lineage || ObjectExistsInLineage(obj))
            {
                sb.AppendLine($"                        <div class=\"tab\" onclick=\"switchTechnicalTab('{BuildCanonicalId(obj)}', 'lineage')\">Lineage</div>");
            }

            // The Load tab depends only on the presence of a Load child element, whatever it
            // contains.
            var load = obj.SelectSingleNode("Load") != null;
            if (load)
            {
                sb.AppendLine($"                        <div class=\"tab\" onclick=\"switchTechnicalTab('{BuildCanonicalId(obj)}', 'load')\">Load Config</div>");
            }

            sb.AppendLine("                    </div>");

            // Columns tab
            sb.AppendLine($"                    <div id=\"technical-tab-{BuildCanonicalId(obj)}-columns\" class=\"tab-content active\">");
            // The Columns panel is always written, because its tab header is unconditional.
            sb.Append(GenerateTechnicalColumnsTab(obj));
            sb.AppendLine("                    </div>");

            // References tab
            if (references)
            {
                // Each optional panel is guarded by the same flag as its tab header. If one
                // condition changed without the other, a tab would point at no panel, or a panel
                // would have no tab to show it.
                sb.AppendLine($"                    <div id=\"technical-tab-{BuildCanonicalId(obj)}-references\" class=\"tab-content\">");
                sb.Append(GenerateTechnicalReferencesTab(obj));
                sb.AppendLine("                    </div>");
            }

            // Lineage tab
            if (lineage || ObjectExistsInLineage(obj))
            {
                // The lineage condition is evaluated again here, calling ObjectExistsInLineage a
                // second time, and it must stay identical to the header condition above.
                sb.AppendLine($"                    <div id=\"technical-tab-{BuildCanonicalId(obj)}-lineage\" class=\"tab-content\">");
                sb.Append(GenerateTechnicalLineageTab(obj));
                sb.AppendLine("                    </div>");
            }

            // Load tab
            if (load)
            {
                sb.AppendLine($"                    <div id=\"technical-tab-{BuildCanonicalId(obj)}-load\" class=\"tab-content\">");
                sb.Append(GenerateTechnicalLoadTab(obj));
                sb.AppendLine("                    </div>");
            }

            sb.AppendLine("                </div>");

            return sb.ToString();
        }

        /// <summary>
        /// Generates the technical metadata card showing refresh cycle, data quality, retention, etc.
        /// </summary>
        private string GenerateTechnicalMetadataCard(XmlNode obj)
        {
            // Builds the metadata grid. Type, Object ID and Total Columns are always present.
            // Schema and Source Type appear when non-blank, and the technical documentation fields
            // appear when present.
            var sb = new System.Text.StringBuilder();

            var id = obj.GetAttributeValueIgnoreCase("Id");
            var type = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Unknown";
            var schemaName = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "";
            var sourceType = obj.GetAttributeValueIgnoreCase("SourceType") ?? "";

            sb.AppendLine("                    <div class=\"card\">");
            sb.AppendLine("                        <div class=\"metadata-grid\">");
            // The identity items span two grid columns. The technical documentation items below
            // occupy one cell each.
            sb.AppendLine("                            <div class=\"metadata-item\" style=\"grid-column: span 2;\">");
            sb.AppendLine("                                <strong>Type</strong>");
            sb.AppendLine($"                                <span><span class=\"badge badge-technical\">{System.Security.SecurityElement.Escape(type)}</span></span>");
            sb.AppendLine("                            </div>");

            if (!string.IsNullOrWhiteSpace(schemaName))
            {
                sb.AppendLine("                            <div class=\"metadata-item\" style=\"grid-column: span 2;\">");
                sb.AppendLine("                                <strong>Schema</strong>");
                sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(schemaName)}</span>");
                sb.AppendLine("                            </div>");
            }

            if (!string.IsNullOrWhiteSpace(sourceType))
            {
                sb.AppendLine("                            <div class=\"metadata-item\" style=\"grid-column: span 2;\">");
                sb.AppendLine("                                <strong>Source Type</strong>");
                sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(sourceType)}</span>");
                sb.AppendLine("                            </div>");
            }

            sb.AppendLine("                            <div class=\"metadata-item\" style=\"grid-column: span 2;\">");
            sb.AppendLine("                                <strong>Object ID</strong>");
            // The Id attribute is shown as read, without a default, so an object without Id gets
            // an empty code element.
            sb.AppendLine($"                                <span><code>{System.Security.SecurityElement.Escape(id)}</code></span>");
            sb.AppendLine("                            </div>");

            // Technical documentation
            var technicalNode = obj.SelectSingleNode("Documentation/Technical");
            // Each of the four technical fields is written only when it is non-blank, so an empty
            // Documentation/Technical element adds nothing to the grid.
            if (technicalNode != null)
            {
                var refreshCycle = technicalNode.SelectSingleNode("RefreshCycle")?.InnerText ?? "";
                var dataQuality = technicalNode.SelectSingleNode("DataQuality")?.InnerText ?? "";
                var retention = technicalNode.SelectSingleNode("Retention")?.InnerText ?? "";
                var partitionKey = technicalNode.SelectSingleNode("PartitionKey")?.InnerText ?? "";

                if (!string.IsNullOrWhiteSpace(refreshCycle))
                {
                    sb.AppendLine("                            <div class=\"metadata-item\">");
                    sb.AppendLine("                                <strong>Refresh Cycle</strong>");
                    sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(refreshCycle)}</span>");
                    sb.AppendLine("                            </div>");
                }

                if (!string.IsNullOrWhiteSpace(dataQuality))
                {
                    sb.AppendLine("                            <div class=\"metadata-item\">");
                    sb.AppendLine("                                <strong>Data Quality</strong>");
                    sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(dataQuality)}</span>");
                    sb.AppendLine("                            </div>");
                }

                if (!string.IsNullOrWhiteSpace(retention))
                {
                    sb.AppendLine("                            <div class=\"metadata-item\">");
                    sb.AppendLine("                                <strong>Retention</strong>");
                    sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(retention)}</span>");
                    sb.AppendLine("                            </div>");
                }

                if (!string.IsNullOrWhiteSpace(partitionKey))
                {
                    sb.AppendLine("                            <div class=\"metadata-item\">");
                    sb.AppendLine("                                <strong>Partition Key</strong>");
                    sb.AppendLine($"                                <span><code>{System.Security.SecurityElement.Escape(partitionKey)}</code></span>");
                    sb.AppendLine("                            </div>");
                }
            }

            // Column count
            var columns = obj.SelectNodes("Column");
            // SelectNodes("Column") matches only direct Column children, so nested elements are
            // not counted. An object with five Column children shows 5, and one with none shows 0.
            var columnCount = columns?.Count ?? 0;
            sb.AppendLine("                            <div class=\"metadata-item\">");
            sb.AppendLine("                                <strong>Total Columns</strong>");
            sb.AppendLine($"                                <span>{columnCount}</span>");
            sb.AppendLine("                            </div>");

            sb.AppendLine("                        </div>");
            sb.AppendLine("                    </div>");

            return sb.ToString();
        }

        /// <summary>
        /// Generates the Columns tab content with detailed column metadata table.
        /// </summary>
        private string GenerateTechnicalColumnsTab(XmlNode obj)
        {
            // Builds the column table with one row per direct Column child, in document order. The
            // Ordinal attribute is displayed but not used for sorting.
            var sb = new System.Text.StringBuilder();

            var columns = obj.SelectNodes("Column");
            // The empty state is chosen from the same direct-child query that the metadata card
            // counts, so "No columns defined" always pairs with Total Columns 0.
            if (columns == null || columns.Count == 0)
            {
                sb.AppendLine("                        <div class=\"card\">");
                sb.AppendLine("                            <p style=\"color: var(--text-muted);\">No columns defined.</p>");
                sb.AppendLine("                        </div>");
                return sb.ToString();
            }

            sb.AppendLine("                        <table class=\"columns-table\">");
            sb.AppendLine("                            <thead>");
            sb.AppendLine("                                <tr>");
            sb.AppendLine("                                    <th style=\"width: 40px;\">#</th>");
            sb.AppendLine("                                    <th>Name</th>");
            sb.AppendLine("                                    <th>Data Type</th>");
            sb.AppendLine("                                    <th>Nullable</th>");
            sb.AppendLine("                                    <th>Keys</th>");
            sb.AppendLine("                                    <th>Origin</th>");
            sb.AppendLine("                                </tr>");
            sb.AppendLine("                            </thead>");
            sb.AppendLine("                            <tbody>");

            foreach (XmlNode column in columns)
            {
                var ordinal = column.GetAttributeValueIgnoreCase("Ordinal") ?? "";
                var name = column.GetAttributeValueIgnoreCase("ColumnName") ?? "";
                var dataType = column.GetAttributeValueIgnoreCase("DataType") ?? "";
                var length = column.GetAttributeValueIgnoreCase("Length") ?? "";
                var precision = column.GetAttributeValueIgnoreCase("NumericPrecision") ?? "";
                var scale = column.GetAttributeValueIgnoreCase("NumericScale") ?? "";
                var nullable = column.GetAttributeValueIgnoreCase("IsNullable") ?? "";
                var isPK = column.GetAttributeValueIgnoreCase("IsPK") ?? "";
                var isBK = column.GetAttributeValueIgnoreCase("IsBK") ?? "";
                var isTechnical = column.GetAttributeValueIgnoreCase("IsTechnical") ?? "";
                var originCol = column.GetAttributeValueIgnoreCase("OriginColumnName") ?? "";
                var originId = column.GetAttributeValueIgnoreCase("OriginId") ?? "";

                // Builds the displayed type by appending a size, and Length takes precedence over
                // precision. For example, varchar with Length 50 gives varchar(50). Without
                // Length, decimal with precision 18 and scale 2 gives decimal(18,2), and precision
                // 10 alone gives decimal(10). A scale without a precision is dropped.
                var type = dataType;
                if (!string.IsNullOrWhiteSpace(length))
                {
                    type += $"({length})";
                }
                else if (!string.IsNullOrWhiteSpace(precision))
                {
                    type += $"({precision}";
                    if (!string.IsNullOrWhiteSpace(scale))
                    {
                        type += $",{scale}";
                    }
                    type += ")";
                }

                sb.AppendLine("                                <tr>");
                sb.AppendLine($"                                    <td style=\"color: var(--text-muted);\">{ordinal}</td>");
                sb.AppendLine($"                                    <td><span class=\"column-name\">{System.Security.SecurityElement.Escape(name)}</span></td>");
                sb.AppendLine($"                                    <td><span class=\"column-type\">{System.Security.SecurityElement.Escape(type)}</span></td>");
                sb.Append("                                    <td>");

                // Only the exact strings 1 and 0 produce a badge. Any other value, including true
                // or an absent attribute, leaves the Nullable cell empty.
                if (nullable == "1")
                {
                    sb.Append("<span class=\"badge badge-nullable\">NULL</span>");
                }
                else if (nullable == "0")
                {
                    sb.Append("<span class=\"badge badge-not-null\">NOT NULL</span>");
                }

                sb.AppendLine("</td>");
                sb.Append("                                    <td>");

                // The key badges are independent and can stack in one cell. A business key uses
                // the badge-fk style class, and each flag counts only when it is exactly 1.
                if (isPK == "1")
                {
                    sb.Append("<span class=\"badge badge-pk\">PK</span>");
                }
                if (isBK == "1")
                {
                    sb.Append("<span class=\"badge badge-fk\">BK</span>");
                }
                if (isTechnical == "1")
                {
                    sb.Append("<span class=\"badge badge-technical\">Tech</span>");
                }

                sb.AppendLine("</td>");
                sb.Append("                                    <td>");

                // The origin cell stays empty when OriginColumnName is absent. OriginId is shown
                // beneath it only when the column name is also present.
                if (!string.IsNullOrWhiteSpace(originCol))
                {
                    sb.Append($"<code style=\"font-size: 11px;\">{System.Security.SecurityElement.Escape(originCol)}</code>");
                    if (!string.IsNullOrWhiteSpace(originId))
                    {
                        sb.Append($"<br/><small style=\"color: var(--text-muted);\">{System.Security.SecurityElement.Escape(originId)}</small>");
                    }
                }

                sb.AppendLine("</td>");
                sb.AppendLine("                                </tr>");
            }

            sb.AppendLine("                            </tbody>");
            sb.AppendLine("                        </table>");

            return sb.ToString();
        }

        #endregion
    }
}
