/*
 * Generates part of a single-page HTML documentation site from an XML metadata document, writing
 * into the shared _html builder. AppendHTMLBody fixes the page skeleton: header navigation, a
 * sidebar, the main content and the info panel, then the script. The home view draws summary
 * figures from CalculateStatistics, which, like the sidebar grouping and the top-consumers table,
 * starts from the set of top-level Object nodes chosen by GetTopLevelObjects. Navigation links
 * call showView with a view name, and each name lines up with a "<name>-view" element id emitted
 * by AppendMainContent. The home view is the only view marked active in the markup.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Utilities;
using Utilities.Logging;

namespace MetadataCompiler;

public partial class DnAMLDocumentationGenerator
{
    /// <summary>
    /// Emits the last block of page CSS and then the closing style tag. This method must therefore
    /// run after all other CSS has been appended and before AppendHTMLBody starts the body.
    /// </summary>
    private void AppendCommonCSS_Part3()
    {
        // The tooltip is hidden until its parent .glossary-term is hovered. bottom:100% puts it
        // above the term, and left:50% with translateX(-50%) centres it. The arrow is a zero-size
        // box whose coloured top border forms a downward triangle. At 768px and below, the sidebar
        // moves off-canvas at left:-280px and slides back in when it has the "open" class. Its
        // z-index of 100 sits above the overlay's 99, so the overlay dims the content but not the
        // sidebar. The print rules hide the navigation and show every tab-content on its own page,
        // except the first.
        _html.AppendLine(@"
        /* Glossary Tooltip */
        .glossary-term {
            border-bottom: 1px dotted var(--link-color);
            cursor: help;
            position: relative;
            color: var(--link-color);
        }

        .glossary-tooltip {
            display: none;
            position: absolute;
            bottom: 100%;
            left: 50%;
            transform: translateX(-50%);
            background: var(--bg-sidebar);
            color: var(--text-primary);
            padding: 12px;
            border-radius: 6px;
            box-shadow: var(--shadow-md);
            border: 1px solid var(--border-color);
            width: 280px;
            z-index: 1000;
            margin-bottom: 8px;
            font-size: 12px;
            line-height: 1.5;
        }

        .glossary-term:hover .glossary-tooltip {
            display: block;
        }

        .tooltip-arrow {
            position: absolute;
            top: 100%;
            left: 50%;
            transform: translateX(-50%);
            width: 0;
            height: 0;
            border-left: 6px solid transparent;
            border-right: 6px solid transparent;
            border-top: 6px solid var(--bg-sidebar);
        }

        /* Statistics/Metrics */
        .metrics-grid {
            display: grid;
            grid-template-columns: repeat(auto-fit, minmax(120px, 1fr));
            gap: 12px;
            margin: 16px 0;
        }

        .metric-card {
            background: var(--bg-card);
            border: 1px solid var(--border-color);
            border-radius: 6px;
            padding: 12px;
            text-align: center;
        }

        .metric-value {
            font-size: 24px;
            font-weight: 600;
            color: var(--text-primary);
            margin-bottom: 4px;
        }

        .metric-label {
            font-size: 11px;
            color: var(--text-muted);
            text-transform: uppercase;
            letter-spacing: 0.5px;
        }

        /* Scrollbar styling */
        ::-webkit-scrollbar {
            width: 8px;
            height: 8px;
        }

        ::-webkit-scrollbar-track {
            background: var(--bg-page);
        }

        ::-webkit-scrollbar-thumb {
            background: var(--border-color);
            border-radius: 4px;
        }

        ::-webkit-scrollbar-thumb:hover {
            background: var(--text-muted);
        }

        /* Responsive Design */
        @media (max-width: 1200px) {
            .layout-container {
                grid-template-columns: 280px 1fr;
                grid-template-areas:
                    'header header'
                    'sidebar content';
            }

            .info-panel {
                display: none;
            }
        }

        @media (max-width: 768px) {
            .layout-container {
                grid-template-columns: 1fr;
                grid-template-areas:
                    'header'
                    'content';
            }

            .sidebar {
                position: fixed;
                left: -280px;
                top: 60px;
                height: calc(100vh - 60px);
                z-index: 100;
                transition: left 0.3s;
            }

            .sidebar.open {
                left: 0;
                box-shadow: var(--shadow-md);
            }

            .mobile-menu-btn {
                display: block;
            }

            .metrics-grid {
                grid-template-columns: repeat(2, 1fr);
            }

            .columns-table {
                font-size: 12px;
            }

            .columns-table th,
            .columns-table td {
                padding: 8px;
            }
        }

        .mobile-menu-btn {
            display: none;
            padding: 8px 12px;
            background: transparent;
            border: none;
            color: var(--text-primary);
            cursor: pointer;
            font-size: 20px;
        }

        .overlay {
            display: none;
            position: fixed;
            top: 60px;
            left: 0;
            right: 0;
            bottom: 0;
            background: rgba(0, 0, 0, 0.5);
            z-index: 99;
        }

        .overlay.active {
            display: block;
        }

        /* Print styles */
        @media print {
            .layout-container {
                display: block;
            }

            .sidebar,
            .info-panel,
            .header-actions,
            .mobile-menu-btn {
                display: none;
            }

            .content {
                padding: 0;
            }

            .tabs {
                display: none;
            }

            .tab-content {
                display: block !important;
                page-break-before: always;
            }

            .tab-content:first-child {
                page-break-before: avoid;
            }
        }

        /* Loading state */
        .loading {
            display: flex;
            align-items: center;
            justify-content: center;
            padding: 48px;
            color: var(--text-muted);
        }

        .spinner {
            border: 3px solid var(--border-color);
            border-top-color: var(--link-color);
            border-radius: 50%;
            width: 32px;
            height: 32px;
            animation: spin 1s linear infinite;
            margin-right: 12px;
        }

        @keyframes spin {
            to { transform: rotate(360deg); }
        }");

        // Closes the style element that earlier CSS output opened. Emitting it here means no CSS
        // may be appended after this method.
        _html.AppendLine("    </style>");
    }

    /// <summary>
    /// Writes the whole body in document order: header, sidebar, left splitter, main content, right
    /// splitter, info panel, overlay and finally the script. The layout-container div wraps
    /// everything up to the info panel. The overlay and the script are emitted outside it.
    /// </summary>
    private void AppendHTMLBody()
    {
        _html.AppendLine("<body>");
        _html.AppendLine("    <div class=\"layout-container\">");

        // Header
        AppendHeader();

        // Left Sidebar
        _html.AppendLine("        <div class=\"sidebar\" id=\"sidebar\">");
        // The search box's keyup handler calls filterObjects by name. Renaming the input id or the
        // handler means changing every place that refers to them.
        _html.AppendLine("            <div class=\"sidebar-search\">");
        _html.AppendLine("                <input type=\"text\" class=\"search-input\" id=\"objectSearch\" placeholder=\"Search objects...\" onkeyup=\"filterObjects()\">");
        _html.AppendLine("            </div>");
        _html.AppendLine("            <div id=\"sidebar-content\">");
        // Each sidebar generator returns its own markup string, and the strings are concatenated
        // in this fixed order into the one sidebar-content container.
        _html.Append(GenerateHomeSidebar());
        _html.Append(GenerateBusinessSidebar());
        _html.Append(GenerateTechnicalSidebar());
        _html.Append(GenerateErDiagramSidebar());
        _html.Append(GenerateLineageDiagramSidebar());
        _html.Append(GenerateGovernanceSidebar());
        _html.Append(GenerateGlossarySidebar());
        _html.AppendLine("            </div>");
        _html.AppendLine("        </div>");

        // Splitter for sidebar
        _html.AppendLine("        <div class=\"splitter sidebar-splitter\" id=\"splitter-left\"></div>");

        // Main Content
        AppendMainContent();

        // Splitter for info panel
        _html.AppendLine("        <div class=\"splitter info-splitter\" id=\"splitter-right\"></div>");

        // Right Info Panel
        AppendInfoPanel();

        // Closes layout-container. The overlay below is deliberately a sibling so that its fixed
        // positioning covers the page underneath the sidebar.
        _html.AppendLine("    </div>");
        // Clicking the dimmed overlay calls closeSidebar, which pairs with the toggleSidebar
        // button in the header on narrow screens.
        _html.AppendLine("    <div class=\"overlay\" id=\"overlay\" onclick=\"closeSidebar()\"></div>");

        // JavaScript
        AppendJavaScript();

        // The script is appended just before this closing tag, after every element it could refer
        // to by id has already been written.
        _html.AppendLine("</body>");
    }

    /// <summary>
    /// Builds the top bar: the mobile menu button, a title link back to the home view, the seven
    /// view links and a print action. Each link's data-view value and showView argument must match
    /// a "&lt;name&gt;-view" id written by AppendMainContent. For example, 'erdiagram' pairs with
    /// erdiagram-view.
    /// </summary>
    private void AppendHeader()
    {
        _html.AppendLine("        <div class=\"header\">");
        _html.AppendLine("            <div style=\"display: flex; align-items: center; gap: 16px;\">");
        _html.AppendLine("                <button class=\"mobile-menu-btn\" onclick=\"toggleSidebar()\">☰</button>");
        // When _solutionName is null, the title falls back to the literal "DnAML Documentation".
        // An empty string is not null, so it would produce an empty title.
        _html.AppendLine($"                <a href=\"#\" onclick=\"showView('home'); return false;\" class=\"header-title\" style=\"text-decoration: none; color: var(--text-primary);\">📊 {_solutionName ?? "DnAML Documentation"}</a>");
        _html.AppendLine("            </div>");
        _html.AppendLine("            <nav class=\"main-nav\">");
        // Only the Home link carries the active class, which matches home-view being the only view
        // marked active in GenerateHomeView.
        _html.AppendLine("                <a href=\"#\" onclick=\"showView('home'); return false;\" class=\"nav-item active\" data-view=\"home\">Home</a>");
        _html.AppendLine("                <a href=\"#\" onclick=\"showView('business'); return false;\" class=\"nav-item\" data-view=\"business\">Business</a>");
        _html.AppendLine("                <a href=\"#\" onclick=\"showView('technical'); return false;\" class=\"nav-item\" data-view=\"technical\">Technical</a>");
        _html.AppendLine("                <a href=\"#\" onclick=\"showView('governance'); return false;\" class=\"nav-item\" data-view=\"governance\">Governance</a>");
        _html.AppendLine("                <a href=\"#\" onclick=\"showView('erdiagram'); return false;\" class=\"nav-item\" data-view=\"erdiagram\">ER Diagram</a>");
        _html.AppendLine("                <a href=\"#\" onclick=\"showView('lineage'); return false;\" class=\"nav-item\" data-view=\"lineage\">Lineage Diagram</a>");
        _html.AppendLine("                <a href=\"#\" onclick=\"showView('glossary'); return false;\" class=\"nav-item\" data-view=\"glossary\">Glossary</a>");
        _html.AppendLine("            </nav>");
        _html.AppendLine("            <div class=\"header-actions\">");
        // The stamp uses the local machine clock at generation time, formatted to the minute. For
        // example, 2:05 pm prints as 14:05.
        _html.AppendLine($"                <span style=\"color: var(--text-muted); font-size: 12px;\">Generated: {DateTime.Now:yyyy-MM-dd HH:mm}</span>");
        _html.AppendLine("                <button class=\"btn\" onclick=\"window.print()\">Print</button>");
        _html.AppendLine("            </div>");
        _html.AppendLine("        </div>");
    }

    /// <summary>
    /// Returns Object elements that have no Object element above them, in document order. For
    /// Object/Columns/Object, only the outer Object is returned. Each call re-runs the query, and
    /// the callers here (statistics, sidebar grouping and top consumers) each call it separately.
    /// </summary>
    private List<XmlNode> GetTopLevelObjects()
    {
        var objects = new List<XmlNode>();

        // With no metadata loaded, returns an empty list instead of querying, so callers can rely
        // on a non-null result.
        if (_metadata == null)
            return objects;

        // Get all Object nodes at any level
        var allObjects = _metadata.SelectNodes("//Object");
        // An empty or null result also returns the empty list, so the Where filter never runs on
        // nothing.
        if (allObjects == null || allObjects.Count == 0)
            return objects;

        // Filter to only top-level objects (those NOT contained within another Object node)
        objects.AddRange(allObjects.Cast<XmlNode>().Where(obj => !HasObjectAncestor(obj)));
        
        return objects;
    }

    /// <summary>
    /// Buckets the top-level objects by the key from GetObjectGroupKey. Within each bucket, objects
    /// keep the document order from GetTopLevelObjects. A null key would make the Dictionary
    /// indexer throw ArgumentNullException.
    /// </summary>
    private Dictionary<string, List<XmlNode>> GetGroupedObjectsForSidebar()
    {
        var grouped = new Dictionary<string, List<XmlNode>>();
        var objects = GetTopLevelObjects();

        if (objects == null || objects.Count == 0)
            return grouped;

        foreach (var obj in objects)
        {
            var key = GetObjectGroupKey(obj);
            // The first object seen for a key creates that key's list. Later objects with the same
            // key are appended to it.
            if (!grouped.ContainsKey(key))
                grouped[key] = new List<XmlNode>();

            grouped[key].Add(obj);
        }

        return grouped;
    }

    /// <summary>
    /// Walks up the parent chain and reports whether any enclosing element is named exactly
    /// "Object". The name test is case-sensitive, the same as the //Object XPath query that
    /// produced the candidates.
    /// </summary>
    private bool HasObjectAncestor(XmlNode node)
    {
        var parent = node.ParentNode;
        // The walk stops at the first non-element parent, such as the XmlDocument itself. This
        // ends the loop at the top of the tree without needing to reach null.
        while (parent != null && parent.NodeType == XmlNodeType.Element)
        {
            if (parent.Name == "Object")
                return true;
            parent = parent.ParentNode;
        }
        return false;
    }

    /// <summary>
    /// Fills a DocumentationStatistics from the top-level objects and the whole metadata document.
    /// Any exception is logged and whatever fields were set before it are returned. For example,
    /// with _metadata null, GetTopLevelObjects returns an empty list, TotalObjects becomes 0, and
    /// the //Source query then throws. The remaining counts are left at their initial values.
    /// </summary>
    private DocumentationStatistics CalculateStatistics()
    {
        var stats = new DocumentationStatistics();
        try
        {
            var objects = GetTopLevelObjects();

            stats.TotalObjects = objects.Count;

            // Unlike the other counts, sources are counted anywhere in the document, including
            // inside nested objects, and not only under top-level objects.
            var sourceNodes = _metadata.SelectNodes("//Source");
            stats.TotalSources = sourceNodes?.Count ?? 0;

            var totalColumns = 0;
            foreach (var obj in objects)
            {
                // Only direct Column children of each top-level object are counted. Columns
                // belonging to nested Object elements are not included.
                var columns = obj.SelectNodes("Column");
                if (columns != null)
                    totalColumns += columns.Count;
            }
            stats.TotalColumns = totalColumns;

            var totalReferences = 0;
            foreach (var obj in objects)
            {
                // Only the first References child is examined. Reference elements under any second
                // References element are not counted.
                var refs = obj.SelectSingleNode("References");
                if (refs != null)
                {
                    var referenceNodes = refs.SelectNodes("Reference");
                    if (referenceNodes != null)
                        totalReferences += referenceNodes.Count;
                }
            }
            stats.TotalReferences = totalReferences;

            // The glossary count comes from the in-memory term collection, not from the XML.
            stats.TotalGlossaryTerms = _glossaryTerms.Count;

            // Documentation coverage for top-level objects
            stats.DocumentedObjects = objects.Count(obj => obj.SelectSingleNode("Documentation") != null);
            // The perspective counts test for a Business, Technical or Governance child under the
            // object's first Documentation element. The overall DocumentedObjects count needs only
            // a Documentation element, so it can be higher than any single perspective.
            stats.DocumentedObjectsBusiness = objects.Count(obj => obj.SelectSingleNode("Documentation/Business") != null);
            stats.DocumentedObjectsTechnical = objects.Count(obj => obj.SelectSingleNode("Documentation/Technical") != null);
            stats.DocumentedObjectsGovernance = objects.Count(obj => obj.SelectSingleNode("Documentation/Governance") != null);

            // With no objects, the percentages are skipped to avoid dividing by zero and keep
            // their initial values.
            if (stats.TotalObjects > 0)
            {
                // Percentages round halves upward. For example, 1 of 8 objects is 12.5, which
                // becomes 13 rather than the banker's-rounding 12, and 2 of 3 is 66.67, which
                // becomes 67.
                stats.DocumentationCoverage = (int)Math.Round((double)stats.DocumentedObjects / stats.TotalObjects * 100, MidpointRounding.AwayFromZero);
                stats.DocumentationCoverageBusiness = (int)Math.Round((double)stats.DocumentedObjectsBusiness / stats.TotalObjects * 100, MidpointRounding.AwayFromZero);
                stats.DocumentationCoverageTechnical = (int)Math.Round((double)stats.DocumentedObjectsTechnical / stats.TotalObjects * 100, MidpointRounding.AwayFromZero);
                stats.DocumentationCoverageGovernance = (int)Math.Round((double)stats.DocumentedObjectsGovernance / stats.TotalObjects * 100, MidpointRounding.AwayFromZero);
            }
        }
        catch (Exception exc)
        {
            // Errors are logged and swallowed, so the home page still renders with partial figures
            // instead of failing generation.
            LogHelper.Error(exc);
        }

        return stats;
    }

    /// <summary>
    /// Writes the content container with one element per view. GenerateHomeView supplies its own
    /// wrapper div, while the six other views are wrapped here with ids that the header's showView
    /// names must match.
    /// </summary>
    private void AppendMainContent()
    {
        _html.AppendLine("        <div class=\"content\" id=\"mainContent\">");

        // Welcome message
        _html.Append(GenerateHomeView());

        _html.AppendLine("            <div id=\"business-view\" class=\"view-content\">");
        _html.Append(GenerateBusinessViewContent());
        _html.AppendLine("            </div>");

        _html.AppendLine("            <div id=\"technical-view\" class=\"view-content\">");
        _html.Append(GenerateTechnicalViewContent());
        _html.AppendLine("            </div>");

        _html.AppendLine("            <div id=\"governance-view\" class=\"view-content\">");
        _html.Append(GenerateGovernanceViewContent());
        _html.AppendLine("            </div>");

        _html.AppendLine("            <div id=\"erdiagram-view\" class=\"view-content\">");
        _html.Append(GenerateErDiagramViewContent());
        _html.AppendLine("            </div>");

        _html.AppendLine("            <div id=\"lineage-view\" class=\"view-content\">");
        _html.Append(GenerateLineageDiagramViewContent());
        _html.AppendLine("            </div>");

        _html.AppendLine("            <div id=\"glossary-view\" class=\"view-content\">");
        // With no glossary terms, a static header saying so replaces the generated glossary. The
        // glossary-view element is still emitted, so the Glossary link always has a target.
        if (_glossaryTerms.Count > 0)
        {
            _html.Append(GenerateGlossaryContent());
        }
        else
        {
            _html.AppendLine("                <div class=\"content-header\">");
            _html.AppendLine("                    <h1 class=\"content-title\">📖 Glossary</h1>");
            _html.AppendLine("                    <p class=\"content-subtitle\">No glossary terms defined</p>");
            _html.AppendLine("                </div>");
        }

        _html.AppendLine("            </div>");

        _html.AppendLine("        </div>");
    }

    /// <summary>
    /// Builds the home view in its own builder and returns it as a string for AppendMainContent to
    /// append. The sections appear in this order: metrics, coverage cards, getting-started cards,
    /// top consumers, and the about section.
    /// </summary>
    private string GenerateHomeView()
    {
        var sb = new StringBuilder();
        // The "active" class marks this as the view shown when the page first loads.
        sb.AppendLine("            <div id=\"home-view\" class=\"view-content active\">");
        sb.AppendLine("                <div class=\"content-header\">");
        // This title uses _solutionName without the header's null fallback, so a null name leaves
        // a blank between "Welcome to" and "DnAML".
        sb.AppendLine($"                    <h1 class=\"content-title\">Welcome to {_solutionName} DnAML Documentation</h1>");
        sb.AppendLine("                    <p class=\"content-subtitle\">Comprehensive data architecture documentation for all stakeholders</p>");
        sb.AppendLine("                </div>");

        // The statistics are recalculated for each home view render, which means another pass over
        // the top-level objects.
        var stats = CalculateStatistics();

        AppendHomeMetrics(sb, stats);
        AppendHomeCoverageCards(sb, stats);
        AppendHomeGettingStarted(sb);
        AppendHomeTopConsumers(sb);
        AppendHomeAboutSection(sb);

        sb.AppendLine("            </div>");

        return sb.ToString();
    }

    /// <summary>
    /// Writes six metric tiles straight from the statistics. The last tile shows the overall
    /// coverage, meaning objects with any Documentation element, not one of the perspective
    /// figures.
    /// </summary>
    private void AppendHomeMetrics(StringBuilder sb, DocumentationStatistics stats)
    {
        sb.AppendLine("                <div class=\"metrics-grid\">");
        sb.AppendLine("                    <div class=\"metric-card\">");
        sb.AppendLine($"                        <div class=\"metric-value\">{stats.TotalObjects}</div>");
        sb.AppendLine("                        <div class=\"metric-label\">Total Objects</div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div class=\"metric-card\">");
        sb.AppendLine($"                        <div class=\"metric-value\">{stats.TotalSources}</div>");
        sb.AppendLine("                        <div class=\"metric-label\">Data Sources</div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div class=\"metric-card\">");
        sb.AppendLine($"                        <div class=\"metric-value\">{stats.TotalColumns}</div>");
        sb.AppendLine("                        <div class=\"metric-label\">Columns</div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div class=\"metric-card\">");
        sb.AppendLine($"                        <div class=\"metric-value\">{stats.TotalReferences}</div>");
        sb.AppendLine("                        <div class=\"metric-label\">References</div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div class=\"metric-card\">");
        sb.AppendLine($"                        <div class=\"metric-value\">{stats.TotalGlossaryTerms}</div>");
        sb.AppendLine("                        <div class=\"metric-label\">Glossary Terms</div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                    <div class=\"metric-card\">");
        sb.AppendLine($"                        <div class=\"metric-value\">{stats.DocumentationCoverage}%</div>");
        sb.AppendLine("                        <div class=\"metric-label\">Documentation Coverage</div>");
        sb.AppendLine("                    </div>");
        sb.AppendLine("                </div>");
    }

    /// <summary>
    /// Writes one card per perspective, each with its percentage, the "N of Total" count and a
    /// button that switches to that view. For example, 3 documented out of 4 shows 75% and "3 of 4
    /// objects documented".
    /// </summary>
    private void AppendHomeCoverageCards(StringBuilder sb, DocumentationStatistics stats)
    {
        sb.AppendLine("                <h2 style=\"margin-top: 32px; color: var(--text-primary);\">Documentation Coverage</h2>");
        sb.AppendLine("                <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(280px, 1fr)); gap: 16px; margin-bottom: 32px;\">");

        sb.AppendLine("                    <div class=\"card\">");
        sb.AppendLine("                        <h3 class=\"card-title\">📊 Business View</h3>");
        sb.AppendLine($"                        <div style=\"font-size: 32px; font-weight: 600; color: var(--accent-business); margin: 12px 0;\">{stats.DocumentationCoverageBusiness}%</div>");
        sb.AppendLine($"                        <p style=\"color: var(--text-secondary); font-size: 13px; margin-bottom: 12px;\">{stats.DocumentedObjectsBusiness} of {stats.TotalObjects} objects documented</p>");
        sb.AppendLine("                        <button class=\"btn\" onclick=\"showView('business')\" style=\"width: 100%; margin-top: 8px;\">Explore Business View →</button>");
        sb.AppendLine("                    </div>");

        sb.AppendLine("                    <div class=\"card\">");
        sb.AppendLine("                        <h3 class=\"card-title\">⚙\uFE0F Technical View</h3>");
        sb.AppendLine($"                        <div style=\"font-size: 32px; font-weight: 600; color: var(--accent-technical); margin: 12px 0;\">{stats.DocumentationCoverageTechnical}%</div>");
        sb.AppendLine($"                        <p style=\"color: var(--text-secondary); font-size: 13px; margin-bottom: 12px;\">{stats.DocumentedObjectsTechnical} of {stats.TotalObjects} objects documented</p>");
        sb.AppendLine("                        <button class=\"btn\" onclick=\"showView('technical')\" style=\"width: 100%; margin-top: 8px;\">Explore Technical View →</button>");
        sb.AppendLine("                    </div>");

        sb.AppendLine("                    <div class=\"card\">");
        sb.AppendLine("                        <h3 class=\"card-title\">🔒 Governance View</h3>");
        sb.AppendLine($"                        <div style=\"font-size: 32px; font-weight: 600; color: var(--accent-governance); margin: 12px 0;\">{stats.DocumentationCoverageGovernance}%</div>");
        sb.AppendLine($"                        <p style=\"color: var(--text-secondary); font-size: 13px; margin-bottom: 12px;\">{stats.DocumentedObjectsGovernance} of {stats.TotalObjects} objects documented</p>");
        sb.AppendLine("                        <button class=\"btn\" onclick=\"showView('governance')\" style=\"width: 100%; margin-top: 8px;\">Explore Governance View →</button>");
        sb.AppendLine("                    </div>");

        sb.AppendLine("                </div>");
    }

    /// <summary>
    /// Writes four clickable role cards, each of which calls showView with one of the view names
    /// defined in the header navigation.
    /// </summary>
    private void AppendHomeGettingStarted(StringBuilder sb)
    {
        sb.AppendLine("                <h2 style=\"margin-top: 32px; color: var(--text-primary);\">Getting Started</h2>");
        sb.AppendLine("                <div style=\"display: grid; grid-template-columns: repeat(auto-fit, minmax(240px, 1fr)); gap: 16px; margin-bottom: 32px;\">");

        sb.AppendLine("                    <div class=\"card\" style=\"cursor: pointer;\" onclick=\"showView('business')\">");
        sb.AppendLine("                        <div style=\"font-size: 32px; margin-bottom: 12px;\">👔</div>");
        sb.AppendLine("                        <h4 style=\"color: var(--text-primary); margin-bottom: 8px;\">I'm a Business User</h4>");
        sb.AppendLine("                        <p style=\"color: var(--text-secondary); font-size: 13px;\">Explore business definitions, KPIs, and ownership information</p>");
        sb.AppendLine("                    </div>");

        sb.AppendLine("                    <div class=\"card\" style=\"cursor: pointer;\" onclick=\"showView('technical')\">");
        sb.AppendLine("                        <div style=\"font-size: 32px; margin-bottom: 12px;\">💻</div>");
        sb.AppendLine("                        <h4 style=\"color: var(--text-primary); margin-bottom: 8px;\">I'm a Developer</h4>");
        sb.AppendLine("                        <p style=\"color: var(--text-secondary); font-size: 13px;\">View technical specifications, data models, and lineage</p>");
        sb.AppendLine("                    </div>");

        sb.AppendLine("                    <div class=\"card\" style=\"cursor: pointer;\" onclick=\"showView('governance')\">");
        sb.AppendLine("                        <div style=\"font-size: 32px; margin-bottom: 12px;\">🛡\uFE0F</div>");
        sb.AppendLine("                        <h4 style=\"color: var(--text-primary); margin-bottom: 8px;\">I'm an Auditor</h4>");
        sb.AppendLine("                        <p style=\"color: var(--text-secondary); font-size: 13px;\">Review compliance, data classification, and privacy information</p>");
        sb.AppendLine("                    </div>");

        sb.AppendLine("                    <div class=\"card\" style=\"cursor: pointer;\" onclick=\"showView('glossary')\">");
        sb.AppendLine("                        <div style=\"font-size: 32px; margin-bottom: 12px;\">📖</div>");
        sb.AppendLine("                        <h4 style=\"color: var(--text-primary); margin-bottom: 8px;\">Browse Glossary</h4>");
        sb.AppendLine("                        <p style=\"color: var(--text-secondary); font-size: 13px;\">Understand business terminology and definitions</p>");
        sb.AppendLine("                    </div>");

        sb.AppendLine("                </div>");
    }

    /// <summary>
    /// Lists up to five top-level objects that have at least one Consumers/Consumer element, ranked
    /// by how many they have. Nothing at all is written, not even the heading, when no object has a
    /// consumer.
    /// </summary>
    private void AppendHomeTopConsumers(StringBuilder sb)
    {
        var topLevelObjects = GetTopLevelObjects();
        // The XPath looks for Consumer elements under a Consumers child. Objects whose Consumers
        // element is empty are excluded here.
        var consumersData = topLevelObjects.Where(o => o.SelectSingleNode("Consumers/Consumer") != null).ToList();
        
        if (consumersData == null || consumersData.Count == 0)
            return;

        var topConsumedObjects = new List<(string canonicalId, string objectName, int consumerCount, XmlNode objNode)>();

        foreach (var obj in consumersData)
        {
            var canonicalId = obj.GetAttributeValueIgnoreCase("Id");
            // The display name falls through ObjectName, then TableName, then ViewName, and moves
            // on whenever the lookup returns null. "Unknown" is used only when all three are null.
            var objectName = obj.GetAttributeValueIgnoreCase("ObjectName") ?? 
                            obj.GetAttributeValueIgnoreCase("TableName") ?? 
                            obj.GetAttributeValueIgnoreCase("ViewName") ?? "Unknown";
            
            // This counts Consumer elements under every Consumers child of the object. The filter
            // above only checked that at least one exists.
            var consumerCount = obj.SelectNodes("Consumers/Consumer")?.Count ?? 0;
            topConsumedObjects.Add((canonicalId, objectName, consumerCount, obj));
        }

        // OrderByDescending is a stable sort, so objects with equal counts keep their document
        // order. For example, counts 3, 7, 3 rank as 7, then the first 3, then the second 3, and
        // Take(5) keeps at most five of them.
        var topConsumers = topConsumedObjects.OrderByDescending(c => c.consumerCount).Take(5).ToList();

        if (topConsumers.Count == 0)
            return;

        sb.AppendLine("                <h2 style=\"margin-top: 32px; color: var(--text-primary);\">Top Consumed Objects</h2>");
        sb.AppendLine("                <div class=\"card\">");
        sb.AppendLine("                    <table style=\"width: 100%; border-collapse: collapse;\">");
        sb.AppendLine("                        <thead>");
        sb.AppendLine("                            <tr style=\"border-bottom: 2px solid var(--border-color);\">");
        sb.AppendLine("                                <th style=\"text-align: left; padding: 12px; color: var(--text-primary);\">Object</th>");
        sb.AppendLine("                                <th style=\"text-align: left; padding: 12px; color: var(--text-primary);\">Consumers</th>");
        sb.AppendLine("                                <th style=\"text-align: right; padding: 12px; color: var(--text-primary);\">Actions</th>");
        sb.AppendLine("                            </tr>");
        sb.AppendLine("                        </thead>");
        sb.AppendLine("                        <tbody>");

        foreach (var item in topConsumers)
        {
            sb.AppendLine("                            <tr style=\"border-bottom: 1px solid var(--border-color);\">");
            // The name is escaped with SecurityElement.Escape, so characters such as < and & in
            // attribute values render as text inside the code element.
            sb.AppendLine($"                                <td style=\"padding: 12px;\"><code>{SecurityElement.Escape(item.objectName)}</code></td>");
            sb.AppendLine($"                                <td style=\"padding: 12px;\"><span class=\"badge badge-technical\">{item.consumerCount} consumer(s)</span></td>");
            // The button's target is built from the node by BuildCanonicalId and opens the object
            // in the technical view.
            sb.AppendLine($"                                <td style=\"padding: 12px; text-align: right;\"><button class=\"btn\" onclick=\"showObjectInView('{BuildCanonicalId(item.objNode)}', 'technical')\" style=\"font-size: 12px; padding: 4px 12px;\">View Details →</button></td>");
            sb.AppendLine("                            </tr>");
        }

        sb.AppendLine("                        </tbody>");
        sb.AppendLine("                    </table>");
        sb.AppendLine("                </div>");
    }

    /// <summary>
    /// Writes a static description of the three perspectives followed by a generation stamp.
    /// </summary>
    private void AppendHomeAboutSection(StringBuilder sb)
    {
        sb.AppendLine("                <h2 style=\"margin-top: 32px; color: var(--text-primary);\">About This Documentation</h2>");
        sb.AppendLine("                <div class=\"card\">");
        sb.AppendLine("                    <p style=\"color: var(--text-secondary); margin-bottom: 12px;\">This documentation provides comprehensive information about the data architecture, organized into three main perspectives:</p>");
        sb.AppendLine("                    <ul style=\"color: var(--text-secondary); padding-left: 20px; margin-bottom: 12px;\">");
        sb.AppendLine("                        <li><strong>Business View:</strong> Business-oriented information including definitions, ownership, and KPIs</li>");
        sb.AppendLine("                        <li><strong>Technical View:</strong> Technical details including data models, lineage, and transformations</li>");
        sb.AppendLine("                        <li><strong>Governance View:</strong> Compliance, privacy, and data quality information</li>");
        sb.AppendLine("                    </ul>");
        // This stamp includes seconds and reads the clock again, separately from the header's
        // stamp. If generation crosses a minute boundary between the two calls, the two times can
        // differ.
        sb.AppendLine($"                    <p style=\"color: var(--text-muted); font-size: 12px; margin-top: 16px; padding-top: 16px; border-top: 1px solid var(--border-color);\">Generated on {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
        sb.AppendLine("                </div>");
    }
}
