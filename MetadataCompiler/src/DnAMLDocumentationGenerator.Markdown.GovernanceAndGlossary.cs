/*
 * Renders the governance and glossary parts of the Markdown documentation from XML metadata nodes.
 * AppendMarkdownGovernanceSection writes a heading, checks whether any top-level object carries a
 * Documentation/Governance element, and then calls the classification, privacy, approval and
 * consumers writers in that fixed order. Each writer calls GetTopLevelObjects again, applies its
 * own XPath filter, and writes either a pipe table or a single italic placeholder line.
 * GenerateMarkdownGlossary builds a separate page from the _glossaryTerms collection, grouped by
 * first letter, with one HTML anchor per term. Text that goes into table cells and headings passes
 * through EscapeMarkdown. Rows link to the technical view through anchors from
 * GetTechnicalAnchorId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Utilities;

namespace MetadataCompiler
{
    public partial class DnAMLDocumentationGenerator
    {
        /// <summary>
        /// Writes the governance heading, then either a single placeholder line or all four
        /// subsections; the consumers subsection is reached only when at least one object has a
        /// Governance node, even though its own filter looks elsewhere.
        /// </summary>
        private void AppendMarkdownGovernanceSection(StringBuilder sb, List<XmlNode> topLevelObjects)
        {
            sb.AppendLine("## Governance View");
            sb.AppendLine();
            sb.AppendLine("_Compliance, data classification, and governance documentation._");
            sb.AppendLine();

            // Tabs for Governance View: Classification, Privacy & GDPR, Approval, Consumers
            var allObjectsForGovernance = GetTopLevelObjects();
            // The gate needs only a Governance element to exist, so an empty Governance node still
            // lets all four subsections run, and each one then prints its own placeholder.
            var objectsWithGovernance = allObjectsForGovernance
                .Where(o => o.SelectSingleNode("Documentation/Governance") != null)
                .ToList();
            if (objectsWithGovernance == null || objectsWithGovernance.Count == 0)
            {
                sb.AppendLine("_No objects with governance documentation found._");
                sb.AppendLine();
                return;
            }

            AppendMarkdownGovernanceClassificationTab(sb);
            AppendMarkdownGovernancePrivacyTab(sb);
            AppendMarkdownGovernanceApprovalTab(sb);
            AppendMarkdownGovernanceConsumersTab(sb);
        }

        /// <summary>
        /// Writes one table row per object that has Documentation/Governance/Classification,
        /// followed by a count table per classification value.
        /// </summary>
        private void AppendMarkdownGovernanceClassificationTab(StringBuilder sb)
        {
            sb.AppendLine("### Data Classification");
            sb.AppendLine();
            sb.AppendLine("_Classification levels for governed objects._");
            sb.AppendLine();

            var allObjectsForGovernance = GetTopLevelObjects();
            var objectsWithClassification = allObjectsForGovernance
                .Where(o => o.SelectSingleNode("Documentation/Governance/Classification") != null)
                .ToList();
            if (objectsWithClassification == null || objectsWithClassification.Count == 0)
            {
                sb.AppendLine("_No classification information available._");
                sb.AppendLine();
                return;
            }

            sb.AppendLine("| Object | Classification | Description | Owner | Technical Details |");
            sb.AppendLine("|--------|----------------|-------------|-------|-------------------|");

            foreach (var obj in objectsWithClassification)
            {
                var id = obj.GetAttributeValueIgnoreCase("Id") ?? "";
                // Name fallback order is ObjectName, then TableName, then ViewName, then
                // "Unknown"; an attribute present but empty is not null, so it stops the chain and
                // yields an empty name.
                var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                                obj.GetAttributeValueIgnoreCase("TableName") ??
                                obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";

                var governanceNode = obj.SelectSingleNode("Documentation/Governance");
                var businessNode = obj.SelectSingleNode("Documentation/Business");

                // The filter already required a Classification element under Governance, so this
                // branch is taken for every listed object.
                if (governanceNode != null)
                {
                    var classification = governanceNode.SelectSingleNode("Classification")?.InnerText ?? "";
                    // Description and owner come from the Business sibling rather than Governance,
                    // so a missing Business node leaves both cells empty.
                    var description = businessNode?.SelectSingleNode("Description")?.InnerText ?? "";
                    var owner = businessNode?.SelectSingleNode("Owner")?.InnerText ?? "";

                    var objectNameMd = $"`{EscapeMarkdown(objectName)}`";
                    var linkTech = "";
                    // Without a non-blank Id the last cell stays empty, which keeps every row at
                    // five columns.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        var idAnchor = GetTechnicalAnchorId(id);
                        linkTech = $"[Technical View](#{idAnchor})";
                    }

                    sb.AppendLine($"| {objectNameMd} | {EscapeMarkdown(classification)} | {EscapeMarkdown(description)} | {EscapeMarkdown(owner)} | {linkTech} |");
                }
            }
            sb.AppendLine();

            // Summary by classification
            sb.AppendLine("#### Summary by Classification Level");
            sb.AppendLine();
            sb.AppendLine("_Number of objects per classification level._");
            sb.AppendLine();

            // Keys compare case-insensitively, so "Confidential" and "confidential" are counted
            // together under the spelling seen first.
            var classificationGroups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var obj in objectsWithClassification)
            {
                var governanceNode = obj.SelectSingleNode("Documentation/Governance");
                // Classification always exists for these objects, so an empty Classification
                // element is counted under an empty key and shows as a blank cell rather than as
                // "Unclassified".
                var classification = governanceNode?.SelectSingleNode("Classification")?.InnerText ?? "Unclassified";
                
                if (!classificationGroups.ContainsKey(classification))
                {
                    classificationGroups[classification] = 0;
                }
                classificationGroups[classification]++;
            }

            sb.AppendLine("| Classification | Objects |");
            sb.AppendLine("|----------------|--------:|");
            // Sorted by count, highest first; OrderByDescending is stable, so ties keep the
            // dictionary's enumeration order.
            foreach (var group in classificationGroups.OrderByDescending(g => g.Value))
            {
                sb.AppendLine($"| {EscapeMarkdown(group.Key)} | {group.Value} |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Lists objects that have any one of PIIFields, GDPR or DSGVORelevant under Governance;
        /// each row shows all three together with retention.
        /// </summary>
        private void AppendMarkdownGovernancePrivacyTab(StringBuilder sb)
        {
            sb.AppendLine("### Privacy & GDPR");
            sb.AppendLine();
            sb.AppendLine("_Privacy-relevant information (PII fields, GDPR/DSGVO, retention)._");
            sb.AppendLine();

            var allObjectsForGovernance = GetTopLevelObjects();
            var objectsWithPrivacy = allObjectsForGovernance
                .Where(o => o.SelectSingleNode("Documentation/Governance/PIIFields") != null ||
                           o.SelectSingleNode("Documentation/Governance/GDPR") != null ||
                           o.SelectSingleNode("Documentation/Governance/DSGVORelevant") != null)
                .ToList();
            if (objectsWithPrivacy == null || objectsWithPrivacy.Count == 0)
            {
                sb.AppendLine("_No privacy information available._");
                sb.AppendLine();
                return;
            }

            sb.AppendLine("| Object | PII Fields | GDPR | DSGVO Relevant | Retention | Technical Details |");
            sb.AppendLine("|--------|------------|------|----------------|-----------|-------------------|");

            foreach (var obj in objectsWithPrivacy)
            {
                var id = obj.GetAttributeValueIgnoreCase("Id") ?? "";
                var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                                obj.GetAttributeValueIgnoreCase("TableName") ??
                                obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";

                var governanceNode = obj.SelectSingleNode("Documentation/Governance");
                var technicalNode = obj.SelectSingleNode("Documentation/Technical");

                if (governanceNode != null)
                {
                    var gdpr = governanceNode.SelectSingleNode("GDPR")?.InnerText ?? "";
                    var dsgvoRelevant = governanceNode.SelectSingleNode("DSGVORelevant")?.InnerText ?? "";
                    // Retention is read from Documentation/Technical, not Governance, so it is
                    // blank whenever no Technical node exists.
                    var retention = technicalNode?.SelectSingleNode("Retention")?.InnerText ?? "";
                    
                    // Collect PII fields (multiple Field elements)
                    var piiFieldsNode = governanceNode.SelectSingleNode("PIIFields");
                    var piiFieldsList = new List<string>();
                    if (piiFieldsNode != null)
                    {
                        // Only direct Field children count; blank ones are dropped and the rest
                        // are trimmed, e.g. "Email", " " and " Phone " give "Email, Phone".
                        foreach (XmlNode fieldNode in piiFieldsNode.SelectNodes("Field"))
                        {
                            if (!string.IsNullOrWhiteSpace(fieldNode.InnerText))
                            {
                                piiFieldsList.Add(fieldNode.InnerText.Trim());
                            }
                        }
                    }
                    // Each field is escaped on its own before joining, so the ", " separators are
                    // not escaped, and the row below does not escape piiFields a second time.
                    var piiFields = piiFieldsList.Count > 0 ? string.Join(", ", piiFieldsList.Select(EscapeMarkdown)) : string.Empty;

                    var gdprText = "";
                    // Three-way mapping: "true" in any case gives Yes, any other non-blank text
                    // such as "false" or "yes" gives No, and a missing or blank element gives an
                    // empty cell.
                    if (gdpr.Equals("true", StringComparison.OrdinalIgnoreCase))
                        gdprText = "Yes";
                    else if (!string.IsNullOrWhiteSpace(gdpr))
                        gdprText = "No";
                    
                    var dsgvoText = "";
                    if (dsgvoRelevant.Equals("true", StringComparison.OrdinalIgnoreCase))
                        dsgvoText = "Yes";
                    else if (!string.IsNullOrWhiteSpace(dsgvoRelevant))
                        dsgvoText = "No";

                    var linkTech = "";
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        var idAnchor = GetTechnicalAnchorId(id);
                        linkTech = $"[Technical View](#{idAnchor})";
                    }

                    // The object name is escaped and then wrapped in backticks, so it shows as
                    // code even when it contains table characters.
                    sb.AppendLine($"| `{EscapeMarkdown(objectName)}` | {piiFields} | {EscapeMarkdown(gdprText)} | {EscapeMarkdown(dsgvoText)} | {EscapeMarkdown(retention)} | {linkTech} |");
                }
            }
            sb.AppendLine();
        }

        private void AppendMarkdownGovernanceApprovalTab(StringBuilder sb)
        {
            sb.AppendLine("### Approval Status");
            sb.AppendLine();
            sb.AppendLine("_Approval workflow information for governed objects._");
            sb.AppendLine();

            var allObjectsForGovernance = GetTopLevelObjects();
            // An object qualifies through ApprovalStatus, ApprovedBy or Version; ApprovedDate
            // alone does not qualify it, though it still gets its own column.
            var objectsWithApproval = allObjectsForGovernance
                .Where(o => o.SelectSingleNode("Documentation/Governance/ApprovalStatus") != null ||
                           o.SelectSingleNode("Documentation/Governance/ApprovedBy") != null ||
                           o.SelectSingleNode("Documentation/Governance/Version") != null)
                .ToList();
            if (objectsWithApproval == null || objectsWithApproval.Count == 0)
            {
                sb.AppendLine("_No approval information available._");
                sb.AppendLine();
                return;
            }

            sb.AppendLine("| Object | Status | Approved By | Approved Date | Version | Technical Details |");
            sb.AppendLine("|--------|--------|-------------|---------------|---------|-------------------|");

            foreach (var obj in objectsWithApproval)
            {
                var id = obj.GetAttributeValueIgnoreCase("Id") ?? "";
                var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                                obj.GetAttributeValueIgnoreCase("TableName") ??
                                obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";

                var governanceNode = obj.SelectSingleNode("Documentation/Governance");
                if (governanceNode != null)
                {
                    var approvalStatus = governanceNode.SelectSingleNode("ApprovalStatus")?.InnerText ?? "";
                    var approvedBy = governanceNode.SelectSingleNode("ApprovedBy")?.InnerText ?? "";
                    var approvedDate = governanceNode.SelectSingleNode("ApprovedDate")?.InnerText ?? "";
                    var version = governanceNode.SelectSingleNode("Version")?.InnerText ?? "";

                    var linkTech = "";
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        var idAnchor = GetTechnicalAnchorId(id);
                        linkTech = $"[Technical View](#{idAnchor})";
                    }

                    sb.AppendLine($"| `{EscapeMarkdown(objectName)}` | {EscapeMarkdown(approvalStatus)} | {EscapeMarkdown(approvedBy)} | {EscapeMarkdown(approvedDate)} | {EscapeMarkdown(version)} | {linkTech} |");
                }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Reads Consumers/Consumer directly under the object, not under Documentation. It writes a
        /// bold name, an optional link and a three-column table for each object, then one summary
        /// of counts by consumer type.
        /// </summary>
        private void AppendMarkdownGovernanceConsumersTab(StringBuilder sb)
        {
            sb.AppendLine("### Data Consumers");
            sb.AppendLine();
            sb.AppendLine("_Systems and applications that consume governed data._");
            sb.AppendLine();

            var allObjectsForGovernance = GetTopLevelObjects();
            var objectsWithConsumers = allObjectsForGovernance
                .Where(o => o.SelectSingleNode("Consumers/Consumer") != null)
                .ToList();
            if (objectsWithConsumers == null || objectsWithConsumers.Count == 0)
            {
                sb.AppendLine("_No consumer information available._");
                sb.AppendLine();
                return;
            }

            // Create one table per object's consumers
            sb.AppendLine("#### Data Consumers Overview");
            sb.AppendLine();

            foreach (var obj in objectsWithConsumers)
            {
                var id = obj.GetAttributeValueIgnoreCase("Id") ?? "";
                var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                                obj.GetAttributeValueIgnoreCase("TableName") ??
                                obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";

                var consumerNodes = obj.SelectNodes("Consumers/Consumer");
                // The filter already guarantees at least one Consumer node, so this skip only
                // guards the loop.
                if (consumerNodes == null || consumerNodes.Count == 0)
                    continue;

                sb.AppendLine($"**{EscapeMarkdown(objectName)}**");
                sb.AppendLine();

                // The link goes on its own line between the bold name and the table; a blank line
                // follows so the table still starts as a separate block.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    var idAnchor = GetTechnicalAnchorId(id);
                    sb.AppendLine($"[Technical View](#{idAnchor})");
                    sb.AppendLine();
                }

                sb.AppendLine("| Consumer Name | Type | Technology |");
                sb.AppendLine("|---------------|------|------------|");

                foreach (XmlNode consumerNode in consumerNodes)
                {
                    // Missing attributes become "Unknown" for the name and empty text for type and
                    // technology; an empty attribute value is kept as it is.
                    var consumerName = consumerNode.GetAttributeValueIgnoreCase("Name") ?? "Unknown";
                    var consumerType = consumerNode.GetAttributeValueIgnoreCase("Type") ?? "";
                    var consumerTechnology = consumerNode.GetAttributeValueIgnoreCase("Technology") ?? "";

                    sb.AppendLine($"| {EscapeMarkdown(consumerName)} | {EscapeMarkdown(consumerType)} | {EscapeMarkdown(consumerTechnology)} |");
                }

                sb.AppendLine();
            }

            // Summary by consumer type
            sb.AppendLine("#### Summary by Consumer Type");
            sb.AppendLine();
            sb.AppendLine("_Number of consumer instances per consumer type._");
            sb.AppendLine();

            // Counts each Consumer element, not each object: one object with two consumers of Type
            // "API" adds 2 to "API". Missing types are counted as "Unknown" here, although the
            // table above shows them as empty cells.
            var consumerTypeGroups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var obj in objectsWithConsumers)
            {
                var consumerNodes = obj.SelectNodes("Consumers/Consumer");
                if (consumerNodes != null)
                {
                    foreach (XmlNode consumerNode in consumerNodes)
                    {
                        var consumerType = consumerNode.GetAttributeValueIgnoreCase("Type") ?? "Unknown";
                        if (!consumerTypeGroups.ContainsKey(consumerType))
                        {
                            consumerTypeGroups[consumerType] = 0;
                        }
                        consumerTypeGroups[consumerType]++;
                    }
                }
            }

            sb.AppendLine("| Consumer Type | Count |");
            sb.AppendLine("|---------------|------:|");
            // Highest count first; because the sort is stable, ties keep the dictionary's
            // enumeration order.
            foreach (var group in consumerTypeGroups.OrderByDescending(g => g.Value))
            {
                sb.AppendLine($"| {EscapeMarkdown(group.Key)} | {group.Value} |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Returns a standalone Markdown page that starts with the [[_TOC_]] marker, so hosts that
        /// support it render a table of contents above the glossary.
        /// </summary>
        public string GenerateMarkdownGlossary()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("[[_TOC_]]");
            sb.AppendLine();

            AppendMarkdownGlossarySection(sb);

            return sb.ToString();
        }

        private void AppendMarkdownGlossarySection(StringBuilder sb)
        {
            sb.AppendLine("## Glossary");
            sb.AppendLine();
            sb.AppendLine("_Business terminology and definitions._");
            sb.AppendLine();

            // There are two empty checks: this one for an empty collection, and a second one after
            // filtering, in case the filter removes every term.
            if (_glossaryTerms.Count == 0)
            {
                sb.AppendLine("_No glossary terms defined._");
                sb.AppendLine();
                return;
            }

            // A term is kept only when the entry found under its own Name in _glossaryTerms has
            // that same Name; survivors are ordered by Name with the default culture-aware string
            // comparison.
            var terms = _glossaryTerms.Values
                .Where(t => t.Name == _glossaryTerms[t.Name].Name)
                .OrderBy(t => t.Name)
                .ToList();
            if (!terms.Any())
            {
                sb.AppendLine("_No glossary terms defined._");
                sb.AppendLine();
                return;
            }

            // Group terms alphabetically
            var grouped = terms.GroupBy(t => t.Name.Substring(0, 1).ToUpperInvariant())
                               .OrderBy(g => g.Key);

            foreach (var group in grouped)
            {
                sb.AppendLine($"### {EscapeMarkdown(group.Key)}");
                sb.AppendLine();

                // The terms are already sorted, so this repeated OrderBy keeps the same order
                // within each letter.
                foreach (var term in group.OrderBy(t => t.Name))
                {
                    AppendMarkdownGlossaryTerm(sb, term);
                }
            }
        }

        /// <summary>
        /// Every section except the heading is optional and is written only when non-blank. The
        /// definition is written raw without escaping, so Markdown inside it renders, while owner,
        /// extends, synonyms and related terms are escaped.
        /// </summary>
        private void AppendMarkdownGlossaryTerm(StringBuilder sb, GlossaryTerm term)
        {
            // Uses Id, or Name when Id is null, e.g. Id "Net Revenue" gives
            // "glossary-Net-Revenue"; an empty Id is not null, so GetSafeAnchorId turns it into
            // "item" and the anchor becomes "glossary-item".
            var anchorId = $"glossary-{GetSafeAnchorId(term.Id ?? term.Name)}";
            // The empty HTML anchor comes before the term text, so links to #glossary-… land on
            // this heading whatever the host does with heading IDs.
            sb.AppendLine($"#### <a id=\"{anchorId}\"></a>{EscapeMarkdown(term.Name)}");
            sb.AppendLine();

            if (!string.IsNullOrWhiteSpace(term.Definition))
            {
                sb.AppendLine("**Definition**");
                sb.AppendLine();
                sb.AppendLine(term.Definition);
                sb.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(term.Extends))
            {
                sb.AppendLine("**Extends**");
                sb.AppendLine();
                sb.AppendLine($"`{EscapeMarkdown(term.Extends)}`");
                sb.AppendLine();
            }

            if (!string.IsNullOrWhiteSpace(term.Owner))
            {
                sb.AppendLine("**Owner**");
                sb.AppendLine();
                sb.AppendLine(EscapeMarkdown(term.Owner));
                sb.AppendLine();
            }

            if (term.Synonyms != null && term.Synonyms.Count > 0)
            {
                sb.AppendLine("**Synonyms**");
                sb.AppendLine();
                // Blank synonyms are skipped; if every entry is blank, the heading is still
                // written above an empty line.
                sb.AppendLine(string.Join(", ", term.Synonyms.Where(s => !string.IsNullOrWhiteSpace(s)).Select(EscapeMarkdown)));
                sb.AppendLine();
            }

            if (term.RelatedTerms != null && term.RelatedTerms.Count > 0)
            {
                sb.AppendLine("**Related Terms**");
                sb.AppendLine();
                // Handled the same way as synonyms: the names are escaped and comma-joined, and no
                // links to the related terms' anchors are built.
                sb.AppendLine(string.Join(", ", term.RelatedTerms.Where(r => !string.IsNullOrWhiteSpace(r)).Select(EscapeMarkdown)));
                sb.AppendLine();
            }
        }

        // Escape text for Markdown
        private static string EscapeMarkdown(string input)
        {
            // Null and empty both give an empty string, so callers can pass optional values
            // without their own checks.
            if (string.IsNullOrEmpty(input)) return string.Empty;
            // Backslash is replaced first so that backslashes added by the later replacements are
            // not doubled; e.g. "a|b_c" becomes "a\|b\_c". Only these five characters are escaped.
            return input.Replace("\\", "\\\\")
                        .Replace("|", "\\|")
                        .Replace("*", "\\*")
                        .Replace("_", "\\_")
                        .Replace("`", "\\`");
        }

        /// <summary>
        /// Builds an anchor fragment with one output character per input character. Letters and
        /// digits (including non-ASCII ones), '.', '-' and '_' are kept and every other character
        /// becomes '-', with no lowercasing and no collapsing; e.g. "Sales Order#1" gives
        /// "Sales-Order-1", and null or blank input gives "item".
        /// </summary>
        private static string GetSafeAnchorId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "item";

            var sb = new StringBuilder();
            foreach (var ch in raw)
            {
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
        /// Each entry packs two colour values into one comma-separated string; how the two halves
        /// are used is up to the code that reads the array.
        /// </summary>
        private static readonly string[] _mermaidPalette = new[]
        {
            "#e3f2fd,#1565c0", // light blue
            "#fce4ec,#ad1457", // pinkish
            "#e8f5e9,#2e7d32", // green
            "#fff3e0,#ef6c00", // orange
            "#ede7f6,#5e35b1", // purple
            "#fff8e1,#f9a825", // amber
            "#e0f7fa,#006064"  // teal
        };
    }

    /// <summary>
    /// Plain data carrier for one glossary entry; Id, the text fields and both lists may be null,
    /// and AppendMarkdownGlossaryTerm checks each of them before use.
    /// </summary>
    internal class GlossaryTerm
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Definition { get; set; }
        public string Owner { get; set; }
        public string Extends { get; set; }
        public List<string> Synonyms { get; set; }
        public List<string> RelatedTerms { get; set; }
    }

    /// <summary>
    /// Mutable holder of counts and coverage figures; every property reads and writes its own
    /// backing field with no checks or derivation, so coverage values are only what a caller sets.
    /// </summary>
    internal class DocumentationStatistics
    {
        private int _totalObjects;
        private int _totalSources;
        private int _totalColumns;
        private int _totalReferences;
        private int _totalGlossaryTerms;
        private int _documentedObjects;
        private int _documentedObjectsBusiness;
        private int _documentedObjectsTechnical;
        private int _documentedObjectsGovernance;
        private int _documentationCoverage;
        private int _documentationCoverageBusiness;
        private int _documentationCoverageTechnical;
        private int _documentationCoverageGovernance;
        public int TotalObjects
        {
            get => this._totalObjects;
            set => this._totalObjects = value;
        }

        public int TotalSources
        {
            get => this._totalSources;
            set => this._totalSources = value;
        }

        public int TotalColumns
        {
            get => this._totalColumns;
            set => this._totalColumns = value;
        }

        public int TotalReferences
        {
            get => this._totalReferences;
            set => this._totalReferences = value;
        }

        public int TotalGlossaryTerms
        {
            get => this._totalGlossaryTerms;
            set => this._totalGlossaryTerms = value;
        }

        public int DocumentedObjects
        {
            get => this._documentedObjects;
            set => this._documentedObjects = value;
        }

        public int DocumentedObjectsBusiness
        {
            get => this._documentedObjectsBusiness;
            set => this._documentedObjectsBusiness = value;
        }

        public int DocumentedObjectsTechnical
        {
            get => this._documentedObjectsTechnical;
            set => this._documentedObjectsTechnical = value;
        }

        public int DocumentedObjectsGovernance
        {
            get => this._documentedObjectsGovernance;
            set => this._documentedObjectsGovernance = value;
        }

        public int DocumentationCoverage
        {
            get => this._documentationCoverage;
            set => this._documentationCoverage = value;
        }

        public int DocumentationCoverageBusiness
        {
            get => this._documentationCoverageBusiness;
            set => this._documentationCoverageBusiness = value;
        }

        public int DocumentationCoverageTechnical
        {
            get => this._documentationCoverageTechnical;
            set => this._documentationCoverageTechnical = value;
        }

        public int DocumentationCoverageGovernance
        {
            get => this._documentationCoverageGovernance;
            set => this._documentationCoverageGovernance = value;
        }
    }
}
