/*
 * Produces the diagram and governance parts of the DnAML documentation page. The ER and lineage
 * views are HTML shells that hold a legend and an empty container. BuildErDiagramDataJson and
 * BuildLineageDiagramDataJson emit JavaScript statements that define the data for those views.
 * Both data builders walk GetTopLevelObjects and fill a DiagramData, which turns each object into
 * one node keyed by BuildCanonicalId, so an object met several times as a reference or origin is
 * drawn once. The governance consumers tab renders one table per object that has consumers, then a
 * summary of consumers counted by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using Utilities;

namespace MetadataCompiler
{
    public partial class DnAMLDocumentationGenerator
    {
        /// <summary>
        /// The whole-model ER view; the page script draws into erDiagram-mermaid when the view is
        /// first shown.
        /// </summary>
        private string GenerateErDiagramViewContent()
        {
            return GenerateDiagramViewContent("🔗 ER Diagram", "Objects and their references", "erdiagram-legend", "erDiagram-mermaid");
        }

        /// <summary>
        /// The whole-model lineage view; the page script draws into lineageDiagram-mermaid.
        /// </summary>
        private string GenerateLineageDiagramViewContent()
        {
            return GenerateDiagramViewContent("🌊 Lineage Diagram", "Objects and their origins", "lineage-legend", "lineageDiagram-mermaid");
        }

        /// <summary>
        /// Title and subtitle are inserted as given, without escaping; the legend begins with a
        /// Loading... placeholder.
        /// </summary>
        private static string GenerateDiagramViewContent(string title, string subtitle, string legendId, string containerId)
        {
            var sb = new StringBuilder();
            sb.AppendLine("                <div class=\"content-header\">");
            sb.AppendLine($"                    <h1 class=\"content-title\">{title}</h1>");
            sb.AppendLine($"                    <p class=\"content-subtitle\">{subtitle}</p>");
            sb.AppendLine("                </div>");
            sb.AppendLine("                <div class=\"card\">");
            sb.AppendLine($"                    <div id=\"{legendId}\" style=\"margin-bottom: 12px; font-size: 12px; color: var(--text-muted);\">");
            sb.AppendLine("                        <strong>Legend (Source / Folder):</strong>");
            sb.AppendLine("                        <span style=\"margin-left: 8px;\">Loading...</span>");
            sb.AppendLine("                    </div>");
            sb.AppendLine($"                    <div id=\"{containerId}\"></div>");
            sb.AppendLine("                </div>");
            return sb.ToString();
        }

        /// <summary>
        /// Generates the Governance Consumers tab: one table of consumers per object, then the
        /// count per consumer type.
        /// </summary>
        private string GenerateGovernanceConsumersTab()
        {
            var sb = new StringBuilder();
            // Only objects with at least one Consumers/Consumer child get a table.
            var objectsWithConsumers = GetTopLevelObjects()
                .Where(o => o.SelectSingleNode("Consumers/Consumer") != null)
                .ToList();

            // With no such object, a single notice card is returned and the type summary is left
            // out.
            if (objectsWithConsumers.Count == 0)
            {
                sb.AppendLine("                    <div class=\"card\">");
                sb.AppendLine("                        <p style=\"color: var(--text-muted);\">No consumer information available.</p>");
                sb.AppendLine("                    </div>");
                return sb.ToString();
            }

            // Type names are counted ignoring case, so Report and report add to one entry, shown
            // with the spelling seen first.
            var consumerTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var obj in objectsWithConsumers)
            {
                // The heading takes ObjectName, then TableName, then ViewName; an object with none
                // of them is headed Unknown.
                var objName = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                             obj.GetAttributeValueIgnoreCase("TableName") ??
                             obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";

                sb.AppendLine("                    <div class=\"card\">");
                // Names are escaped with SecurityElement.Escape before they go into the HTML; the
                // Details button passes the object's canonical id to showObjectInView.
                sb.AppendLine($"                        <h3 class=\"card-title\"><code>{System.Security.SecurityElement.Escape(objName)}</code> " +
                    $"<button class=\"btn\" onclick=\"showObjectInView('{BuildCanonicalId(obj)}', 'technical')\" style=\"font-size: 12px; padding: 4px 12px;\">Details →</button></h3>");
                sb.AppendLine("                        <table class=\"columns-table\">");
                sb.AppendLine("                            <thead>");
                sb.AppendLine("                                <tr>");
                sb.AppendLine("                                    <th>Consumer Name</th>");
                sb.AppendLine("                                    <th>Type</th>");
                sb.AppendLine("                                </tr>");
                sb.AppendLine("                            </thead>");
                sb.AppendLine("                            <tbody>");
                foreach (XmlNode consumer in obj.SelectNodes("Consumers/Consumer"))
                {
                    // A consumer without Name or Type shows Unknown, and Unknown is then counted
                    // as a type like any other.
                    var consumerName = consumer.GetAttributeValueIgnoreCase("Name") ?? "Unknown";
                    var consumerType = consumer.GetAttributeValueIgnoreCase("Type") ?? "Unknown";
                    // GetValueOrDefault yields 0 for a type not yet seen, so the first consumer of
                    // a type sets its count to 1.
                    consumerTypeCounts[consumerType] = consumerTypeCounts.GetValueOrDefault(consumerType) + 1;
                    sb.AppendLine("                                <tr>");
                    sb.AppendLine($"                                    <td>{System.Security.SecurityElement.Escape(consumerName)}</td>");
                    sb.AppendLine($"                                    <td><span class=\"badge badge-governance\">{System.Security.SecurityElement.Escape(consumerType)}</span></td>");
                    sb.AppendLine("                                </tr>");
                }
                sb.AppendLine("                            </tbody>");
                sb.AppendLine("                        </table>");
                sb.AppendLine("                    </div>");
            }

            sb.AppendLine("                    <h3 style=\"margin-top: 32px; color: var(--text-primary);\">Summary by Consumer Type</h3>");
            sb.AppendLine("                    <div class=\"metrics-grid\">");
            // Cards run from the largest count down; types with equal counts keep the order in
            // which the dictionary enumerates them.
            foreach (var kvp in consumerTypeCounts.OrderByDescending(kvp => kvp.Value))
            {
                sb.AppendLine("                        <div class=\"metric-card\">");
                sb.AppendLine($"                            <div class=\"metric-value\">{kvp.Value}</div>");
                sb.AppendLine($"                            <div class=\"metric-label\">{System.Security.SecurityElement.Escape(kvp.Key)}</div>");
                sb.AppendLine("                        </div>");
            }
            sb.AppendLine("                    </div>");
            return sb.ToString();
        }

        /// <summary>
        /// The statement defining ER_DIAGRAM_DATA: every top-level object as a node, every
        /// reference as an edge from the referencing object to the referenced one.
        /// </summary>
        private string BuildErDiagramDataJson()
        {
            // Each call builds a fresh DiagramData, so node keys restart at n0 for every diagram.
            var diagram = new DiagramData(this);
            foreach (var obj in GetTopLevelObjects())
            {
                // Every top-level object becomes a node, even one with no references.
                var fromId = diagram.AddNode(obj);
                var references = obj.SelectNodes("References/Reference");
                if (references == null)
                    continue;
                foreach (XmlNode reference in references)
                {
                    var primaryObjectId = reference.GetAttributeValueIgnoreCase("PrimaryObjectId");
                    // The target is looked up by PrimaryObjectId, falling back to the reference's
                    // PrimaryObject child.
                    var toId = diagram.AddNodeFor(primaryObjectId, reference.SelectSingleNode("PrimaryObject"));
                    // A reference whose target cannot be resolved to a node with an Id adds no
                    // edge.
                    if (toId != null)
                        diagram.AddEdge(fromId, toId, reference.GetAttributeValueIgnoreCase("ReferenceName"));
                }
            }
            return "var ER_DIAGRAM_DATA = " + diagram.ToJson() + ";";
        }

        /// <summary>
        /// The statement defining LINEAGE_DIAGRAM_DATA: an edge from each origin object to the
        /// object built from it. Only objects that take part in lineage become nodes.
        /// </summary>
        private string BuildLineageDiagramDataJson()
        {
            var diagram = new DiagramData(this);
            foreach (var obj in GetTopLevelObjects())
            {
                var origins = obj.SelectNodes("Origins/Object");
                // Objects without origins are skipped here, so they appear only if another object
                // names them as an origin.
                if (origins == null || origins.Count == 0)
                    continue;
                // The target is added before its origins, so it gets the lower key when both are
                // new.
                var toId = diagram.AddNode(obj);
                foreach (XmlNode origin in origins)
                {
                    // Each origin resolves by its Id attribute, with the origin element itself as
                    // the fallback; the edge is labelled with the origin's AliasName.
                    var fromId = diagram.AddNodeFor(origin.GetAttributeValueIgnoreCase("Id"), origin);
                    if (fromId != null)
                        diagram.AddEdge(fromId, toId, origin.GetAttributeValueIgnoreCase("AliasName"));
                }
            }
            return "var LINEAGE_DIAGRAM_DATA = " + diagram.ToJson() + ";";
        }

        /// <summary>
        /// Nodes keyed by canonical id, each with a Mermaid-safe key, a label and its source or
        /// folder; edges as from/to/label.
        /// </summary>
        private sealed class DiagramData
        {
            private readonly DnAMLDocumentationGenerator _generator;
            /// <summary>
            /// Maps each canonical id to the node's key, label and sourceFolder entries.
            /// </summary>
            private readonly Dictionary<string, Dictionary<string, string>> _nodes = new();
            /// <summary>
            /// Edges refer to nodes by canonical id, not by their short key.
            /// </summary>
            private readonly List<Dictionary<string, string>> _edges = new();

            public DiagramData(DnAMLDocumentationGenerator generator)
            {
                _generator = generator;
            }

            public string AddNode(XmlNode obj)
            {
                var canonicalId = _generator.BuildCanonicalId(obj);
                // Adding an object that is already present changes nothing and returns the same
                // id, so repeated references share one node.
                if (!_nodes.ContainsKey(canonicalId))
                {
                    // The key is n followed by the node count before insertion: the first object
                    // gets n0 and the third distinct one n2. Nodes are never removed, so keys stay
                    // unique. The label falls back from ObjectName to TableName, ViewName and then
                    // Id.
                    _nodes[canonicalId] = new Dictionary<string, string>
                    {
                        ["key"] = "n" + _nodes.Count,
                        ["label"] = obj.GetAttributeValueIgnoreCase("ObjectName") ??
                                    obj.GetAttributeValueIgnoreCase("TableName") ??
                                    obj.GetAttributeValueIgnoreCase("ViewName") ??
                                    obj.GetAttributeValueIgnoreCase("Id") ?? "Unknown",
                        ["sourceFolder"] = _generator.DetermineSourceOrFolderForObject(obj)
                    };
                }
                return canonicalId;
            }

            /// <summary>
            /// A referenced or origin object is drawn as the model's own object with that Id when
            /// there is one, else from the node that names it. References and origins name objects
            /// without the Source prefix, so Sales.Customer finds Source.Sales.Customer.
            /// </summary>
            public string AddNodeFor(string objectId, XmlNode fallback)
            {
                // A blank id skips the lookup. Otherwise an exact Id match, ignoring case, is
                // tried first. If none is found, the first object in document order whose Id ends
                // with a dot plus objectId is used, so Customer would also match
                // Source.Sales.Customer.
                var modelObject = string.IsNullOrWhiteSpace(objectId) ? null :
                    _generator.GetTopLevelObjects().FirstOrDefault(o =>
                        string.Equals(o.GetAttributeValueIgnoreCase("Id"), objectId, StringComparison.OrdinalIgnoreCase)) ??
                    _generator.GetTopLevelObjects().FirstOrDefault(o =>
                        (o.GetAttributeValueIgnoreCase("Id") ?? "").EndsWith("." + objectId, StringComparison.OrdinalIgnoreCase));
                var node = modelObject ?? fallback;
                // Returns null when neither a model object nor the fallback exists, or when the
                // chosen node has no Id; callers then add no edge.
                return node == null || string.IsNullOrWhiteSpace(node.GetAttributeValueIgnoreCase("Id")) ? null : AddNode(node);
            }

            public void AddEdge(string from, string to, string label)
            {
                // A missing label is stored as an empty string, so every edge has all three
                // fields.
                _edges.Add(new Dictionary<string, string> { ["from"] = from, ["to"] = to, ["label"] = label ?? "" });
            }

            public string ToJson()
            {
                // The result holds nodes as an object from canonical id to key, label and
                // sourceFolder, and edges as an array of from, to and label. The default encoder
                // also escapes characters such as < and &.
                return JsonSerializer.Serialize(new { nodes = _nodes, edges = _edges });
            }
        }
    }
}
