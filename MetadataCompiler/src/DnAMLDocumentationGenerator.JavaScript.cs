/*
 * Emits the page's inline script. It embeds the ER and lineage graph data as JSON from two builder
 * methods, then defines browser functions that turn that data into Mermaid flowchart text, color
 * nodes by source folder with a matching legend, and hand the text to Mermaid to draw.
 * showObjectInDiagram switches to one of the two views and focuses it on a chosen object. Helper
 * methods then append more script sections in a fixed order, followed by a self-contained block
 * that lets the user drag the side panels wider or narrower. All of it is written to the shared
 * _html builder inside one script element.
 */
using System;
using System.Linq;
using Utilities;

namespace MetadataCompiler
{
    public partial class DnAMLDocumentationGenerator
    {
        // ==================== JavaScript ====================

        private void AppendJavaScript()
        {
            // Everything appended between this opening tag and the closing tag at the end of the
            // method lands in one script element. So all functions written here and by the helper
            // methods share one global scope and can call each other, whichever C# method emitted
            // them.
            _html.AppendLine("    <script>");

            _html.AppendLine("        // ER diagram data (nodes & edges) generated from metadata");
            // The builder's output is written verbatim as a script statement. The render functions
            // read it as window.ER_DIAGRAM_DATA, with a nodes object keyed by object id and an
            // edges array of from, to and label entries, so the emitted text must define that
            // global in that shape.
            _html.AppendLine("        " + BuildErDiagramDataJson());
            _html.AppendLine();

            _html.AppendLine("        // Lineage diagram data (nodes & edges) generated from metadata");
            // Same contract for the lineage data: it must become window.LINEAGE_DIAGRAM_DATA. Its
            // nodes are keyed by object id and carry key, label and sourceFolder, and its edges
            // refer to those ids.
            _html.AppendLine("        " + BuildLineageDiagramDataJson());
            _html.AppendLine();

            _html.AppendLine("        // Render ER diagram from ER_DIAGRAM_DATA, optionally filtered by objectId");
            // When useIndividualContainer is true, the function draws into per-object elements
            // whose ids end in the object id, so the page must contain matching erDiagram-mermaid-
            // and erdiagram-legend- elements with that suffix. Otherwise it uses the single shared
            // container and legend.
            _html.AppendLine("        function renderErDiagram(filterObjectId, useIndividualContainer) {");
            _html.AppendLine("            // Determine target container ID");
            _html.AppendLine("            var containerId = 'erDiagram-mermaid';");
            _html.AppendLine("            var legendId = 'erdiagram-legend';");
            _html.AppendLine("            ");
            _html.AppendLine("            if (useIndividualContainer) {");
            // An individual container can't be resolved without an id, so the call does nothing
            // here rather than falling back to the shared container.
            _html.AppendLine("                if (!filterObjectId) return;");
            _html.AppendLine("                containerId = 'erDiagram-mermaid-' + filterObjectId;");
            _html.AppendLine("                legendId = 'erdiagram-legend-' + filterObjectId;");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            var container = document.getElementById(containerId);");
            // A missing container or missing data makes the whole call a silent no-op, with
            // nothing logged.
            _html.AppendLine("            if (!container || !window.ER_DIAGRAM_DATA) return;");
            _html.AppendLine();
            // These defaults keep the loops below working when the data lacks nodes or edges; the
            // diagram then holds only its header line.
            _html.AppendLine("            var nodes = ER_DIAGRAM_DATA.nodes || {};");
            _html.AppendLine("            var edges = ER_DIAGRAM_DATA.edges || [];");
            _html.AppendLine();
            // activeNodeIds is used as a set: an id is active when its property is true. Its keys
            // keep insertion order, which later fixes the order of node and style lines.
            _html.AppendLine("            var activeNodeIds = {};  // objectId -> true");
            _html.AppendLine();
            _html.AppendLine("            console.log(\"[renderErDiagram] filterObjectId:\", filterObjectId, \" useIndividualContainer:\", useIndividualContainer);");
            // The filter applies only when the id exists in nodes. An unknown id falls through to
            // the else branch and draws every node, rather than an empty graph.
            _html.AppendLine("            if (filterObjectId && nodes[filterObjectId]) {");
            _html.AppendLine("                console.log(\"[renderErDiagram] found filterObjectId:\", filterObjectId, \" in ER_DIAGRAM_DATA.nodes\");");
            _html.AppendLine("                // Focus node + direct neighbours");
            _html.AppendLine("                activeNodeIds[filterObjectId] = true;");
            // Only one hop is taken, in either direction. For edges A->B and B->C with filter B,
            // the active set is A, B and C. With filter A it is only A and B, and C is left out.
            _html.AppendLine("                edges.forEach(function(e) {");
            _html.AppendLine("                    if (e.from === filterObjectId)");
            _html.AppendLine("                    {");
            _html.AppendLine("                        activeNodeIds[e.to] = true;");
            _html.AppendLine("                        console.log(\"[renderErDiagram] activeNodeIds-to:\", e.to);");
            _html.AppendLine("                    }");
            _html.AppendLine("                    if (e.to === filterObjectId)");
            _html.AppendLine("                    {");
            _html.AppendLine("                        activeNodeIds[e.from] = true;");
            _html.AppendLine("                        console.log(\"[renderErDiagram] activeNodeIds-from:\", e.from);");
            _html.AppendLine("                    }");
            _html.AppendLine("                });");
            _html.AppendLine("            } else {");
            _html.AppendLine("                // No filter or unknown id: all nodes");
            _html.AppendLine("                console.log(\"[renderErDiagram] No filter or unknown id: all nodes\");");
            _html.AppendLine("                Object.keys(nodes).forEach(function(id) { activeNodeIds[id] = true; });");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            console.log(\"[renderErDiagram] start building mermaid graph LR\");");
            _html.AppendLine("            var lines = [];");
            // graph LR makes Mermaid lay the flowchart out left to right. Every later entry in
            // lines is a node, style or edge statement of that chart.
            _html.AppendLine("            lines.push('graph LR');");
            _html.AppendLine();
            _html.AppendLine("            // Nodes");
            // Nodes are declared by their key, not their object id, and the edges below also use
            // the key. Keys must therefore be unique valid Mermaid identifiers for the graph to
            // parse; the id only serves to look the node up.
            _html.AppendLine("            Object.keys(activeNodeIds).forEach(function(id) {");
            _html.AppendLine("                console.log(\"[renderErDiagram] searching node with id:\", id);");
            _html.AppendLine("                var node = nodes[id];");
            // An active id can lack a node entry when an edge end points to an id that isn't in
            // nodes. Such ids are skipped here, and their edges are dropped further down.
            _html.AppendLine("                if (!node) return;");
            _html.AppendLine("                console.log(\"[renderErDiagram] found node with id:\", id);");
            _html.AppendLine("                var nodeKey = node.key;");
            _html.AppendLine("                var label = node.label || 'Unknown';");
            _html.AppendLine("                // basic escaping for Mermaid label");
            _html.AppendLine("                console.log(\"[renderErDiagram] nodeKey:\", nodeKey, \" label:\", label);");
            // Backslashes are doubled and each double quote gets a backslash before it, so a quote
            // inside a label can't end the quoted text that the next line wraps around it.
            _html.AppendLine("                label = label.replace(/\\\\/g, '\\\\\\\\').replace(/\"/g, '\\\\\"');");
            _html.AppendLine("                lines.push(nodeKey + '[\"' + label + '\"]');");
            _html.AppendLine("            });");
            _html.AppendLine();
            _html.AppendLine("            // Styles per Source/Folder – palette and map are defined here and reused for legend");
            // colorMap is filled lazily by getColorIndexEr while style lines are written. After
            // that loop it holds exactly the folders of drawn nodes that have a source folder, and
            // the legend reads it afterwards.
            _html.AppendLine("            var colorMap = {}; // sourceFolder -> palette index");
            // Each palette entry is a fill and stroke pair. The fill is used for both the node and
            // its legend chip; the stroke only for the node border.
            _html.AppendLine("            var palette = [");
            _html.AppendLine("                ['#e3f2fd','#1565c0'],");
            _html.AppendLine("                ['#fce4ec','#ad1457'],");
            _html.AppendLine("                ['#e8f5e9','#2e7d32'],");
            _html.AppendLine("                ['#fff3e0','#ef6c00'],");
            _html.AppendLine("                ['#ede7f6','#5e35b1'],");
            _html.AppendLine("                ['#fff8e1','#f9a825'],");
            _html.AppendLine("                ['#e0f7fa','#006064']");
            _html.AppendLine("            ];");
            _html.AppendLine();
            _html.AppendLine("            function getColorIndexEr(sourceFolder) {");
            // A falsy folder gets index 0 without being recorded. The style loop already skips
            // nodes without a folder, so it never reaches this branch.
            _html.AppendLine("                if (!sourceFolder) return 0;");
            // hasOwnProperty keeps folder names such as toString or constructor from matching
            // members that a plain object inherits.
            _html.AppendLine("                if (Object.prototype.hasOwnProperty.call(colorMap, sourceFolder)) {");
            _html.AppendLine("                    return colorMap[sourceFolder];");
            _html.AppendLine("                }");
            // New folders get the next index in order of first appearance and wrap after seven.
            // The first folder seen gets 0, the seventh 6 and the eighth 0 again, so with more
            // than seven folders two of them share a color.
            _html.AppendLine("                var index = Object.keys(colorMap).length % palette.length;");
            _html.AppendLine("                colorMap[sourceFolder] = index;");
            _html.AppendLine("                return index;");
            _html.AppendLine("            }");
            _html.AppendLine();
            // Colors go to folders in the order Object.keys visits the active ids, and that order
            // depends on the filter. The same folder can therefore get a different color in the
            // full view and in a filtered view.
            _html.AppendLine("            Object.keys(activeNodeIds).forEach(function(id) {");
            _html.AppendLine("                var node = nodes[id];");
            _html.AppendLine("                if (!node) return;");
            _html.AppendLine("                var sf = node.sourceFolder;");
            // Nodes without a source folder keep Mermaid's default look and add nothing to the
            // legend.
            _html.AppendLine("                if (!sf) return;");
            _html.AppendLine("                var idx = getColorIndexEr(sf);");
            _html.AppendLine("                var colors = palette[idx];");
            // Example: for the first folder seen, this produces a style line for the node key with
            // fill #e3f2fd, stroke #1565c0 and a 1px stroke width.
            _html.AppendLine("                lines.push('style ' + node.key + ' fill:' + colors[0] + ',stroke:' + colors[1] + ',stroke-width:1px');");
            _html.AppendLine("            });");
            _html.AppendLine();
            _html.AppendLine("            // Edges");
            _html.AppendLine("            edges.forEach(function(e) {");
            // An edge is drawn only when both its ends are active. In a filtered view this also
            // keeps edges between two neighbours of the focus node, not just edges touching it.
            _html.AppendLine("                if (!activeNodeIds[e.from] || !activeNodeIds[e.to]) return;");
            _html.AppendLine("                var fromNode = nodes[e.from];");
            _html.AppendLine("                var toNode = nodes[e.to];");
            // Ends that are active but missing from nodes are skipped here, in line with the node
            // loop.
            _html.AppendLine("                if (!fromNode || !toNode) return;");
            _html.AppendLine("                var fromKey = fromNode.key;");
            _html.AppendLine("                var toKey = toNode.key;");
            _html.AppendLine("                var lbl = e.label || ''; ");
            // An empty or missing label gives a plain arrow. Otherwise the label is escaped like
            // node labels and placed between pipes, giving for example orders -->|has| lines.
            _html.AppendLine("                if (!lbl) {");
            _html.AppendLine("                    lines.push(fromKey + ' --> ' + toKey);");
            _html.AppendLine("                } else {");
            _html.AppendLine("                    lbl = lbl.replace(/\\\\/g, '\\\\\\\\').replace(/\"/g, '\\\\\"');");
            _html.AppendLine("                    lines.push(fromKey + ' -->|' + lbl + '| ' + toKey);");
            _html.AppendLine("                }");
            _html.AppendLine("            });");
            _html.AppendLine();
            // The doubled backslash in the C# source becomes the JavaScript newline escape, so
            // each statement lands on its own line, as Mermaid expects.
            _html.AppendLine("            var mermaidText = lines.join('\\n');");
            _html.AppendLine("            console.log(\"[renderErDiagram] mermaidText:\", mermaidText);");
            _html.AppendLine();
            _html.AppendLine("            // Insert a mermaid element so Mermaid recognizes it");
            // Clearing the container first discards any earlier render, so repeated calls replace
            // the diagram instead of stacking them. textContent keeps the Mermaid text from being
            // parsed as HTML, and Mermaid finds the element by its mermaid class.
            _html.AppendLine("            container.innerHTML = '';");
            _html.AppendLine("            var pre = document.createElement('pre');");
            _html.AppendLine("            pre.className = 'mermaid';");
            _html.AppendLine("            pre.textContent = mermaidText;");
            _html.AppendLine("            container.appendChild(pre);");
            _html.AppendLine();
            _html.AppendLine("            // Update legend based on colorMap");
            _html.AppendLine("            var legendContainer = document.getElementById(legendId);");
            _html.AppendLine("            if (legendContainer) {");
            // Folders are sorted with localeCompare, so the legend is alphabetical and doesn't
            // depend on the order in which colors were handed out.
            _html.AppendLine("                var sourceFolders = Object.keys(colorMap).sort(function(a,b){ return a.localeCompare(b); });");
            _html.AppendLine("                if (sourceFolders.length === 0) {");
            // With no folder recorded, the legend shows a fixed note instead of being left empty.
            _html.AppendLine("                    legendContainer.innerHTML = '<strong>Legend (Source / Folder):</strong><span style=\"margin-left: 8px;\">No Source/Folder information available.</span>';");
            _html.AppendLine("                } else {");
            _html.AppendLine("                    var parts = ['<strong>Legend (Source / Folder):</strong>'];");
            _html.AppendLine("                    sourceFolders.forEach(function(sf) {");
            _html.AppendLine("                        var idx = colorMap[sf];");
            _html.AppendLine("                        var colors = palette[idx];");
            _html.AppendLine("                        var fill = colors[0];");
            // &, < and > are replaced before the name goes into innerHTML, with & first so the
            // entities produced by the later replacements aren't escaped again.
            _html.AppendLine("                        var safeText = sf.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');");
            _html.AppendLine("                        parts.push('<span style=\"display:inline-block; padding:2px 8px; margin:4px 8px 0 8px; border-radius:4px; background:' + fill + ';\">' + safeText + '</span>');");
            _html.AppendLine("                    });");
            _html.AppendLine("                    legendContainer.innerHTML = parts.join(' ');");
            _html.AppendLine("                }");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            // Render via Mermaid");
            // mermaid.init renders only the new element. If the Mermaid library isn't loaded, the
            // pre keeps showing the raw graph text. Render errors are logged and not rethrown, so
            // the legend written above stays in place.
            _html.AppendLine("            try {");
            _html.AppendLine("                if (window.mermaid) {");
            _html.AppendLine("                    var el = container.querySelector('.mermaid');");
            _html.AppendLine("                    if (el) {");
            _html.AppendLine("                        mermaid.init(undefined, el);");
            _html.AppendLine("                    }");
            _html.AppendLine("                }");
            _html.AppendLine("            } catch (e) {");
            _html.AppendLine("                console.error('Error rendering ER diagram', e);");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine();
            _html.AppendLine("        // Render Lineage diagram from LINEAGE_DIAGRAM_DATA, optionally filtered by objectId");
            // Works like renderErDiagram, but with the lineage container and legend ids and
            // LINEAGE_DIAGRAM_DATA. A filter here selects the whole connected component, not just
            // the direct neighbours.
            _html.AppendLine("        function renderLineageDiagram(filterObjectId, useIndividualContainer) {");
            _html.AppendLine("            // Determine target container ID");
            _html.AppendLine("            var containerId = 'lineageDiagram-mermaid';");
            _html.AppendLine("            var legendId = 'lineage-legend';");
            _html.AppendLine("            ");
            _html.AppendLine("            if (useIndividualContainer) {");
            _html.AppendLine("                if (!filterObjectId) return;");
            _html.AppendLine("                containerId = 'lineageDiagram-mermaid-' + filterObjectId;");
            _html.AppendLine("                legendId = 'lineage-legend-' + filterObjectId;");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            var container = document.getElementById(containerId);");
            _html.AppendLine("            if (!container || !window.LINEAGE_DIAGRAM_DATA) return;");
            _html.AppendLine();
            _html.AppendLine("            var nodes = LINEAGE_DIAGRAM_DATA.nodes || {};");
            _html.AppendLine("            var edges = LINEAGE_DIAGRAM_DATA.edges || [];");
            _html.AppendLine();
            _html.AppendLine("            var activeNodeIds = {};  // objectId -> true");
            _html.AppendLine();
            _html.AppendLine("            console.log(\"[renderLineageDiagram] filterObjectId:\", filterObjectId);");
            _html.AppendLine("            if (filterObjectId && nodes[filterObjectId]) {");
            _html.AppendLine("                console.log(\"[renderLineageDiagram] found filterObjectId:\", filterObjectId, \" in LINEAGE_DIAGRAM_DATA.nodes\");");
            _html.AppendLine("                // Build full connected component (treat edges as undirected for visibility)");
            // Breadth-first search that treats every edge as undirected. A node is marked when
            // first reached and only then queued, so each node is expanded once even when there
            // are cycles. Example with A->B, B->C, D->C and filter A: A adds B, B adds C, C adds
            // D, giving all four nodes. Each expansion scans every edge, so the cost grows with
            // component size times edge count.
            _html.AppendLine("                var queue = [filterObjectId];");
            _html.AppendLine("                activeNodeIds[filterObjectId] = true;");
            _html.AppendLine();
            _html.AppendLine("                while (queue.length > 0) {");
            // shift takes from the front of the queue, which gives breadth-first order. That order
            // only affects the later key order and so which folder gets which color.
            _html.AppendLine("                    var current = queue.shift();");
            _html.AppendLine("                    edges.forEach(function(e) {");
            _html.AppendLine("                        // Neighbour if current is source or target");
            _html.AppendLine("                        if (e.from === current) {");
            _html.AppendLine("                            if (!activeNodeIds[e.to]) {");
            _html.AppendLine("                                activeNodeIds[e.to] = true;");
            _html.AppendLine("                                queue.push(e.to);");
            _html.AppendLine("                            }");
            _html.AppendLine("                        }");
            _html.AppendLine("                        if (e.to === current) {");
            _html.AppendLine("                            if (!activeNodeIds[e.from]) {");
            _html.AppendLine("                                activeNodeIds[e.from] = true;");
            _html.AppendLine("                                queue.push(e.from);");
            _html.AppendLine("                            }");
            _html.AppendLine("                        }");
            _html.AppendLine("                    });");
            _html.AppendLine("                }");
            _html.AppendLine("            } else {");
            _html.AppendLine("                // No filter or unknown id: all nodes");
            _html.AppendLine("                console.log(\"[renderLineageDiagram] No filter or unknown id: all nodes\");");
            _html.AppendLine("                Object.keys(nodes).forEach(function(id) { activeNodeIds[id] = true; });");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            var lines = [];");
            _html.AppendLine("            lines.push('graph LR');");
            _html.AppendLine();
            _html.AppendLine("            // Nodes");
            _html.AppendLine("            Object.keys(activeNodeIds).forEach(function(id) {");
            _html.AppendLine("                var node = nodes[id];");
            _html.AppendLine("                if (!node) return;");
            _html.AppendLine("                var nodeKey = node.key;");
            _html.AppendLine("                var label = node.label || 'Unknown';");
            _html.AppendLine("                label = label.replace(/\\\\/g, '\\\\').replace(/\\\"/g, '\\\\\"');");
            _html.AppendLine("                lines.push(nodeKey + '[\"' + label + '\"]');");
            _html.AppendLine("            });");
            _html.AppendLine();
            _html.AppendLine("            // Styles per Source/Folder – palette and map are defined here and reused for legend");
            _html.AppendLine("            var colorMap = {}; // sourceFolder -> palette index");
            _html.AppendLine("            var palette = [");
            _html.AppendLine("                ['#e3f2fd','#1565c0'],");
            _html.AppendLine("                ['#fce4ec','#ad1457'],");
            _html.AppendLine("                ['#e8f5e9','#2e7d32'],");
            _html.AppendLine("                ['#fff3e0','#ef6c00'],");
            _html.AppendLine("                ['#ede7f6','#5e35b1'],");
            _html.AppendLine("                ['#fff8e1','#f9a825'],");
            _html.AppendLine("                ['#e0f7fa','#006064']");
            _html.AppendLine("            ];");
            _html.AppendLine();
            // Same first-seen, wrap-after-seven rule as getColorIndexEr. colorMap is local to each
            // call, so a folder's color can differ between the two diagrams and between calls with
            // different filters.
            _html.AppendLine("            function getColorIndexLineage(sourceFolder) {");
            _html.AppendLine("                if (!sourceFolder) return 0;");
            _html.AppendLine("                if (Object.prototype.hasOwnProperty.call(colorMap, sourceFolder)) {");
            _html.AppendLine("                    return colorMap[sourceFolder];");
            _html.AppendLine("                }");
            _html.AppendLine("                var index = Object.keys(colorMap).length % palette.length;");
            _html.AppendLine("                colorMap[sourceFolder] = index;");
            _html.AppendLine("                return index;");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            Object.keys(activeNodeIds).forEach(function(id) {");
            _html.AppendLine("                var node = nodes[id];");
            _html.AppendLine("                if (!node) return;");
            _html.AppendLine("                var sf = node.sourceFolder;");
            _html.AppendLine("                if (!sf) return;");
            _html.AppendLine("                var idx = getColorIndexLineage(sf);");
            _html.AppendLine("                var colors = palette[idx];");
            _html.AppendLine("                lines.push('style ' + node.key + ' fill:' + colors[0] + ',stroke:' + colors[1] + ',stroke-width:1px');");
            _html.AppendLine("            });");
            _html.AppendLine();
            _html.AppendLine("            // Edges");
            _html.AppendLine("            edges.forEach(function(e) {");
            // Same both-ends-active rule as the ER diagram. Because the search above follows every
            // edge touching an active node, a filtered lineage view draws every edge within the
            // component.
            _html.AppendLine("                if (!activeNodeIds[e.from] || !activeNodeIds[e.to]) return;");
            _html.AppendLine("                var fromNode = nodes[e.from];");
            _html.AppendLine("                var toNode = nodes[e.to];");
            _html.AppendLine("                if (!fromNode || !toNode) return;");
            _html.AppendLine("                var fromKey = fromNode.key;");
            _html.AppendLine("                var toKey = toNode.key;");
            _html.AppendLine("                var lbl = e.label || ''; ");
            _html.AppendLine("                if (!lbl) {");
            _html.AppendLine("                    lines.push(fromKey + ' --> ' + toKey);");
            _html.AppendLine("                } else {");
            _html.AppendLine("                    lbl = lbl.replace(/\\\\/g, '\\\\').replace(/\\\"/g, '\\\"');");
            _html.AppendLine("                    lines.push(fromKey + ' -->|' + lbl + '| ' + toKey);");
            _html.AppendLine("                }");
            _html.AppendLine("            });");
            _html.AppendLine();
            _html.AppendLine("            var mermaidText = lines.join('\\n');");
            _html.AppendLine();
            // As in the ER function, the container is emptied and refilled with one pre element
            // before Mermaid runs.
            _html.AppendLine("            container.innerHTML = '';");
            _html.AppendLine("            var pre = document.createElement('pre');");
            _html.AppendLine("            pre.className = 'mermaid';");
            _html.AppendLine("            pre.textContent = mermaidText;");
            _html.AppendLine("            container.appendChild(pre);");
            _html.AppendLine();
            _html.AppendLine("            // Update legend based on colorMap");
            _html.AppendLine("            var legendContainer = document.getElementById(legendId);");
            _html.AppendLine("            if (legendContainer) {");
            _html.AppendLine("                var sourceFolders = Object.keys(colorMap).sort(function(a,b){ return a.localeCompare(b); });");
            _html.AppendLine("                if (sourceFolders.length === 0) {");
            _html.AppendLine("                    legendContainer.innerHTML = '<strong>Legend (Source / Folder):</strong><span style=\"margin-left: 8px;\">No Source/Folder information available.</span>';");
            _html.AppendLine("                } else {");
            _html.AppendLine("                    var parts = ['<strong>Legend (Source / Folder):</strong>'];");
            _html.AppendLine("                    sourceFolders.forEach(function(sf) {");
            _html.AppendLine("                        var idx = colorMap[sf];");
            _html.AppendLine("                        var colors = palette[idx];");
            _html.AppendLine("                        var fill = colors[0];");
            _html.AppendLine("                        var safeText = sf.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');");
            _html.AppendLine("                        parts.push('<span style=\"display:inline-block; padding:2px 8px; margin:4px 8px 0 8px; border-radius:4px; background:' + fill + ';\">' + safeText + '</span>');");
            _html.AppendLine("                    });");
            _html.AppendLine("                    legendContainer.innerHTML = parts.join(' ');");
            _html.AppendLine("                }");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            try {");
            _html.AppendLine("                if (window.mermaid) {");
            _html.AppendLine("                    var el = container.querySelector('.mermaid');");
            _html.AppendLine("                    if (el) {");
            _html.AppendLine("                        mermaid.init(undefined, el);");
            _html.AppendLine("                    }");
            _html.AppendLine("                }");
            _html.AppendLine("            } catch (e) {");
            _html.AppendLine("                console.error('Error rendering Lineage diagram', e);");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine();
            _html.AppendLine("        // Show object in ER / Lineage diagram");
            // Entry point for jumping from an object to a diagram. viewName 'erdiagram' or
            // 'lineage' picks the view; any other value gets past the guard but matches neither
            // branch, so nothing happens.
            _html.AppendLine("        function showObjectInDiagram(objectId, viewName) {");
            _html.AppendLine("            try {");
            _html.AppendLine("                if (!objectId || !viewName) return;");
            _html.AppendLine();
            _html.AppendLine("                console.log(\"[showObjectInDiagram] raw objectId:\", objectId, \"viewName:\", viewName);");
            _html.AppendLine();
            _html.AppendLine("                // Sidebar ids use '-' instead of '.'; convert back to canonical id");
            // The id is passed on unchanged, so it must already equal a key in the diagram's nodes
            // for the filter to apply. Otherwise the render falls back to showing all nodes.
            _html.AppendLine("                var canonicalId = objectId;");
            _html.AppendLine("                console.log(\"[showObjectInDiagram] canonicalId:\", canonicalId);");
            _html.AppendLine();
            _html.AppendLine("                if (viewName === 'erdiagram') {");
            _html.AppendLine("                    // Switch to ER diagram view");
            _html.AppendLine("                  console.log(\"[showObjectInDiagram] switching to ER and calling renderErDiagram\");");
            // showView runs before rendering. The render passes false, so it draws into the shared
            // erDiagram-mermaid container and its legend, not a per-object one.
            _html.AppendLine("                    showView('erdiagram');");
            _html.AppendLine();
            _html.AppendLine("                    // Render ER diagram focused on this object");
            // The typeof check turns a missing render function into a console warning instead of a
            // thrown ReferenceError.
            _html.AppendLine("                    if (typeof renderErDiagram === 'function') {");
            _html.AppendLine("                        renderErDiagram(canonicalId, false);");
            _html.AppendLine("                    } else {");
            _html.AppendLine("                      console.warn(\"[showObjectInDiagram] renderErDiagram is not a function\");");
            _html.AppendLine("                    }");
            _html.AppendLine("                } else if (viewName === 'lineage') {");
            _html.AppendLine("                    // Switch to Lineage diagram view");
            _html.AppendLine("                  console.log(\"[showObjectInDiagram] switching to Lineage and calling renderLineageDiagram\");");
            _html.AppendLine("                    showView('lineage');");
            _html.AppendLine();
            _html.AppendLine("                    // Render Lineage diagram focused on this object");
            _html.AppendLine("                    if (typeof renderLineageDiagram === 'function') {");
            _html.AppendLine("                        renderLineageDiagram(canonicalId, false);");
            _html.AppendLine("                    } else {");
            _html.AppendLine("                      console.warn(\"[showObjectInDiagram] renderLineageDiagram is not a function\");");
            _html.AppendLine("                    }");
            _html.AppendLine("                }");
            // Any error, including one thrown by showView, is logged along with both arguments and
            // swallowed, so the caller never sees an exception.
            _html.AppendLine("            } catch (e) {");
            _html.AppendLine("                console.error('Error in showObjectInDiagram', objectId, viewName, e);");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine();

            // These calls append further script sections into the same script element after the
            // diagram functions, in this order; the splitter block comes last.
            AppendJavaScript_StateManagement();
            AppendJavaScript_ViewSwitching();
            AppendJavaScript_TabSwitching();
            AppendJavaScript_SidebarFunctions();
            AppendJavaScript_Filters();
            AppendJavaScript_UtilityFunctions();

            // Verbatim string, so the embedded script uses only single quotes and template
            // literals, which need no C# escaping; a double quote added here would have to be
            // doubled. The block runs as an immediately invoked function, so sidebarWidth and
            // infoWidth stay private. updateGrid writes them into the layout-container grid as
            // sidebar, 5px splitter, flexible middle, 5px splitter and info panel, starting at 280
            // and 320 pixels.
            _html.AppendLine(@"
// ==================== GridSplitter ====================
(function() {
    function initSplitter(splitterId, getLeft, setLeft, getRight, setRight) {
        const splitter = document.getElementById(splitterId);
        if (!splitter) return;

        let isDragging = false;
        let startX = 0;
        let startLeftWidth = 0;
        let startRightWidth = 0;

        splitter.addEventListener('mousedown', (e) => {
            isDragging = true;
            startX = e.clientX;
            startLeftWidth = getLeft();
            startRightWidth = getRight();
            splitter.classList.add('dragging');
            document.body.style.cursor = 'col-resize';
            document.body.style.userSelect = 'none';
            e.preventDefault();
        });

        document.addEventListener('mousemove', (e) => {
            if (!isDragging) return;
            const delta = e.clientX - startX;
            const newLeft  = Math.max(150, startLeftWidth + delta);
            const newRight = Math.max(150, startRightWidth - delta);
            setLeft(newLeft);
            setRight(newRight);
            updateGrid();
        });

        document.addEventListener('mouseup', () => {
            if (!isDragging) return;
            isDragging = false;
            splitter.classList.remove('dragging');
            document.body.style.cursor = '';
            document.body.style.userSelect = '';
        });
    }

    let sidebarWidth = 280;
    let infoWidth    = 320;

    function updateGrid() {
        document.querySelector('.layout-container').style.gridTemplateColumns =
            `${sidebarWidth}px 5px 1fr 5px ${infoWidth}px`;
    }

    initSplitter(
        'splitter-left',
        () => sidebarWidth,
        (w) => { sidebarWidth = w; },
        () => infoWidth,    // rechte Seite bleibt unberührt
        () => {}
    );

    initSplitter(
        'splitter-right',
        () => infoWidth,
        () => {},           // linke Seite bleibt unberührt
        () => infoWidth,
        (w) => { infoWidth = w; updateGrid(); }
    );

    // Korrektur: splitter-left beeinflusst nur sidebar
    document.getElementById('splitter-left')?.addEventListener('mousedown', (e) => {
        const startX = e.clientX;
        const startWidth = sidebarWidth;
        const onMove = (ev) => {
            sidebarWidth = Math.max(150, Math.min(startWidth + (ev.clientX - startX), window.innerWidth * 0.5));
            updateGrid();
        };
        const onUp = () => {
            document.removeEventListener('mousemove', onMove);
            document.removeEventListener('mouseup', onUp);
        };
        document.addEventListener('mousemove', onMove);
        document.addEventListener('mouseup', onUp);
    }, true); // capture phase überschreibt den generischen Handler

    document.getElementById('splitter-right')?.addEventListener('mousedown', (e) => {
        const startX = e.clientX;
        const startWidth = infoWidth;
        const onMove = (ev) => {
            infoWidth = Math.max(150, Math.min(startWidth - (ev.clientX - startX), window.innerWidth * 0.5));
            updateGrid();
        };
        const onUp = () => {
            document.removeEventListener('mousemove', onMove);
            document.removeEventListener('mouseup', onUp);
        };
        document.addEventListener('mousemove', onMove);
        document.addEventListener('mouseup', onUp);
    }, true);
})();
");

            // In the block above, each splitter has two mousedown listeners. The initSplitter one
            // keeps widths at 150 pixels or more. The one registered with true for the capture
            // phase clamps widths to between 150 pixels and half the window width, and removes its
            // own move and up listeners on mouseup. Dragging the left splitter 100 pixels right
            // from 280 gives 380 when the window is at least 760 wide; dragging it 200 left gives
            // 150. The right panel grows as its splitter moves left.
            _html.AppendLine("    </script>");
        }

        /// <summary>
        /// Declares the page-wide currentView and currentObject with let and registers a listener
        /// that opens the home view once the document has been parsed. showView is only called at
        /// that point, so it just has to exist by then.
        /// </summary>
        private void AppendJavaScript_StateManagement()
        {
            _html.AppendLine("        // State management");
            // currentView starts at 'home', matching the view that the DOMContentLoaded handler
            // opens.
            _html.AppendLine("        let currentView = 'home';");
            _html.AppendLine("        let currentObject = null;");
            _html.AppendLine("");
            _html.AppendLine("        // Initialize");
            _html.AppendLine("        document.addEventListener('DOMContentLoaded', function() {");
            _html.AppendLine("            showView('home');");
            _html.AppendLine("        });");
            _html.AppendLine("");
        }
    }
}
