/*
 * Builds the HTML for three sidebar panels of the generated documentation page: governance,
 * glossary and ER diagram. Each method returns one hidden div with class sidebar-view-content and
 * an id ending in -sidebar, or the same div holding a short message when there is nothing to list.
 * The governance and ER panels read objects from GetTopLevelObjects. They write filter dropdowns
 * whose onchange calls filterGovernanceObjects or filterErSidebarObjects, then list items carrying
 * data-* attributes named after those filters. Clicking an item passes the BuildCanonicalId value
 * to showObjectInView or showObjectInDiagram. The glossary panel reads _glossaryTerms and indexes
 * it by first letter. Text taken from the XML is passed through SecurityElement.Escape before it
 * is written into markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using Utilities;

namespace MetadataCompiler
{
	public partial class DnAMLDocumentationGenerator
	{
		// ── 4h: Governance sidebar with filters ──────────────────────────

		private string GenerateGovernanceSidebar()
		{
			// Works in three passes over the objects that have a Documentation/Governance element.
			// The first collects the distinct values for the filter dropdowns. The second writes
			// those dropdowns. The third groups the objects by classification and writes one list
			// item per object.
			var sb = new StringBuilder();
			var governanceObjects = GetTopLevelObjects()
				.Where(o => o.SelectSingleNode("Documentation/Governance") != null)
				.ToList();

			sb.AppendLine("                <div id=\"governance-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");

			// With no governed objects, the wrapper div is still opened and closed, so the page
			// stays well formed, and no filter dropdowns are written at all.
			if (governanceObjects == null || governanceObjects.Count == 0)
			{
				sb.AppendLine("                    <div class=\"sidebar-section filters\">");
				sb.AppendLine("                        <div style=\"padding: 16px; color: var(--text-muted); text-align: center;\">No governance objects found</div>");
				sb.AppendLine("                    </div>");
				sb.AppendLine("                </div>");
				return sb.ToString();
			}

			// Collect distinct classifications, owners, and consumer types for filter dropdowns
			var classifications = new HashSet<string>();
			// These sets use the default case-sensitive comparer, so owners "Sales" and "sales"
			// become two options. The per-item consumer list further down dedupes
			// case-insensitively instead.
			var owners = new HashSet<string>();
			var consumerTypes = new HashSet<string>();

			foreach (var obj in governanceObjects)
			{
				// A missing Classification element falls back to "Unclassified". InnerText is not
				// trimmed, so " Internal" and "Internal" count as two classifications. The
				// grouping pass below computes the key the same way, so section keys match the
				// option values.
				var cls = obj.SelectSingleNode("Documentation/Governance/Classification")?.InnerText ?? "Unclassified";
				classifications.Add(cls);

				// Owner is trimmed and empty results are skipped, so an empty or whitespace-only
				// Owner element adds no option.
				var owner = obj.SelectSingleNode("Documentation/Business/Owner")?.InnerText?.Trim();
				if (!string.IsNullOrEmpty(owner)) owners.Add(owner);

				var consumers = obj.SelectNodes("Consumers/Consumer");
				if (consumers != null)
				{
					foreach (XmlNode c in consumers)
					{
						// The null-conditional chain turns a missing Type attribute into null,
						// which IsNullOrEmpty then skips.
						var type = c.Attributes?["Type"]?.Value?.Trim();
						if (!string.IsNullOrEmpty(type)) consumerTypes.Add(type);
					}
				}
			}

			// Filter section
			sb.AppendLine("                    <div class=\"sidebar-section filters\">");
			sb.AppendLine("                        <div class=\"sidebar-section-title\">Filters</div>");
			sb.AppendLine("                        <div style=\"padding: 0 16px;\">");

			// The classification dropdown is written only when there are at least two distinct
			// values. If every object is "Unclassified", for example, there is no dropdown.
			if (classifications.Count > 1)
			{
				sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Classification</label>");
				sb.AppendLine("                            <select id=\"governance-classification-filter\" onchange=\"filterGovernanceObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
				sb.AppendLine("                                <option value=\"\">All Classifications</option>");
				foreach (var cls in classifications.OrderBy(c => c))
				{
					// Escape replaces &, <, >, " and ' with entities, so the same string is valid
					// both in the value attribute and as the option text.
					var escaped = System.Security.SecurityElement.Escape(cls);
					sb.AppendLine($"                                <option value=\"{escaped}\">{escaped}</option>");
				}
				sb.AppendLine("                            </select>");
			}

			// The GDPR and PII dropdowns are always written, because their options are fixed ("",
			// "true", "false") rather than collected from the data.
			sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">GDPR</label>");
			sb.AppendLine("                            <select id=\"governance-gdpr-filter\" onchange=\"filterGovernanceObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
			sb.AppendLine("                                <option value=\"\">All</option>");
			sb.AppendLine("                                <option value=\"true\">GDPR-relevant</option>");
			sb.AppendLine("                                <option value=\"false\">Not GDPR-relevant</option>");
			sb.AppendLine("                            </select>");

			sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Contains PII</label>");
			sb.AppendLine("                            <select id=\"governance-pii-filter\" onchange=\"filterGovernanceObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
			sb.AppendLine("                                <option value=\"\">All</option>");
			sb.AppendLine("                                <option value=\"true\">With PII</option>");
			sb.AppendLine("                                <option value=\"false\">Without PII</option>");
			sb.AppendLine("                            </select>");

			// Unlike classification, the owner dropdown appears as soon as one owner exists.
			if (owners.Count > 0)
			{
				sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Owner</label>");
				sb.AppendLine("                            <select id=\"governance-owner-filter\" onchange=\"filterGovernanceObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
				sb.AppendLine("                                <option value=\"\">All Owners</option>");
				foreach (var owner in owners.OrderBy(o => o))
				{
					var escaped = System.Security.SecurityElement.Escape(owner);
					sb.AppendLine($"                                <option value=\"{escaped}\">{escaped}</option>");
				}
				sb.AppendLine("                            </select>");
			}

			if (consumerTypes.Count > 0)
			{
				sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Consumer Type</label>");
				sb.AppendLine("                            <select id=\"governance-consumer-type-filter\" onchange=\"filterGovernanceObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
				sb.AppendLine("                                <option value=\"\">All Consumer Types</option>");
				foreach (var type in consumerTypes.OrderBy(t => t))
				{
					var escaped = System.Security.SecurityElement.Escape(type);
					sb.AppendLine($"                                <option value=\"{escaped}\">{escaped}</option>");
				}
				sb.AppendLine("                            </select>");
			}

			sb.AppendLine("                        </div>");
			sb.AppendLine("                    </div>");

			// Group governance objects by classification
			var classificationGroups = new Dictionary<string, List<XmlNode>>();
			// Second pass over the same list, keyed exactly as in the collection loop, so each
			// section's data-classification equals one of the dropdown option values.
			foreach (var obj in governanceObjects)
			{
				var cls = obj.SelectSingleNode("Documentation/Governance/Classification")?.InnerText ?? "Unclassified";
				if (!classificationGroups.TryGetValue(cls, out var group))
				{
					group = new List<XmlNode>();
					classificationGroups[cls] = group;
				}
				group.Add(obj);
			}

			// Sections are ordered by classification name. Objects inside a section keep the order
			// returned by GetTopLevelObjects.
			foreach (var group in classificationGroups.OrderBy(k => k.Key))
			{
				var className = group.Key;
				var objects = group.Value;

				sb.AppendLine($"                    <div class=\"sidebar-section\" data-classification=\"{SecurityElement.Escape(className)}\">");
				sb.AppendLine($"                        <div class=\"sidebar-section-title\"><span>{SecurityElement.Escape(className)}</span><span class=\"object-count\">{objects.Count}</span></div>");
				sb.AppendLine("                        <ul class=\"object-list\">");

				foreach (var obj in objects)
				{
					// The display name falls back to the Id attribute, and then to an empty
					// string. A missing ObjectType counts as "Table".
					var objId = obj.GetAttributeValueIgnoreCase("Id") ?? "";
					var objName = obj.GetAttributeValueIgnoreCase("ObjectName") ?? objId;
					var objType = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Table";

					// Gather metadata for data attributes
					var gdpr = obj.SelectSingleNode("Documentation/Governance/GDPR")?.InnerText?.Trim().ToLowerInvariant() ?? "";
					// The value is "true" when at least one PIIFields/Field node exists. If
					// SelectNodes returns null, the lifted comparison null > 0 is false, so the
					// value is "false".
					var pii = obj.SelectNodes("Documentation/Governance/PIIFields/Field")?.Count > 0 ? "true" : "false";
					var owner = obj.SelectSingleNode("Documentation/Business/Owner")?.InnerText?.Trim() ?? "";
					var consumers = obj.SelectNodes("Consumers/Consumer");
					var consumerTypeList = "";
					if (consumers != null && consumers.Count > 0)
					{
						// Per object, consumer types are deduplicated ignoring case, keeping the
						// first spelling seen, and joined with commas. For example, Report, API
						// and api give "Report,API".
						var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						foreach (XmlNode c in consumers)
						{
							var t = c.Attributes?["Type"]?.Value?.Trim();
							if (!string.IsNullOrEmpty(t)) types.Add(t);
						}
						consumerTypeList = string.Join(",", types);
					}

					// Only the exact string "View" gets the eye icon. Anything else, including
					// "view", gets the table icon.
					var icon = objType == "View" ? "👁️" : "📋";
					// The canonical id is written twice: once as data-object, and once as the
					// first argument of showObjectInView with the view name 'governance'.
					sb.AppendLine($"                            <li class=\"object-item\" " +
						$"data-object=\"{BuildCanonicalId(obj)}\" " +
						$"data-classification=\"{SecurityElement.Escape(className)}\" " +
						$"data-gdpr=\"{SecurityElement.Escape(gdpr)}\" " +
						$"data-pii=\"{pii}\" " +
						$"data-owner=\"{SecurityElement.Escape(owner)}\" " +
						$"data-consumer-types=\"{SecurityElement.Escape(consumerTypeList)}\" " +
						$"onclick=\"showObjectInView('{BuildCanonicalId(obj)}', 'governance')\">");
					sb.AppendLine($"                                <span class=\"object-icon\">{icon}</span>");
					sb.AppendLine($"                                <span>{SecurityElement.Escape(objName)}</span>");
					sb.AppendLine("                            </li>");
				}

				sb.AppendLine("                        </ul>");
				sb.AppendLine("                    </div>");
			}

			sb.AppendLine("                </div>");
			return sb.ToString();
		}

		// ── 4d: Glossary sidebar (alphabetical index) ───────────────────

		private string GenerateGlossarySidebar()
		{
			// Lists glossary terms from _glossaryTerms as an alphabetical index. Each term's click
			// scrolls to it through scrollToGlossaryTerm.
			var sb = new StringBuilder();
			sb.AppendLine("                <div id=\"glossary-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");

			// An empty dictionary gives the same placeholder layout as the other panels, inside
			// the glossary-sidebar wrapper.
			if (_glossaryTerms.Count == 0)
			{
				sb.AppendLine("                    <div class=\"sidebar-section filters\">");
				sb.AppendLine("                        <div style=\"padding: 16px; color: var(--text-muted); text-align: center;\">No glossary terms found</div>");
				sb.AppendLine("                    </div>");
				sb.AppendLine("                </div>");
				return sb.ToString();
			}

			// Deduplicate terms, then group alphabetically by first letter
			var uniqueTerms = _glossaryTerms.Values
				.Where(t => t.Name == _glossaryTerms[t.Name].Name)
				.GroupBy(t => t.Id)
				.Select(g => g.First())
				.ToList();

			// uniqueTerms keeps each value whose Name, looked up as a key in _glossaryTerms,
			// returns an entry with the same Name. Each term's Name must therefore be a key, or
			// the indexer throws. Entries sharing an Id are then collapsed to the first one.
			// Letters come from the first character of Name, upper-cased, so "customer" and
			// "Contract" share section "C". A term with an empty Name would make Substring throw.
			foreach (var letterGroup in uniqueTerms
				.GroupBy(t => t.Name.Substring(0, 1).ToUpper())
				.OrderBy(g => g.Key))
			{
				sb.AppendLine("                    <div class=\"sidebar-section filters\">");
				sb.AppendLine($"                        <div class=\"sidebar-section-title\">{letterGroup.Key}</div>");
				sb.AppendLine("                        <ul class=\"object-list\">");

				// Within a letter, terms are sorted by Name with the default string ordering.
				// Letter sections themselves are sorted by their key.
				foreach (var term in letterGroup.OrderBy(t => t.Name))
				{
					// The Id goes through EscapeId rather than SecurityElement.Escape, because it
					// is placed inside a single-quoted script argument.
					sb.AppendLine($"                            <li class=\"object-item\" onclick=\"scrollToGlossaryTerm('{EscapeId(term.Id)}')\">");
					sb.AppendLine("                                <span class=\"object-icon\">📖</span>");
					sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(term.Name)}</span>");
					sb.AppendLine("                            </li>");
				}

				sb.AppendLine("                        </ul>");
				sb.AppendLine("                    </div>");
			}

			sb.AppendLine("                </div>");
			return sb.ToString();
		}

		// ── 4e: ER diagram sidebar ─────────────────────────────────────

		private string GenerateErDiagramSidebar()
		{
			// Lists only top-level objects with at least one References/Reference node, grouped
			// into sections by SchemaName. The filter dropdowns are built from that same subset,
			// so every option matches at least one listed item.
			var sb = new StringBuilder();
			var topLevelObjects = GetTopLevelObjects();

			// The empty check comes before the wrapper is opened, so this branch writes its own
			// complete erdiagram-sidebar div.
			if (topLevelObjects == null || topLevelObjects.Count == 0)
			{
				sb.AppendLine("                <div id=\"erdiagram-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");
				sb.AppendLine("                    <div class=\"sidebar-section filters\">");
				sb.AppendLine("                        <div style=\"padding: 16px; color: var(--text-muted); text-align: center;\">No objects found</div>");
				sb.AppendLine("                    </div>");
				sb.AppendLine("                </div>");
				return sb.ToString();
			}

			// Extract objects with references
			var objectsByGroup = new Dictionary<string, List<XmlNode>>(StringComparer.OrdinalIgnoreCase);

			foreach (var obj in topLevelObjects)
			{
				var references = obj.SelectNodes("References/Reference");
				if (references != null && references.Count > 0)
				{
					// The groups dictionary ignores case, so "dbo" and "DBO" land in one section
					// named with the first spelling seen. Objects without SchemaName go under "No
					// Schema".
					var schemaName = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "No Schema";
					if (!objectsByGroup.TryGetValue(schemaName, out var list))
					{
						list = new List<XmlNode>();
						objectsByGroup[schemaName] = list;
					}
					list.Add(obj);
				}
			}

			sb.AppendLine("                <div id=\"erdiagram-sidebar\" class=\"sidebar-view-content\" style=\"display:none;\">");

			// Filter section — Object Type, Schema and Source / Folder filters
			var schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var sourceFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// An object with no SchemaName adds no schema option. Its item still gets
			// data-schema="", which only the "All Schemas" choice covers.
			foreach (var obj in topLevelObjects)
			{
				if (obj.SelectSingleNode("References/Reference") == null) continue;
				var schema = obj.GetAttributeValueIgnoreCase("SchemaName");
				if (!string.IsNullOrWhiteSpace(schema)) schemas.Add(schema);
				// Blank source/folder results from DetermineSourceOrFolderForObject are skipped,
				// so such objects are matched only by "All Sources & Folders".
				var sourceFolder = DetermineSourceOrFolderForObject(obj);
				if (!string.IsNullOrWhiteSpace(sourceFolder)) sourceFolders.Add(sourceFolder);
			}

			sb.AppendLine("                    <div class=\"sidebar-section filters\">");
			sb.AppendLine("                        <div class=\"sidebar-section-title\">Filters</div>");
			sb.AppendLine("                        <div style=\"padding: 0 16px;\">");
			// The type options are fixed to Table and View. An object with any other ObjectType is
			// shown only under "All Types", since its data-type carries the raw attribute.
			sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Object Type</label>");
			sb.AppendLine("                            <select id=\"erdiagram-type-filter\" onchange=\"filterErSidebarObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
			sb.AppendLine("                                <option value=\"\">All Types</option>");
			sb.AppendLine("                                <option value=\"Table\">Tables</option>");
			sb.AppendLine("                                <option value=\"View\">Views</option>");
			sb.AppendLine("                            </select>");

			// The schema dropdown needs at least two distinct schemas, compared ignoring case.
			if (schemas.Count > 1)
			{
				sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Schema</label>");
				sb.AppendLine("                            <select id=\"erdiagram-schema-filter\" onchange=\"filterErSidebarObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
				sb.AppendLine("                                <option value=\"\">All Schemas</option>");
				foreach (var schema in schemas.OrderBy(s => s))
				{
					sb.AppendLine($"                                <option value=\"{System.Security.SecurityElement.Escape(schema)}\">{System.Security.SecurityElement.Escape(schema)}</option>");
				}
				sb.AppendLine("                            </select>");
			}

			if (sourceFolders.Count > 0)
			{
				sb.AppendLine("                            <label style=\"display: block; font-size: 11px; color: var(--text-muted); margin-bottom: 4px;\">Source / Folder</label>");
				sb.AppendLine("                            <select id=\"erdiagram-source-filter\" onchange=\"filterErSidebarObjects()\" style=\"width: 100%; padding: 6px; margin-bottom: 12px; background: var(--bg-content); color: var(--text-primary); border: 1px solid var(--border-color); border-radius: 4px;\">");
				// The entity is written literally because this fixed label does not go through
				// Escape.
				sb.AppendLine("                                <option value=\"\">All Sources &amp; Folders</option>");
				foreach (var sourceFolder in sourceFolders.OrderBy(n => n))
				{
					var escaped = System.Security.SecurityElement.Escape(sourceFolder);
					sb.AppendLine($"                                <option value=\"{escaped}\">{escaped}</option>");
				}
				sb.AppendLine("                            </select>");
			}

			sb.AppendLine("                        </div>");
			sb.AppendLine("                    </div>");

			// Group objects by schema and render a flat <li class=\"object-item\"> per object.
			foreach (var group in objectsByGroup.OrderBy(g => g.Key))
			{
				var groupKey = group.Key;

				sb.AppendLine("                    <div class=\"sidebar-section\" data-group=\"" + System.Security.SecurityElement.Escape(groupKey) + "\">");
				sb.AppendLine($"                        <div class=\"sidebar-section-title\">{System.Security.SecurityElement.Escape(groupKey)}</div>");
				sb.AppendLine("                        <ul class=\"object-list\" data-group=\"" + System.Security.SecurityElement.Escape(groupKey) + "\">");

				// Items are sorted by ObjectName. Objects without that attribute have a null key,
				// and the default string comparer sorts null first.
				foreach (var obj in group.Value.OrderBy(o => o.GetAttributeValueIgnoreCase("ObjectName")))
				{
					var references = obj.SelectNodes("References/Reference");
					if (references == null || references.Count <= 0) continue;

					obj.GetAttributeValueIgnoreCase("Id");
					// The shown name tries ObjectName, then TableName, then ViewName, then
					// "Unknown". The sort above uses ObjectName only.
					var objName = obj.GetAttributeValueIgnoreCase("ObjectName")
						?? obj.GetAttributeValueIgnoreCase("TableName")
						?? obj.GetAttributeValueIgnoreCase("ViewName")
						?? "Unknown";
					var objType = obj.GetAttributeValueIgnoreCase("ObjectType") ?? "Table";
					// Here a missing schema is "", while the section heading for the same object
					// reads "No Schema".
					var schema = obj.GetAttributeValueIgnoreCase("SchemaName") ?? "";
					var sourceFolder = DetermineSourceOrFolderForObject(obj);

					var icon = objType == "View" ? "👁️" : "📋";
					// Computed once and reused for data-object and for the showObjectInDiagram
					// call with view name 'erdiagram'.
					var canonicalId = BuildCanonicalId(obj);
					sb.AppendLine($"                            <li class=\"object-item\" " +
						$"data-object=\"{canonicalId}\" " +
						$"data-type=\"{System.Security.SecurityElement.Escape(objType)}\" " +
						$"data-schema=\"{System.Security.SecurityElement.Escape(schema)}\" " +
						$"data-sourcefolder=\"{System.Security.SecurityElement.Escape(sourceFolder)}\" " +
						$"onclick=\"showObjectInDiagram('{canonicalId}', 'erdiagram')\">");
					sb.AppendLine($"                                <span class=\"object-icon\">{icon}</span>");
					sb.AppendLine($"                                <span>{System.Security.SecurityElement.Escape(objName)}</span>");
					sb.AppendLine("                            </li>");
				}

				sb.AppendLine("                        </ul>");
				sb.AppendLine("                    </div>");
			}

			sb.AppendLine("                </div>");
			return sb.ToString();
		}
	}
}
