/*
 * Builds a single self-contained HTML documentation page from an XML metadata document, with theme
 * colors taken from a map supplied by the caller. GenerateHTML is the entry point. It rebuilds the
 * glossary index from the metadata, clears the shared StringBuilder and appends the header, body
 * and footer in that order, so each Append method writes into the same buffer and relies on
 * running inside that sequence. The header writes one style block. Its theme part defines CSS
 * custom properties, and its common part reads them back through var(). ApplyGlossaryLinks uses
 * the glossary index to wrap known terms in tooltip markup, and any exception during generation is
 * logged and replaced by a small standalone error page.
 */
using System;
using Utilities;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using MetadataCompiler;
using Utilities.Logging;


namespace MetadataCompiler
{
    public partial class DnAMLDocumentationGenerator
    {
        /// <summary>
        /// Source XML for every section; the constructor rejects null, so later methods can query
        /// it without checks.
        /// </summary>
        private XmlDocument _metadata;
        /// <summary>
        /// The one output buffer that every Append method writes into. GenerateHTML clears it at
        /// the start, so calls on one instance must not overlap.
        /// </summary>
        private StringBuilder _html;
        /// <summary>
        /// Picks which block of CSS variables AppendCSS emits: the dark one when true, the light
        /// one otherwise.
        /// </summary>
        private bool _isDarkTheme;
        /// <summary>
        /// The constructor always overwrites this initial value with its solutionName argument,
        /// which may be null.
        /// </summary>
        private string _solutionName = string.Empty;
        /// <summary>
        /// Keys are CSS variable names without the leading dashes, such as "bg-page". The
        /// constructor replaces this instance with the caller's map as given, so a null map makes
        /// GetColor throw while the CSS is built, and GenerateHTML turns that into the error page.
        /// </summary>
        private Dictionary<string, string> _colors = new Dictionary<string, string>();
        /// <summary>
        /// Keys compare with ordinal, case-insensitive rules, so names that differ only in letter
        /// case share one entry.
        /// </summary>
        private readonly Dictionary<string, int> _sourceFolderColorIndex =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Glossary terms keyed by name, ignoring case. IndexGlossaryTerms refills it on each
        /// GenerateHTML call, and ApplyGlossaryLinks reads it.
        /// </summary>
        private Dictionary<string, GlossaryTerm> _glossaryTerms;
        private string _canonicalIdSeparator = "___";

        /// <summary>
        /// Only metadata is checked for null. The colors map and solution name are stored exactly
        /// as passed.
        /// </summary>
        public DnAMLDocumentationGenerator(string solutionName, XmlDocument metadata, Dictionary<string, string> colors, bool isDarkTheme = false)
        {
            _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
            _isDarkTheme = isDarkTheme;
            _html = new StringBuilder();
            _glossaryTerms = new Dictionary<string, GlossaryTerm>(StringComparer.OrdinalIgnoreCase);
            _colors = colors;
            _solutionName = solutionName;
        }

        public string GenerateHTML()
        {
            try
            {
                LogHelper.Debug("Starting HTML documentation generation", "GenerateHTML");
		// The index is rebuilt before any markup is written, so glossary linking during the body
		// sees the terms of the current metadata rather than those of an earlier call.
		IndexGlossaryTerms();

                // Without this, a second GenerateHTML call on the same instance would append a
                // second document after the first.
                _html.Clear();
                AppendHTMLHeader();
                AppendHTMLBody();
                AppendHTMLFooter();

                LogHelper.Debug("HTML documentation generation completed", "GenerateHTML");
                return _html.ToString();
            }
            catch (Exception ex)
            {
                // Whatever was already appended to _html is abandoned; the next call clears it.
                LogHelper.Error(ex, "GenerateHTML");
                return GenerateErrorHTML(ex.Message);
            }
        }
        
