/*
 * Renders HTML fragments from the compiled model XML for two parts of the documentation page: the
 * per-object technical tabs (references, lineage, load) and the cross-object governance view. Each
 * method fills its own StringBuilder and returns the markup as a string. The technical tab methods
 * take one object node and are combined by their caller. GenerateGovernanceViewContent assembles
 * the governance sub-tabs, and each of those filters the GetTopLevelObjects result again rather
 * than sharing one list, so they can run in any order. Text from the XML goes through
 * SecurityElement.Escape before it is written, and buttons call the page functions
 * showObjectInView or switchGovernanceTab with ids from BuildCanonicalId.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Xml;
using Irony.Parsing;
using Utilities;
using XmlNode = System.Xml.XmlNode;
using XmlDocument = System.Xml.XmlDocument;
using XmlNodeList = System.Xml.XmlNodeList;
using System.Linq;
using System.Reflection.PortableExecutable;

namespace MetadataCompiler
{
	/// <summary>
	/// Generates interactive HTML documentation from compiled DnAML model XML.
	/// Produces single-file HTML with embedded CSS, JS, and Mermaid diagrams.
	/// </summary>
	public partial class DnAMLDocumentationGenerator
	{
        /// <summary>
        /// Generates the technical view References tab.
        /// </summary>
        private string GenerateTechnicalReferencesTab(XmlNode obj)
        {
            // The output takes one of three shapes. With no References child, it is a "No
            // references defined" card. With a References child that holds no Reference elements,
            // it is the same card. Otherwise it is one relation card per reference followed by the
            // ER diagram card, so the diagram card appears only when at least one reference
            // exists.
            var sb = new StringBuilder();
            // A relative name in SelectSingleNode matches only a direct References child of obj,
            // not one nested deeper in the object.
            var referencesNode = obj.SelectSingleNode("References");

            if (referencesNode == null)
            {
                sb.AppendLine("                        <div class=\"card\">");
                sb.AppendLine("                            <p style=\"color: var(--text-muted);\">No references defined.</p>");
                sb.AppendLine("                        </div>");
                return sb.ToString();
            }

            var references = referencesNode.SelectNodes("Reference");
            // Both a null list and an empty list lead to the placeholder, so the loop below always
            // has at least one reference to render.
            if (references == null || references.Count == 0)
            {
                sb.AppendLine("                        <div class=\"card\">");
                sb.AppendLine("                            <p style=\"color: var(--text-muted);\">No references defined.</p>");
                sb.AppendLine("                        </div>");
                return sb.ToString();
            }

            foreach (XmlNode reference in references)
            {
                // Missing attributes fall back to defaults so that interpolation and Escape never
                // receive null: the name shows as "Unnamed" and the ids and flag become empty
                // strings.
                var refName = reference.GetAttributeValueIgnoreCase("ReferenceName") ?? "Unnamed";
                var foreignObjId = reference.GetAttributeValueIgnoreCase("ForeignObjectId") ?? "";
                var inferredMember = reference.GetAttributeValueIgnoreCase("InferredMember") ?? "";
                var primaryObjectId = reference.GetAttributeValueIgnoreCase("PrimaryObjectId") ?? "";
                // The click target starts as the EscapeId form of the raw PrimaryObjectId
                // attribute.
                var primaryObjectCanonicalId = EscapeId(primaryObjectId);

                // Find the primary object node
                var primaryObjectNode = reference.SelectSingleNode("PrimaryObject");
                // When a PrimaryObject child element is present, the id BuildCanonicalId computes
                // from that node replaces the attribute-based one, so the nested element wins over
                // the attribute.
                if (primaryObjectNode != null)
                {
                    primaryObjectCanonicalId = this.BuildCanonicalId(primaryObjectNode);
                }

                sb.AppendLine("                        <div class=\"relation-card\">");
                sb.AppendLine("                            <div class=\"relation-header\">");
                sb.AppendLine($"                                <span class=\"relation-name\">{System.Security.SecurityElement.Escape(refName)}</span>");
                // The badge appears only for the exact string "1"; values such as "true", "yes" or
                // " 1" show no Inferred badge.
                if (inferredMember == "1")
                {
                    sb.AppendLine("                                <span class=\"badge badge-technical\">Inferred</span>");
                }
                sb.AppendLine("                            </div>");
                sb.AppendLine("                            <div style=\"color: var(--text-secondary); font-size: 12px; margin-bottom: 8px;\">");
                // Escape turns &, <, >, " and ' into entities, so identifiers that contain those
                // characters display as text instead of being read as markup.
                sb.AppendLine($"                                <code>{System.Security.SecurityElement.Escape(foreignObjId)}</code>");
                sb.AppendLine($"                                <span class=\"relation-arrow\">→</span>");
                // Whether the button appears depends on the raw attribute, not on the canonical
                // id. A reference with a PrimaryObject child but no PrimaryObjectId attribute
                // therefore still renders "Unknown" with no button.
                if (!string.IsNullOrWhiteSpace(primaryObjectId))
                {
                    // The visible label is the escaped raw attribute, while the onclick target is
                    // primaryObjectCanonicalId. The two can differ when a PrimaryObject child
                    // supplied the canonical id.
                    sb.AppendLine($"                                <button class=\"btn\" onclick=\"showObjectInView('{primaryObjectCanonicalId}', 'technical')\" style=\"font-size: 11px; padding: 2px 8px; margin-left: 4px;\"><code> {System.Security.SecurityElement.Escape(primaryObjectId)} </code></button>");
                }
                else
                {
                    sb.AppendLine($"                                <code> Unknown </code>");
                }
                sb.AppendLine("                            </div>");

                var columns = reference.SelectNodes("Column");
                // Column mappings are optional; the wrapping div is written only when at least one
                // Column element exists, so references without columns show only their header
                // rows.
                if (columns != null && columns.Count > 0)
                {
                    sb.AppendLine("                            <div style=\"margin-top: 8px;\">");
                    foreach (XmlNode column in columns)
                    {
                        var foreignCol = column.GetAttributeValueIgnoreCase("ForeignColumnName") ?? "";
                        var primaryCol = column.GetAttributeValueIgnoreCase("PrimaryColumnName") ?? "";
                        // ComparisonOperator defaults to "=", so a Column with
                        // ForeignColumnName="CustomerId" and PrimaryColumnName="Id" and no
                        // operator renders as "CustomerId = Id". An operator such as "<=" is
                        // escaped and displays literally.
                        var comparison = column.GetAttributeValueIgnoreCase("ComparisonOperator") ?? "=";
                        var expression = column.GetAttributeValueIgnoreCase("Expression") ?? "";

                        sb.AppendLine("                                <div class=\"relation-mapping\">");
                        sb.AppendLine($"                                    {System.Security.SecurityElement.Escape(foreignCol)} <span class=\"relation-arrow\">{System.Security.SecurityElement.Escape(comparison)}</span> {System.Security.SecurityElement.Escape(primaryCol)}");
                        // The Expression text is added under its mapping line only when it is
                        // non-blank; otherwise the mapping shows just the column pair and
                        // operator.
                        if (!string.IsNullOrWhiteSpace(expression))
                        {
                            sb.AppendLine($"                                    <code style=\"font-size: 11px; color: var(--text-muted);\">{System.Security.SecurityElement.Escape(expression)}</code>");
                        }
                        sb.AppendLine("                                </div>");
                    }
                    sb.AppendLine("                            </div>");
                }

                sb.AppendLine("                        </div>");
            }

            // This card follows the relation cards and holds only placeholders: a legend line
            // reading "Loading..." and an empty div. No diagram content is written here.
            sb.AppendLine("                <div class=\"card\">");
            sb.AppendLine("                    <h3 class=\"card-title\">ER Diagram (based on references)</h3>");
            // BuildCanonicalId(obj) is evaluated once for the legend id and once for the diagram
            // div id. Both ids carry the same object suffix, which keeps one object's ER diagram
            // elements distinct from another's on the single page.
            sb.AppendLine($"                    <div id=\"erdiagram-legend-{this.BuildCanonicalId(obj)}\" style=\"margin-bottom: 12px; font-size: 12px; color: var(--text-muted);\">");
            sb.AppendLine("                        <strong>Legend (Source / Folder):</strong>");
            sb.AppendLine("                        <span style=\"margin-left: 8px;\">Loading...</span>");
            sb.AppendLine("                    </div>");
            sb.AppendLine($"                    <div id=\"erDiagram-mermaid-{this.BuildCanonicalId(obj)}\"></div>");
            sb.AppendLine("                </div>");
            return sb.ToString();
        }

        /// <summary>
        /// Generates the technical view Lineage tab.
        /// </summary>
        private string GenerateTechnicalLineageTab(XmlNode obj)
        {
            // The placeholder card appears only when the object has no Origins child and
            // ObjectExistsInLineage finds no link either. Otherwise the output is, in order: an
            // optional behaviour card, one relation card per origin Object, and a diagram card
            // when ObjectExistsInLineage returns true.
            var sb = new StringBuilder();
            var originsNode = obj.SelectSingleNode("Origins");
            // Because && short-circuits, the lineage scan runs here only when Origins is missing.
            // ObjectExistsInLineage may run a second time further down, and each call walks every
            // top-level object again.
            if (originsNode == null && !ObjectExistsInLineage(obj))
            {
                sb.AppendLine("                        <div class=\"card\">");
                sb.AppendLine("                            <p style=\"color: var(--text-muted);\">No lineage information available.</p>");
                sb.AppendLine("                        </div>");
                return sb.ToString();
            }

            // Generate behaviour
            if (originsNode != null)
            {
                // Behaviour is an attribute of the Origins element, not a child element. It is
                // shown as a badge card only when non-blank.
                var behaviour = originsNode.GetAttributeValueIgnoreCase("Behaviour") ?? "";
                if (!string.IsNullOrWhiteSpace(behaviour))
                {
                    sb.AppendLine("                        <div class=\"card\">");
                    sb.AppendLine("                            <div class=\"card-row\">");
                    sb.AppendLine("                                <div class=\"card-label\">Behaviour</div>");
                    sb.AppendLine($"                                <div class=\"card-value\"><span class=\"badge badge-technical\">{System.Security.SecurityElement.Escape(behaviour)}</span></div>");
                    sb.AppendLine("                            </div>");
                    sb.AppendLine("                        </div>");
                }

                // Generate origin objects
                var objectNodes = originsNode.SelectNodes("Object");
                // An Origins element with no Object children still produces the behaviour card, if
                // any, but no relation cards.
                if (objectNodes != null && objectNodes.Count > 0)
                {
                    foreach (XmlNode objNode in objectNodes)
                    {
                        var objId = objNode.GetAttributeValueIgnoreCase("Id") ?? "";
                        var aliasName = objNode.GetAttributeValueIgnoreCase("AliasName") ?? "";
                        sb.AppendLine("                        <div class=\"relation-card\">");
                        sb.AppendLine("                            <div class=\"relation-header\">");
                        // The button label is the escaped Id attribute, while the click target is
                        // BuildCanonicalId(objNode), so navigation depends on what that method
                        // derives from the node rather than on the label text.
                        sb.AppendLine($"                                <span class=\"relation-name\">direct origin Object: <button class=\"btn\" onclick=\"showObjectInView('{BuildCanonicalId(objNode)}', 'technical')\" style=\"font-size: 11px; padding: 2px 8px; margin-left: 4px;\"><code> {System.Security.SecurityElement.Escape(objId)} </code></button></span>");

                        // The alias badge is shown in the form "AS alias" only when AliasName is
                        // non-blank.
                        if (!string.IsNullOrWhiteSpace(aliasName))
                        {
                            sb.AppendLine($"                                <span class=\"badge badge-technical\">AS {System.Security.SecurityElement.Escape(aliasName)}</span>");
                        }
                        sb.AppendLine("                            </div>");

                        // Each Mapping child becomes one line, "SourceId → TargetId". A missing
                        // attribute leaves that side of the arrow empty instead of dropping the
                        // line.
                        var mappings = objNode.SelectNodes("Mapping");
                        if (mappings != null && mappings.Count > 0)
                        {
                            sb.AppendLine("                            <div style=\"margin-top: 8px;\">");
                            foreach (XmlNode mapping in mappings)
                            {
                                var sourceId = mapping.GetAttributeValueIgnoreCase("SourceId") ?? "";
                                var targetId = mapping.GetAttributeValueIgnoreCase("TargetId") ?? "";
                                sb.AppendLine("                                <div class=\"relation-mapping\">");
                                sb.AppendLine($"                                    {System.Security.SecurityElement.Escape(sourceId)} <span class=\"relation-arrow\">→</span> {System.Security.SecurityElement.Escape(targetId)}");
                                sb.AppendLine("                                </div>");
                            }
                            sb.AppendLine("                            </div>");
                        }
                        sb.AppendLine("                        </div>");
                    }
                }
            }
            // The diagram card depends only on ObjectExistsInLineage, not on whether this object
            // has Origins. An object whose origin entries all have blank Ids gets origin cards but
            // no diagram. An object with no Origins that another object names as its origin gets
            // only the diagram card.
            if (ObjectExistsInLineage(obj))
            {
                sb.AppendLine("                <div class=\"card\">");
                sb.AppendLine("                    <h3 class=\"card-title\">Lineage Diagram (based on Origins)</h3>");
                // The lineage ids use the prefixes lineage-legend- and lineageDiagram-mermaid-,
                // separate from the ER diagram's prefixes, so both diagrams of one object can
                // exist on the page at once.
                sb.AppendLine($"                    <div id=\"lineage-legend-{BuildCanonicalId(obj)}\" style=\"margin-bottom: 12px; font-size: 12px; color: var(--text-muted);\">");
                sb.AppendLine("                        <strong>Legend (Source / Folder):</strong>");
                sb.AppendLine("                        <span style=\"margin-left: 8px;\">Loading...</span>");
                sb.AppendLine("                    </div>");
                sb.AppendLine($"                    <div id=\"lineageDiagram-mermaid-{BuildCanonicalId(obj)}\"></div>");
                sb.AppendLine("                </div>");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Checks if an object exists in any other object's origins (when 'this' object isn't included in Lineage list).
        /// </summary>
        private bool ObjectExistsInLineage(XmlNode lineageObj)
        {
            // The method returns true when the trimmed Id either appears as an origin Object Id
            // under any top-level object, or equals the Id of a top-level object that lists at
            // least one non-blank origin. A null node or a blank Id returns false before any scan.
            if (lineageObj == null) return false;
            var lineageObjId = lineageObj.GetAttributeValueIgnoreCase("Id")?.Trim();
            if (string.IsNullOrWhiteSpace(lineageObjId)) return false;
            // The list is fetched on every call, so the cost grows with the total number of origin
            // entries across the model.
            var allObjects = GetTopLevelObjects();
            foreach (var obj in allObjects)
            {
                // Top-level objects without an Id, without Origins or without Object children are
                // skipped, so they can neither match nor cause a match.
                var objId = obj.GetAttributeValueIgnoreCase("Id")?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(objId)) continue;
                var originsNode = obj.SelectSingleNode("Origins");
                if (originsNode == null) continue;
                var objectNodes = originsNode.SelectNodes("Object");
                if (objectNodes == null || objectNodes.Count == 0) continue;

                foreach (XmlNode origObj in objectNodes)
                {
                    // Origin Ids are trimmed like the searched Id, so surrounding whitespace on
                    // either side does not prevent a match.
                    var origObjId = origObj.GetAttributeValueIgnoreCase("Id")?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(origObjId)) continue;

                    // Check if the lineage object matches the origin Id or the object matches the lineages  Id
                    if (origObjId.Equals(lineageObjId, StringComparison.CurrentCultureIgnoreCase) ||
                        objId.Equals(lineageObjId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // For example, a searched Id of " dbo.Sales " trims to "dbo.Sales". If a
                        // top-level dbo.Report lists Origins/Object Id="DBO.SALES", the
                        // case-insensitive current-culture comparison matches and the method
                        // returns at that first hit. The objId test succeeds only when the scanned
                        // object has the searched Id itself, and then at its first non-blank
                        // origin.
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Generates the technical view Load tab.
        /// </summary>
        private string GenerateTechnicalLoadTab(XmlNode obj)
        {
            // Unlike the references and lineage tabs, the load settings are child elements read by
            // their text. Each of the four rows is written only when its text is non-blank.
            var sb = new StringBuilder();
            var loadNode = obj.SelectSingleNode("Load");

            if (loadNode == null)
            {
                sb.AppendLine("                        <div class=\"card\">");
                sb.AppendLine("                            <p style=\"color: var(--text-muted);\">No load configuration defined.</p>");
                sb.AppendLine("                        </div>");
                return sb.ToString();
            }

            // InnerText joins all descendant text, so markup nested inside Type, Schedule, Window
            // or SLA is flattened into one plain string.
            var loadType = loadNode.SelectSingleNode("Type")?.InnerText ?? "";
            var schedule = loadNode.SelectSingleNode("Schedule")?.InnerText ?? "";
            var window = loadNode.SelectSingleNode("Window")?.InnerText ?? "";
            var sla = loadNode.SelectSingleNode("SLA")?.InnerText ?? "";

            // Once a Load element exists, the card is always opened and closed. If all four values
            // are blank or absent, the result is an empty card rather than the "No load
            // configuration" message.
            sb.AppendLine("                        <div class=\"card\">");
            // Only the load type is shown as a badge; schedule, window and SLA are written as
            // plain escaped values.
            if (!string.IsNullOrWhiteSpace(loadType))
            {
                sb.AppendLine("                            <div class=\"card-row\">");
                sb.AppendLine("                                <div class=\"card-label\">Load Type</div>");
                sb.AppendLine($"                                <div class=\"card-value\"><span class=\"badge badge-technical\">{System.Security.SecurityElement.Escape(loadType)}</span></div>");
                sb.AppendLine("                            </div>");
            }
            if (!string.IsNullOrWhiteSpace(schedule))
            {
                sb.AppendLine("                            <div class=\"card-row\">");
                sb.AppendLine("                                <div class=\"card-label\">Schedule</div>");
                sb.AppendLine($"                                <div class=\"card-value\">{System.Security.SecurityElement.Escape(schedule)}</div>");
                sb.AppendLine("                            </div>");
            }
            if (!string.IsNullOrWhiteSpace(window))
            {
                sb.AppendLine("                            <div class=\"card-row\">");
                sb.AppendLine("                                <div class=\"card-label\">Window</div>");
                sb.AppendLine($"                                <div class=\"card-value\">{System.Security.SecurityElement.Escape(window)}</div>");
                sb.AppendLine("                            </div>");
            }
            if (!string.IsNullOrWhiteSpace(sla))
            {
                sb.AppendLine("                            <div class=\"card-row\">");
                sb.AppendLine("                                <div class=\"card-label\">SLA</div>");
                sb.AppendLine($"                                <div class=\"card-value\">{System.Security.SecurityElement.Escape(sla)}</div>");
                sb.AppendLine("                            </div>");
            }
            sb.AppendLine("                        </div>");

            return sb.ToString();
        }

        // ***************
        // Others Views Rendering
        // ***************
        /// <summary>
        /// Generates the Governance view content.
        /// </summary>
        private string GenerateGovernanceViewContent()
        {
            // The header is always written. The tab strip and sub-tabs follow only if at least one
            // top-level object has Documentation/Governance. Each sub-tab then applies its own
            // narrower filter, so a sub-tab can still show its own "not available" card while the
            // view as a whole has governance objects.
            var sb = new StringBuilder();
            sb.AppendLine("                <div class=\"content-header\">");
            sb.AppendLine("                    <h1 class=\"content-title\">🔒 Governance View</h1>");
            sb.AppendLine("                    <p class=\"content-subtitle\">Compliance, data classification, and governance documentation</p>");
            sb.AppendLine("                </div>");

            var allObjects = GetTopLevelObjects();
            // The path Documentation/Governance is relative: it needs a Governance element
            // directly under a Documentation element directly under the object.
            var governanceObjects = allObjects.Where(o => o.SelectSingleNode("Documentation/Governance") != null).ToList();

            if (governanceObjects == null || governanceObjects.Count == 0)
            {
                sb.AppendLine("                <div class=\"card\">");
                sb.AppendLine("                    <p style=\"color: var(--text-muted);\">No objects with governance documentation found.</p>");
                sb.AppendLine("                </div>");
                return sb.ToString();
            }

            // Only the first tab and its content div carry the "active" class. The argument each
            // tab passes to switchGovernanceTab matches the suffix of one content div id below:
            // classification, privacy, approval or consumers.
            sb.AppendLine("                <div class=\"tabs\">");
            sb.AppendLine("                    <div class=\"tab active\" onclick=\"switchGovernanceTab('classification')\">Data Classification</div>");
            sb.AppendLine("                    <div class=\"tab\" onclick=\"switchGovernanceTab('privacy')\">Privacy & GDPR</div>");
            sb.AppendLine("                    <div class=\"tab\" onclick=\"switchGovernanceTab('approval')\">Approval Status</div>");
            sb.AppendLine("                    <div class=\"tab\" onclick=\"switchGovernanceTab('consumers')\">Data Consumers</div>");
            sb.AppendLine("                </div>");

            // Classification tab
            sb.AppendLine("                <div id=\"governance-tab-classification\" class=\"tab-content active\">");
            // Append is used instead of AppendLine because the sub-tab fragments already end with
            // a line break from their own closing AppendLine.
            sb.Append(GenerateGovernanceClassificationTab());
            sb.AppendLine("                </div>");

            // Privacy tab
            sb.AppendLine("                <div id=\"governance-tab-privacy\" class=\"tab-content\">");
            sb.Append(GenerateGovernancePrivacyTab());
            sb.AppendLine("                </div>");

            // Approval tab
            sb.AppendLine("                <div id=\"governance-tab-approval\" class=\"tab-content\">");
            sb.Append(GenerateGovernanceApprovalTab());
            sb.AppendLine("                </div>");

            // Consumers tab
            sb.AppendLine("                <div id=\"governance-tab-consumers\" class=\"tab-content\">");
            sb.Append(GenerateGovernanceConsumersTab());
            sb.AppendLine("                </div>");

            return sb.ToString();
        }

        /// <summary>
        /// Generates the Governance Classification tab.
        /// </summary>
        private string GenerateGovernanceClassificationTab()
        {
            // This tab renders a table row for each object that has a Governance/Classification
            // element, then a grid of metric cards that count those same objects per
            // classification text.
            var sb = new StringBuilder();
            var allObjects = GetTopLevelObjects();
            var governanceObjects = allObjects.Where(o => o.SelectSingleNode("Documentation/Governance/Classification") != null).ToList();

            if (governanceObjects == null || governanceObjects.Count == 0)
            {
                sb.AppendLine("                    <div class=\"card\">");
                sb.AppendLine("                        <p style=\"color: var(--text-muted);\">No classification information available.</p>");
                sb.AppendLine("                    </div>");
                return sb.ToString();
            }

            sb.AppendLine("                    <table class=\"columns-table\">");
            sb.AppendLine("                        <thead>");
            sb.AppendLine("                            <tr>");
            sb.AppendLine("                                <th>Object</th>");
            sb.AppendLine("                                <th>Classification</th>");
            sb.AppendLine("                                <th>Description</th>");
            sb.AppendLine("                                <th>Owner</th>");
            sb.AppendLine("                                <th>Actions</th>");
            sb.AppendLine("                            </tr>");
            sb.AppendLine("                        </thead>");
            sb.AppendLine("                        <tbody>");

            foreach (var obj in governanceObjects)
            {
                var objId = obj.GetAttributeValueIgnoreCase("Id") ?? "";
                // The display name falls back from ObjectName to TableName to ViewName, then to
                // "Unknown"; the first lookup that does not return null is used.
                var objName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                             obj.GetAttributeValueIgnoreCase("TableName") ??
                             obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
                // Description and owner come from the Documentation/Business branch, not from
                // Governance. If that branch or either element is missing, the cell is left empty.
                var govNode = obj.SelectSingleNode("Documentation/Governance");
                var businessNode = obj.SelectSingleNode("Documentation/Business");

                // Every object that passed the Classification filter has a Governance node, so
                // each one produces exactly one row.
                if (govNode != null)
                {
                    var classification = govNode.SelectSingleNode("Classification")?.InnerText ?? "";
                    var description = businessNode?.SelectSingleNode("Description")?.InnerText ?? "";
                    var owner = businessNode?.SelectSingleNode("Owner")?.InnerText ?? "";

                    // The order matters: the description is escaped first and glossary links are
                    // applied to the escaped text afterwards. Whatever markup ApplyGlossaryLinks
                    // inserts is then written as-is in the Description cell, with no second
                    // escape.
                    description = ApplyGlossaryLinks(System.Security.SecurityElement.Escape(description));
                    sb.AppendLine("                            <tr>");
                    sb.AppendLine($"                                <td><code>{System.Security.SecurityElement.Escape(objName)}</code></td>");
                    sb.AppendLine($"                                <td><span class=\"badge badge-governance\">{System.Security.SecurityElement.Escape(classification)}</span></td>");
                    sb.AppendLine($"                                <td>{description}</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(owner)}</td>");
                    // The Details button opens the object in the technical view, using the same
                    // canonical-id scheme as the reference and lineage buttons.
                    sb.AppendLine($"                                <td><button class=\"btn\" onclick=\"showObjectInView('{BuildCanonicalId(obj)}', 'technical')\" style=\"font-size: 12px; padding: 4px 12px;\">Details →</button></td>");
                    sb.AppendLine("                            </tr>");
                }
            }

            sb.AppendLine("                        </tbody>");
            sb.AppendLine("                    </table>");

            // Classification summary
            sb.AppendLine("                    <h3 style=\"margin-top: 32px; color: var(--text-primary);\">Summary by Classification Level</h3>");
            // For example, classifications Confidential, Public, Confidential give {Confidential:
            // 2, Public: 1}, which is rendered as a 2 card and then a 1 card. Keys use the default
            // case-sensitive comparer, so "Confidential", "confidential" and "Confidential " are
            // counted separately.
            var classificationCounts = new Dictionary<string, int>();
            foreach (var obj in governanceObjects)
            {
                // Counting runs over the same filtered list as the table, so the card values add
                // up to the number of table rows.
                var classification = obj.SelectSingleNode("Documentation/Governance/Classification")?.InnerText ?? "Unclassified";
                if (!classificationCounts.ContainsKey(classification))
                {
                    classificationCounts[classification] = 0;
                }
                classificationCounts[classification]++;
            }

            sb.AppendLine("                    <div class=\"metrics-grid\">");
            // Cards are sorted by count, highest first. The counts are integers and are written
            // without escaping; only the classification label is escaped.
            foreach (var kvp in classificationCounts.OrderByDescending(kvp => kvp.Value))
            {
                sb.AppendLine($"                        <div class=\"metric-card\">");
                sb.AppendLine($"                            <div class=\"metric-value\">{kvp.Value}</div>");
                sb.AppendLine($"                            <div class=\"metric-label\">{System.Security.SecurityElement.Escape(kvp.Key)}</div>");
                sb.AppendLine($"                        </div>");
            }
            sb.AppendLine("                    </div>");

            return sb.ToString();
        }

        /// <summary>
        /// Generates the Governance Privacy tab.
        /// </summary>
        private string GenerateGovernancePrivacyTab()
        {
            // An object is listed when its Governance element has any one of PIIFields,
            // DSGVORelevant or GDPR, and it gets one row no matter how many of the three it has.
            var sb = new StringBuilder();
            var allObjects = GetTopLevelObjects();
            var privacyObjects = allObjects.Where(o =>
                o.SelectSingleNode("Documentation/Governance/PIIFields") != null ||
                o.SelectSingleNode("Documentation/Governance/DSGVORelevant") != null ||
                o.SelectSingleNode("Documentation/Governance/GDPR") != null).ToList();

            if (privacyObjects == null || privacyObjects.Count == 0)
            {
                sb.AppendLine("                    <div class=\"card\">");
                sb.AppendLine("                        <p style=\"color: var(--text-muted);\">No privacy information available.</p>");
                sb.AppendLine("                    </div>");
                return sb.ToString();
            }

            sb.AppendLine("                    <table class=\"columns-table\">");
            sb.AppendLine("                        <thead>");
            sb.AppendLine("                            <tr>");
            sb.AppendLine("                                <th>Object</th>");
            sb.AppendLine("                                <th>PII Fields</th>");
            sb.AppendLine("                                <th>GDPR</th>");
            sb.AppendLine("                                <th>DSGVO Relevant</th>");
            sb.AppendLine("                                <th>Retention</th>");
            sb.AppendLine("                            </tr>");
            sb.AppendLine("                        </thead>");
            sb.AppendLine("                        <tbody>");

            foreach (var obj in privacyObjects)
            {
                var objName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                             obj.GetAttributeValueIgnoreCase("TableName") ??
                             obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
                var govNode = obj.SelectSingleNode("Documentation/Governance");
                // Retention is read from the separate Documentation/Technical branch; when that
                // branch or its Retention element is missing, the Retention cell is empty.
                var techNode = obj.SelectSingleNode("Documentation/Technical");

                if (govNode != null)
                {
                    var gdpr = govNode.SelectSingleNode("GDPR")?.InnerText ?? "";
                    var dsgvo = govNode.SelectSingleNode("DSGVORelevant")?.InnerText ?? "";
                    var retention = techNode?.SelectSingleNode("Retention")?.InnerText ?? "";
                    var piiFieldsNode = govNode.SelectSingleNode("PIIFields");
                    var piiFields = new List<string>();

                    if (piiFieldsNode != null)
                    {
                        // Each Field child's text becomes one badge, in document order. A
                        // PIIFields element without Field children leaves the PII cell empty.
                        foreach (XmlNode field in piiFieldsNode.SelectNodes("Field"))
                        {
                            piiFields.Add(field.InnerText);
                        }
                    }

                    sb.AppendLine("                            <tr>");
                    sb.AppendLine($"                                <td><code>{System.Security.SecurityElement.Escape(objName)}</code></td>");
                    sb.Append("                                <td>");
                    if (piiFields.Count > 0)
                    {
                        foreach (var field in piiFields)
                        {
                            sb.Append($"<span class=\"badge\" style=\"background: var(--accent-governance); color: white; margin: 2px;\">{System.Security.SecurityElement.Escape(field)}</span>");
                        }
                    }
                    sb.AppendLine("</td>");
                    sb.Append($"                                <td>");
                    // This column has three states: "true" in any letter case gives a Yes badge,
                    // any other non-blank text gives No, and an absent or blank value leaves the
                    // cell empty. For example, "TRUE" shows Yes, while "yes" or "1" shows No.
                    if (gdpr.Equals("true", StringComparison.OrdinalIgnoreCase)) sb.Append("<span class=\"badge badge-governance\">Yes</span>");
                    else if (!string.IsNullOrWhiteSpace(gdpr)) sb.Append("<span class=\"badge\">No</span>");
                    sb.AppendLine("</td>");
                    sb.Append($"                                <td>");
                    // DSGVORelevant follows the same three-way rule independently, so one row can
                    // show Yes under GDPR and an empty cell under DSGVO.
                    if (dsgvo.Equals("true", StringComparison.OrdinalIgnoreCase)) sb.Append("<span class=\"badge badge-governance\">Yes</span>");
                    else if (!string.IsNullOrWhiteSpace(dsgvo)) sb.Append("<span class=\"badge\">No</span>");
                    sb.AppendLine("</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(retention)}</td>");
                    sb.AppendLine("                            </tr>");
                }
            }

            sb.AppendLine("                        </tbody>");
            sb.AppendLine("                    </table>");

            return sb.ToString();
        }

        /// <summary>
        /// Generates the Governance Approval tab.
        /// </summary>
        private string GenerateGovernanceApprovalTab()
        {
            // An object is listed when Governance has ApprovalStatus, ApprovedBy or Version.
            // ApprovedDate is displayed but does not qualify an object on its own, so an object
            // with only a date is left out.
            var sb = new StringBuilder();
            var allObjects = GetTopLevelObjects();
            var approvalObjects = allObjects.Where(o =>
                o.SelectSingleNode("Documentation/Governance/ApprovalStatus") != null ||
                o.SelectSingleNode("Documentation/Governance/ApprovedBy") != null ||
                o.SelectSingleNode("Documentation/Governance/Version") != null).ToList();

            if (approvalObjects == null || approvalObjects.Count == 0)
            {
                sb.AppendLine("                    <div class=\"card\">");
                sb.AppendLine("                        <p style=\"color: var(--text-muted);\">No approval information available.</p>");
                sb.AppendLine("                    </div>");
                return sb.ToString();
            }

            sb.AppendLine("                    <table class=\"columns-table\">");
            sb.AppendLine("                        <thead>");
            sb.AppendLine("                            <tr>");
            sb.AppendLine("                                <th>Object</th>");
            sb.AppendLine("                                <th>Status</th>");
            sb.AppendLine("                                <th>Approved By</th>");
            sb.AppendLine("                                <th>Approved Date</th>");
            sb.AppendLine("                                <th>Version</th>");
            sb.AppendLine("                            </tr>");
            sb.AppendLine("                        </thead>");
            sb.AppendLine("                        <tbody>");

            foreach (var obj in approvalObjects)
            {
                var objName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                             obj.GetAttributeValueIgnoreCase("TableName") ??
                             obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
                var govNode = obj.SelectSingleNode("Documentation/Governance");

                if (govNode != null)
                {
                    var status = govNode.SelectSingleNode("ApprovalStatus")?.InnerText ?? "";
                    var approvedBy = govNode.SelectSingleNode("ApprovedBy")?.InnerText ?? "";
                    // The approval date is copied as raw text and never parsed, so any date format
                    // in the XML appears unchanged.
                    var approvedDate = govNode.SelectSingleNode("ApprovedDate")?.InnerText ?? "";
                    var version = govNode.SelectSingleNode("Version")?.InnerText ?? "";

                    sb.AppendLine("                            <tr>");
                    sb.AppendLine($"                                <td><code>{System.Security.SecurityElement.Escape(objName)}</code></td>");
                    // The status badge is written even when ApprovalStatus is absent, which gives
                    // an empty badge for objects that qualified through ApprovedBy or Version.
                    sb.AppendLine($"                                <td><span class=\"badge badge-governance\">{System.Security.SecurityElement.Escape(status)}</span></td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(approvedBy)}</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(approvedDate)}</td>");
                    sb.AppendLine($"                                <td>{System.Security.SecurityElement.Escape(version)}</td>");
                    sb.AppendLine("                            </tr>");
                }
            }

            sb.AppendLine("                        </tbody>");
            sb.AppendLine("                    </table>");

            return sb.ToString();
        }
    }
}