        /// <summary>
        /// The message is passed through SecurityElement.Escape, which turns &lt;, &gt;, &amp;,
        /// quotes and apostrophes into entities, so exception text cannot break the page. The
        /// doubled braces are how the interpolated string emits single CSS braces.
        /// </summary>
        private string GenerateErrorHTML(string errorMessage)
        {
            return $@"
<!DOCTYPE html>
<html>
<head>
    <title>Documentation Error</title>
    <style>
        body {{ font-family: Arial, sans-serif; padding: 20px; background: #f5f5f5; }}
        .error {{ background: #ffebee; border-left: 4px solid #f44336; padding: 20px; border-radius: 4px; }}
        h1 {{ color: #f44336; }}
    </style>
</head>
<body>
    <div class='error'>
        <h1>Documentation Generation Error</h1>
        <p>{SecurityElement.Escape(errorMessage)}</p>
    </div>
</body>
</html>";
        }

        private void IndexGlossaryTerms()
        {
            // Clearing first means terms removed from the metadata do not survive from a previous
            // run.
            _glossaryTerms.Clear();
            // "//Glossary" returns the first Glossary element at any depth in document order, so
            // any later Glossary elements are ignored, and only its direct Term children are read.
            XmlNode glossaryNode = _metadata.SelectSingleNode("//Glossary");
            if (glossaryNode == null)
            {
                LogHelper.Debug("No glossary found in metadata", "IndexGlossaryTerms");
                return;
            }

            foreach (XmlNode termNode in glossaryNode.SelectNodes("Term"))
            {
                // Each attribute is read with a case-insensitive name lookup, so "id" and "Id" are
                // both accepted.
                var term = new GlossaryTerm
                {
                    Id = termNode.GetAttributeValueIgnoreCase("Id"),
                    Name = termNode.GetAttributeValueIgnoreCase("Name"),
                    Definition = termNode.GetAttributeValueIgnoreCase("Definition"),
                    Owner = termNode.GetAttributeValueIgnoreCase("Owner"),
                    Extends = termNode.GetAttributeValueIgnoreCase("Extends"),
                };
                // When a Synonyms or RelatedTerms element is absent, the matching list is left as
                // GlossaryTerm initialises it. When present, each child's InnerText becomes one
                // entry, in document order.
                XmlNode synonyms = termNode.SelectSingleNode("Synonyms");
                if (synonyms != null)
                {
                    term.Synonyms = synonyms
                        .SelectNodes("Synonym")
                        .Cast<XmlNode>()
                        .Select(n => n.InnerText)
                        .ToList();
                }
                XmlNode related = termNode.SelectSingleNode("RelatedTerms");
                if (related != null)
                {
                    term.RelatedTerms = related
                        .SelectNodes("RelatedTerm")
                        .Cast<XmlNode>()
                        .Select(n => n.InnerText)
                        .ToList();
                }
                // A later term whose name matches an earlier one, ignoring case, replaces its
                // value, but the dictionary keeps the first key's casing. For example, "Sales"
                // followed by "SALES" leaves key "Sales" holding the term named "SALES". If the
                // name comes back null, the indexer throws ArgumentNullException, which
                // GenerateHTML catches.
                _glossaryTerms[term.Name] = term;
            }

            LogHelper.Debug($"Indexed {_glossaryTerms.Count} glossary terms", "IndexGlossaryTerms");
        }
        /// <summary>
        /// Returns the text with each whole-word, case-insensitive occurrence of an indexed term
        /// wrapped in a span that carries the term's definition as a tooltip. Candidates are the 50
        /// longest names; the name filter runs after that cut, so fewer than 50 may remain.
        /// </summary>
        private string ApplyGlossaryLinks(string text)
        {
            // Null, empty or blank text, and text seen while no terms are indexed, come back
            // exactly as given.
            if (string.IsNullOrWhiteSpace(text) || _glossaryTerms.Count == 0)
                return text;

            string result = text;
            // Sort by length descending to match longer terms first (e.g., "Sales Amount" before "Sales")
            // CRITICAL: Limit to max 50 terms to prevent exponential backtracking on large documentation
            var sortedTerms = _glossaryTerms.Keys
                .OrderByDescending(k => k.Length)
                .Take(50);

            // All terms go into one pattern, longer ones first, and one pass replaces them in the
            // given text, so no term can match inside markup inserted for another term, such as
            // its tooltip text.
            // Keys come from term.Name with case-insensitive lookup, so a term stored under
            // "Sales" also answers "sales"; this filter keeps only entries whose stored name
            // matches the key exactly.
            var linkedTerms = sortedTerms.Where(termName => _glossaryTerms[termName].Name == termName).ToList();
            // With terms "Sales Amount" and "Sales", the pattern becomes \b(?:Sales\
            // Amount|Sales)\b, since Regex.Escape escapes the space. Alternation tries branches
            // left to right, so "Sales Amount" wins where both could start. A term that begins or
            // ends with a non-word character, such as "C#", only meets \b at that edge when a word
            // character is next to it.
            if (linkedTerms.Count == 0)
                return result;

            // Create a more efficient pattern without nested quantifiers
            // Use word boundary and case-insensitive matching
            string pattern = @"\b(?:" + string.Join("|", linkedTerms.Select(Regex.Escape)) + @")\b";

            // Apply regex replacement with timeout protection
            try
            {
                // The 100 ms timeout bounds the replacement; on timeout the text is returned
                // without links.
                result = Regex.Replace(result, pattern, m =>
                {
                    // Term name and definition are escaped before they go into the markup, so a
                    // definition holding < or & cannot break the tooltip span. The input text
                    // itself is not escaped here. A match that the key comparison does not fold
                    // to a key (culture-specific casing) stays as it is.
                    if (!_glossaryTerms.TryGetValue(m.Value, out var term))
                        return m.Value;
                    // The visible text is the stored term name, not the matched text, so "sales
                    // amount" in the input is shown as "Sales Amount". A null definition gives an
                    // empty tooltip. The tooltip and arrow spans sit inside the term span so CSS
                    // can position them relative to it.
                    return $"<span class=\"glossary-term\">{SecurityElement.Escape(term.Name)}<span class=\"glossary-tooltip\">{SecurityElement.Escape(term.Definition ?? "")}<span class=\"tooltip-arrow\"></span></span></span>";
                }, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            }
            catch (RegexMatchTimeoutException)
            {
                // If regex times out, skip the links
                LogHelper.Debug("Regex timeout for glossary terms", "ApplyGlossaryLinks");
            }

            // On a timeout the assignment never happens, so result still holds the original text.
            return result;
        }

        /// <summary>
        /// Opens the document and writes the complete head, including the inline style block. The
        /// language attribute is fixed to German, whatever the metadata contains.
        /// </summary>
        private void AppendHTMLHeader()
        {
            _html.AppendLine("<!DOCTYPE html>");
            _html.AppendLine("<html lang=\"de\">");
            _html.AppendLine("<head>");
            _html.AppendLine("    <meta charset=\"UTF-8\">");
            _html.AppendLine("    <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
            _html.AppendLine("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            // The fallback title applies only when the solution name is null; any other value,
            // escaped, becomes the title.
            _html.AppendLine($"    <title>{SecurityElement.Escape(_solutionName ?? "DnAML Documentation")}</title>");
            AppendCSS();
            _html.AppendLine("</head>");
        }
        /// <summary>
        /// Returns the caller's value for a CSS variable name, or the theme default when the map
        /// lacks that key. For example, with no "link-color" entry, the light theme gets #2563eb.
        /// </summary>
        private string GetColor(string key, string fallback)
        {
            if (!_colors.ContainsKey(key)) return fallback;

            return _colors[key];
        }
        /// <summary>
        /// Everything goes into one style element in the head, so the page needs no external
        /// stylesheet.
        /// </summary>
        private void AppendCSS()
        {
            _html.AppendLine("    <style>");

            // Exactly one of the two :root blocks is written, so each custom property is defined
            // once per page.
            if (_isDarkTheme)
            {
                AppendDarkThemeCSS();
            }
            else
            {
                AppendLightThemeCSS();
            }

            // The common rules only read variables through var(), so both theme methods must
            // define the same variable names for the shared rules to resolve.
            AppendCommonCSS();

            _html.AppendLine("    </style>");
        }

        /// <summary>
        /// Eleven variables (backgrounds, text, border and link colors) can be overridden through
        /// the color map. Border radius, shadows, accent and badge colors are fixed here, so the
        /// map cannot change them.
        /// </summary>
        private void AppendLightThemeCSS()
        {
            // This first string is verbatim but not interpolated, so its single brace is written
            // as is. The closing line is interpolated, which is why it needs a doubled brace to
            // emit a single one.
            _html.AppendLine(@"
        :root {");
            _html.AppendLine($@"            --bg-page: {GetColor("bg-page", "#f7f9fc")};");
            _html.AppendLine($@"            --bg-sidebar: {GetColor("bg-sidebar", "#ffffff")};");
            _html.AppendLine($@"            --bg-content: {GetColor("bg-content", "#ffffff")};");
            _html.AppendLine($@"            --bg-card: {GetColor("bg-card", "#f8f9fa")};");
            _html.AppendLine($@"            --bg-tab-active: {GetColor("bg-tab-active", "#ffffff")};");
            _html.AppendLine($@"            --text-primary: {GetColor("text-primary", "#1a1a1a")};");
            _html.AppendLine($@"            --text-secondary: {GetColor("text-secondary", "#6c757d")};");
            _html.AppendLine($@"            --text-muted: {GetColor("text-muted", "#adb5bd")};");
            _html.AppendLine($@"            --border-color: {GetColor("border-color", "#e0e6ed")};");
            _html.AppendLine($@"            --border-radius: 8px;");
            _html.AppendLine($@"            --link-color: {GetColor("link-color", "#2563eb")};");
            _html.AppendLine($@"            --link-hover: {GetColor("link-hover", "#1d4ed8")};");
            _html.AppendLine($@"            --shadow-sm: 0 1px 3px rgba(0, 0, 0, 0.1);");
            _html.AppendLine($@"            --shadow-md: 0 4px 6px rgba(0, 0, 0, 0.1);");
            _html.AppendLine($@"            --accent-business: #10b981;");
            _html.AppendLine($@"            --accent-technical: #3b82f6;");
            _html.AppendLine($@"            --accent-governance: #ef4444;");
            _html.AppendLine($@"            --badge-pk: #dc2626;");
            _html.AppendLine($@"            --badge-fk: #f59e0b;");
            _html.AppendLine($@"            --badge-unique: #8b5cf6;");
            _html.AppendLine($@"        }}");
        }

        /// <summary>
        /// Mirrors the light theme's variable set with darker defaults, shadows at 0.3 opacity
        /// instead of 0.1, and lighter badge colors for contrast on dark backgrounds. A variable
        /// added to one theme method needs a counterpart here, or var() falls back to the
        /// property's initial value in this theme.
        /// </summary>
        private void AppendDarkThemeCSS()
        {
            _html.AppendLine(@"
        :root {");
            _html.AppendLine($@"            --bg-page: {GetColor("bg-page", "#0d1117")};");
            _html.AppendLine($@"            --bg-sidebar: {GetColor("bg-sidebar", "#161b22")};");
            _html.AppendLine($@"            --bg-content: {GetColor("bg-content", "#0d1117")};");
            _html.AppendLine($@"            --bg-card: {GetColor("bg-card", "#161b22")};");
            _html.AppendLine($@"            --bg-tab-active: {GetColor("bg-tab-active", "#21262d")};");
            _html.AppendLine($@"            --text-primary: {GetColor("text-primary", "#c9d1d9")};");
            _html.AppendLine($@"            --text-secondary: {GetColor("text-secondary", "#8b949e")};");
            _html.AppendLine($@"            --text-muted: {GetColor("text-muted", "#6e7681")};");
            _html.AppendLine($@"            --border-color: {GetColor("border-color", "#30363d")};");
            _html.AppendLine($@"            --border-radius: 8px;");
            _html.AppendLine($@"            --link-color: {GetColor("link-color", "#58a6ff")};");
            _html.AppendLine($@"            --link-hover: {GetColor("link-hover", "#79c0ff")};");
            _html.AppendLine($@"            --shadow-sm: 0 1px 3px rgba(0, 0, 0, 0.3);");
            _html.AppendLine($@"            --shadow-md: 0 4px 6px rgba(0, 0, 0, 0.3);");
            _html.AppendLine($@"            --accent-business: #10b981;");
            _html.AppendLine($@"            --accent-technical: #3b82f6;");
            _html.AppendLine($@"            --accent-governance: #ef4444;");
            _html.AppendLine($@"            --badge-pk: #f87171;");
            _html.AppendLine($@"            --badge-fk: #fbbf24;");
            _html.AppendLine($@"            --badge-unique: #a78bfa;");
            _html.AppendLine($@"        }}");
        }

        /// <summary>
        /// The parts are appended in sequence into one stylesheet. For rules of equal specificity
        /// the later one wins, so moving a rule between parts can change which style applies.
        /// </summary>
        private void AppendCommonCSS()
        {
            AppendCommonCSS_Part1();
            AppendCommonCSS_Part2();
            AppendCommonCSS_Part3();
        }

        private void AppendCommonCSS_Part1()
        {
            // The five-column grid gives a 280px sidebar, a 5px splitter, a flexible content
            // column, another 5px splitter and a 320px info panel under a 60px header row; the
            // grid-template-areas names must match the grid-area values of those classes. An
            // active object item has a 3px left border plus 13px padding, which keeps its text at
            // the same 16px inset as inactive items. Tabs use a -2px bottom margin so the active
            // tab's 2px border covers the strip's own 2px border. View and tab content stay hidden
            // until the active class is added.
            _html.AppendLine(@"
        * {
            margin: 0;
            padding: 0;
            box-sizing: border-box;
        }

        body {
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Roboto', 'Oxygen', 'Ubuntu', 'Cantarell', sans-serif;
            background-color: var(--bg-page);
            color: var(--text-primary);
            line-height: 1.6;
            font-size: 14px;
        }

        /* Layout Grid */
        .layout-container {
            display: grid;
            grid-template-columns: 280px 5px 1fr 5px 320px;
            grid-template-rows: 60px 1fr;
            grid-template-areas:
                'header  header          header  header       header'
                'sidebar sidebar-splitter content info-splitter info';
            height: 100vh;
            overflow: hidden;
        }

        /* Header */
        .header {
            grid-area: header;
            background: var(--bg-sidebar);
            border-bottom: 1px solid var(--border-color);
            padding: 0 24px;
            display: flex;
            align-items: center;
            justify-content: space-between;
            box-shadow: var(--shadow-sm);
        }

        .header-title {
            font-size: 20px;
            font-weight: 600;
            color: var(--text-primary);
            transition: opacity 0.2s;
        }

        .header-title:hover {
            opacity: 0.8;
        }

        /* Main Navigation */
        .main-nav {
            display: flex;
            gap: 4px;
            align-items: center;
        }

        .nav-item {
            padding: 8px 16px;
            color: var(--text-secondary);
            text-decoration: none;
            border-radius: 6px;
            transition: all 0.2s;
            font-size: 14px;
            font-weight: 500;
        }

        .nav-item:hover {
            background: var(--bg-card);
            color: var(--text-primary);
        }

        .nav-item.active {
            background: var(--bg-tab-active);
            color: var(--link-color);
            box-shadow: var(--shadow-sm);
        }

        .header-actions {
            display: flex;
            gap: 12px;
            align-items: center;
        }

        .btn {
            padding: 8px 16px;
            border: 1px solid var(--border-color);
            background: var(--bg-content);
            color: var(--text-primary);
            border-radius: 6px;
            cursor: pointer;
            font-size: 13px;
            transition: all 0.2s;
        }

        .btn:hover {
            background: var(--bg-card);
            border-color: var(--link-color);
        }

        /* Sidebar */
        .sidebar {
            grid-area: sidebar;
            background: var(--bg-sidebar);
            border-right: 1px solid var(--border-color);
            overflow-y: auto;
            padding: 16px 0;
        }

        .sidebar-search {
            padding: 0 16px 16px 16px;
            position: sticky;
            top: 0;
            background: var(--bg-sidebar);
            z-index: 10;
        }

        .search-input {
            width: 100%;
            padding: 8px 12px;
            border: 1px solid var(--border-color);
            border-radius: 6px;
            background: var(--bg-content);
            color: var(--text-primary);
            font-size: 13px;
        }

        .search-input:focus {
            outline: none;
            border-color: var(--link-color);
        }

        .sidebar-section {
            margin-bottom: 24px;
        }

        .sidebar-section-title {
            padding: 8px 16px;
            font-size: 11px;
            font-weight: 600;
            text-transform: uppercase;
            color: var(--text-muted);
            letter-spacing: 0.5px;
        }

        .object-list {
            list-style: none;
        }

        .object-item {
            padding: 8px 16px;
            cursor: pointer;
            color: var(--text-secondary);
            display: flex;
            align-items: center;
            gap: 8px;
            transition: all 0.15s;
        }

        .object-item:hover {
            background: var(--bg-card);
            color: var(--text-primary);
        }

        .object-item.active {
            background: var(--bg-tab-active);
            color: var(--link-color);
            border-left: 3px solid var(--link-color);
            padding-left: 13px;
            font-weight: 500;
        }

        .object-icon {
            width: 16px;
            height: 16px;
            display: inline-block;
        }

        .object-count {
            margin-left: auto;
            font-size: 11px;
            color: var(--text-muted);
        }

        /* Splitter */
        .splitter {
            background-color: var(--border-color);
            cursor: col-resize;
            transition: background-color 0.2s;
            z-index: 10;
        }

        .splitter:hover,
        .splitter.dragging {
            background-color: var(--link-color);
        }

        .sidebar-splitter {
            grid-area: sidebar-splitter;
        }

        .info-splitter {
            grid-area: info-splitter;
        }

        /* Main Content */
        .content {
            grid-area: content;
            background: var(--bg-content);
            overflow-y: auto;
            padding: 24px;
        }

        .content-header {
            margin-bottom: 24px;
        }

        .content-title {
            font-size: 28px;
            font-weight: 600;
            color: var(--text-primary);
            margin-bottom: 8px;
        }

        .content-subtitle {
            color: var(--text-secondary);
            font-size: 14px;
        }

        /* View Content Areas */
        .view-content {
            display: none;
        }

        .view-content.active {
            display: block;
        }

        /* Tabs */
        .tabs {
            display: flex;
            gap: 8px;
            border-bottom: 2px solid var(--border-color);
            margin-bottom: 24px;
        }

        .tab {
            padding: 12px 20px;
            cursor: pointer;
            color: var(--text-secondary);
            border-bottom: 2px solid transparent;
            margin-bottom: -2px;
            transition: all 0.2s;
            font-weight: 500;
            font-size: 14px;
        }

        .tab:hover {
            color: var(--text-primary);
        }

        .tab.active {
            color: var(--link-color);
            border-bottom-color: var(--link-color);
        }

        .tab-content {
            display: none;
        }

        .tab-content.active {
            display: block;
        }

        /* Cards */
        .card {
            background: var(--bg-card);
            border: 1px solid var(--border-color);
            border-radius: var(--border-radius);
            padding: 20px;
            margin-bottom: 16px;
        }

        .card-title {
            font-size: 16px;
            font-weight: 600;
            margin-bottom: 12px;
            color: var(--text-primary);
        }

        .card-row {
            display: flex;
            padding: 8px 0;
            border-bottom: 1px solid var(--border-color);
        }

        .card-row:last-child {
            border-bottom: none;
        }

        .card-label {
            flex: 0 0 140px;
            color: var(--text-muted);
            font-size: 13px;
        }

        .card-value {
            flex: 1;
            color: var(--text-primary);
            font-size: 13px;
        }

        /* Metadata Grid for Cards */
        .metadata-grid {
            display: grid;
            grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));
            gap: 16px;
            margin: 16px 0;
        }

        .metadata-item {
            display: flex;
            flex-direction: column;
            gap: 4px;
        }

        .metadata-item strong {
            color: var(--text-muted);
            font-size: 12px;
            text-transform: uppercase;
            letter-spacing: 0.5px;
            font-weight: 600;
        }

        .metadata-item span {
            color: var(--text-primary);
            font-size: 14px;
        }

        /* Sidebar View Content */
        .sidebar-view-content {
            display: block;
        }");
        }

        /// <summary>
        /// Styles the column tables, badges, the right-hand info panel, relation cards, code
        /// blocks, links and empty-state placeholders, all drawing colors from the theme variables.
        /// </summary>
        private void AppendCommonCSS_Part2()
        {
            // The sticky table header uses z-index 5, below the splitters and the sidebar search
            // at 10, so those stay on top when they overlap. Badge text is plain white against
            // variable backgrounds. The not-null badge uses a fixed gray, so it looks the same in
            // both themes. The pre code rule resets the inline code background and padding so code
            // inside a block does not get a second box.
            _html.AppendLine(@"
        /* Columns Table */
        .columns-table {
            width: 100%;
            border-collapse: separate;
            border-spacing: 0;
            font-size: 13px;
        }

        .columns-table thead {
            background: var(--bg-sidebar);
            position: sticky;
            top: 0;
            z-index: 5;
        }

        .columns-table th {
            padding: 12px;
            text-align: left;
            font-weight: 600;
            color: var(--text-primary);
            border-bottom: 2px solid var(--border-color);
            font-size: 12px;
            text-transform: uppercase;
            letter-spacing: 0.3px;
        }

        .columns-table td {
            padding: 12px;
            border-bottom: 1px solid var(--border-color);
            color: var(--text-primary);
        }

        .columns-table tr:hover td {
            background: var(--bg-card);
        }

        .column-name {
            font-family: 'Monaco', 'Consolas', monospace;
            font-weight: 500;
            color: var(--text-primary);
        }

        .column-type {
            font-family: 'Monaco', 'Consolas', monospace;
            color: var(--text-secondary);
            font-size: 12px;
        }

        /* Badges */
        .badge {
            display: inline-block;
            padding: 3px 8px;
            border-radius: 4px;
            font-size: 11px;
            font-weight: 600;
            text-transform: uppercase;
            letter-spacing: 0.3px;
            margin-right: 4px;
        }

        .badge-pk {
            background: var(--badge-pk);
            color: white;
        }

        .badge-fk {
            background: var(--badge-fk);
            color: white;
        }

        .badge-unique {
            background: var(--badge-unique);
            color: white;
        }

        .badge-nullable {
            background: var(--text-muted);
            color: white;
        }

        .badge-not-null {
            background: #6b7280;
            color: white;
        }

        .badge-technical {
            background: var(--accent-technical);
            color: white;
        }

        .badge-business {
            background: var(--accent-business);
            color: white;
        }

        .badge-governance {
            background: var(--accent-governance);
            color: white;
        }

        /* Info Panel - Right Side */
        .info-panel {
            grid-area: info;
            background: var(--bg-sidebar);
            border-left: 1px solid var(--border-color);
            overflow-y: auto;
            padding: 24px 16px;
        }

        .info-section {
            margin-bottom: 24px;
        }

        .info-title {
            font-size: 12px;
            font-weight: 600;
            text-transform: uppercase;
            color: var(--text-muted);
            margin-bottom: 12px;
            letter-spacing: 0.5px;
        }

        .info-item {
            margin-bottom: 12px;
        }

        .info-label {
            font-size: 12px;
            color: var(--text-muted);
            margin-bottom: 4px;
        }

        .info-value {
            font-size: 13px;
            color: var(--text-primary);
            word-wrap: break-word;
        }

        .info-list {
            list-style: none;
        }

        .info-list-item {
            padding: 6px 0;
            font-size: 13px;
            color: var(--text-secondary);
            border-bottom: 1px solid var(--border-color);
        }

        .info-list-item:last-child {
            border-bottom: none;
        }

        /* Relations/References */
        .relation-card {
            background: var(--bg-content);
            border: 1px solid var(--border-color);
            border-radius: 6px;
            padding: 12px;
            margin-bottom: 8px;
        }

        .relation-header {
            display: flex;
            align-items: center;
            gap: 8px;
            margin-bottom: 8px;
        }

        .relation-name {
            font-weight: 500;
            color: var(--text-primary);
            font-size: 13px;
        }

        .relation-mapping {
            font-family: 'Monaco', 'Consolas', monospace;
            font-size: 12px;
            color: var(--text-secondary);
            padding: 4px 0;
        }

        .relation-arrow {
            color: var(--link-color);
            margin: 0 4px;
        }

        /* Code blocks */
        code {
            background: var(--bg-card);
            padding: 2px 6px;
            border-radius: 3px;
            font-family: 'Monaco', 'Consolas', monospace;
            font-size: 12px;
            color: var(--text-primary);
        }

        pre {
            background: var(--bg-card);
            padding: 16px;
            border-radius: 6px;
            overflow-x: auto;
            margin: 12px 0;
            border: 1px solid var(--border-color);
        }

        pre code {
            background: transparent;
            padding: 0;
        }

        /* Links */
        a {
            color: var(--link-color);
            text-decoration: none;
            transition: color 0.15s;
        }

        a:hover {
            color: var(--link-hover);
            text-decoration: underline;
        }

        /* Empty state */
        .empty-state {
            text-align: center;
            padding: 48px 24px;
            color: var(--text-muted);
        }

        .empty-state-icon {
            font-size: 48px;
            margin-bottom: 16px;
            opacity: 0.5;
        }

        .empty-state-text {
            font-size: 14px;
        }");
        }
    }
}
