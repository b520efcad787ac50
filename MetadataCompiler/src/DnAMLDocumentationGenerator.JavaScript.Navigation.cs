/*
 * Builds the navigation layer of a generated HTML documentation page by appending browser
 * JavaScript, line by line, to the shared _html builder. The four methods emit named functions
 * that call each other at page runtime. showView switches top-level views and drives
 * updateSidebar, updateInfoPanel, closeSidebar and the one-time Mermaid diagram renders.
 * showTechnicalObject and showObjectInView open a single object's detail card, the tab switchers
 * toggle 'active' classes, and a keydown listener handles Escape and Ctrl+F. The script reads and
 * writes page-level currentView and currentObject variables and calls renderErDiagram,
 * renderLineageDiagram and filterTechnicalObjects, so those names must exist on the same page.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Utilities;

namespace MetadataCompiler
{
    public partial class DnAMLDocumentationGenerator
    {
        /// <summary>
        /// Emits the view-level navigation functions. Element ids follow a naming convention: a
        /// view's container has id viewName + '-view', and its navigation entry is the .nav-item
        /// whose data-view equals viewName. For example, showView('technical') shows the element
        /// 'technical-view' and highlights the nav item with data-view="technical".
        /// </summary>
        private void AppendJavaScript_ViewSwitching()
        {
            _html.AppendLine("        // Show specific view");
            _html.AppendLine("        function showView(viewName) {");
            // currentView is assigned first because updateInfoPanel(null), called further down,
            // prints currentView in its Quick Stats block.
            _html.AppendLine("            currentView = viewName;");
            _html.AppendLine();
            _html.AppendLine("            // Hide all view contents");
            // All views are hidden before one is shown, so at most one view is visible. An unknown
            // viewName matches no element, and the null check then leaves every view hidden.
            _html.AppendLine("            const viewContents = document.querySelectorAll('.view-content');");
            _html.AppendLine("            viewContents.forEach(v => v.style.display = 'none');");
            _html.AppendLine();
            _html.AppendLine("            // Show selected view");
            _html.AppendLine("            const selectedView = document.getElementById(viewName + '-view');");
            _html.AppendLine("            if (selectedView) {");
            _html.AppendLine("                selectedView.style.display = 'block';");
            _html.AppendLine("            }");
            _html.AppendLine();
            _html.AppendLine("            // Update navigation");
            // Only the nav item whose data-view matches is left with the 'active' class. An
            // unknown viewName clears every highlight.
            _html.AppendLine("            const navItems = document.querySelectorAll('.nav-item');");
            _html.AppendLine("            navItems.forEach(item => {");
            _html.AppendLine("                if (item.dataset.view === viewName) {");
            _html.AppendLine("                    item.classList.add('active');");
            _html.AppendLine("                } else {");
            _html.AppendLine("                    item.classList.remove('active');");
            _html.AppendLine("                }");
            _html.AppendLine("            });");
            _html.AppendLine();
            _html.AppendLine("            // Update sidebar");
            _html.AppendLine("            updateSidebar(viewName);");
            _html.AppendLine();
            _html.AppendLine("            // Update info panel");
            // Passing null always makes updateInfoPanel show the generic Quick Stats block for the
            // new view and drop any object-specific stats.
            _html.AppendLine("            updateInfoPanel(null);");
            _html.AppendLine();
            _html.AppendLine("            // Close mobile sidebar");
            _html.AppendLine("            closeSidebar();");
            _html.AppendLine();
            _html.AppendLine("            // Initialize Mermaid diagrams for ER / Lineage views");
            // The diagram step comes last and sits inside try/catch, so a Mermaid failure is only
            // logged and the view, sidebar and panel updates above have already happened. Nothing
            // is rendered when window.mermaid is absent.
            _html.AppendLine("            try {");
            _html.AppendLine("                if (window.mermaid && (viewName === 'erdiagram' || viewName === 'lineage')) {");
            _html.AppendLine("                    if (viewName === 'erdiagram') {");
            _html.AppendLine("                        // Render full diagram once on first entry");
            // The window flag is set only after renderErDiagram returns without throwing. A failed
            // first render is therefore attempted again the next time the ER view is entered,
            // while a successful render is never repeated by showView.
            _html.AppendLine("                        if (!window.__erDiagramRendered) {");
            _html.AppendLine("                            renderErDiagram(null, false);");
            _html.AppendLine("                            window.__erDiagramRendered = true;");
            _html.AppendLine("                        }");
            _html.AppendLine("                        // No extra mermaid.init here – renderErDiagram already does this");
            _html.AppendLine("                    } else {");
            _html.AppendLine("                        // Render full lineage diagram once on first entry");
            // This uses the same once-only pattern as the ER view, with its own window flag, so
            // each diagram type is rendered independently.
            _html.AppendLine("                        if (!window.__lineageDiagramRendered) {");
            _html.AppendLine("                            renderLineageDiagram(null, false);");
            _html.AppendLine("                            window.__lineageDiagramRendered = true;");
            _html.AppendLine("                        }");
            _html.AppendLine("                    }");
            _html.AppendLine("                }");
            _html.AppendLine("            } catch (e) {");
            _html.AppendLine("                console.error('Error initializing diagrams for view', viewName, e);");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine();
            _html.AppendLine("        // bring technical view in front");
            // Always reveals the 'technical-view' container, whatever viewName is. The argument
            // only chooses which nav item is highlighted. Unlike showView, it leaves currentView,
            // the sidebar, the info panel and the diagram flags unchanged.
            _html.AppendLine("        function switchToTechnicalView(viewName) {");
            _html.AppendLine("            // Hide all view contents");
            _html.AppendLine("            const viewContents = document.querySelectorAll('.view-content');");
            _html.AppendLine("            viewContents.forEach(v => v.style.display = 'none');");
            _html.AppendLine("            ");
            _html.AppendLine("            // Show selected view");
            _html.AppendLine("            const selectedView = document.getElementById('technical-view');");
            _html.AppendLine("            if (selectedView) {");
            _html.AppendLine("                selectedView.style.display = 'block';");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            // Update navigation");
            _html.AppendLine("            const navItems = document.querySelectorAll('.nav-item');");
            _html.AppendLine("            navItems.forEach(item => {");
            _html.AppendLine("                if (item.dataset.view === viewName) {");
            _html.AppendLine("                    item.classList.add('active');");
            _html.AppendLine("                } else {");
            _html.AppendLine("                    item.classList.remove('active');");
            _html.AppendLine("                }");
            _html.AppendLine("            });");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Show specific object in technical view");
            // Opens one object's detail card. Ids are derived from objectId: objectId 'x' shows
            // the element 'technical-object-x' and highlights the sidebar element with
            // data-object="x". The initial message and every other card are hidden before the
            // lookup. If no card matches, the technical area is left empty, and currentObject, the
            // highlight and the info panel keep their old state.
            _html.AppendLine("        function showTechnicalObject(objectId) {");
            _html.AppendLine("            // Hide initial message");
            _html.AppendLine("            const initialMsg = document.getElementById('technical-initial');");
            _html.AppendLine("            if (initialMsg) {");
            _html.AppendLine("                initialMsg.style.display = 'none';");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            // Hide all technical object details");
            _html.AppendLine("            const allDetails = document.querySelectorAll('.technical-object-detail');");
            _html.AppendLine("            allDetails.forEach(d => d.style.display = 'none');");
            _html.AppendLine("            ");
            _html.AppendLine("            // Show selected object");
            _html.AppendLine("            const selectedDetail = document.getElementById('technical-object-' + objectId);");
            _html.AppendLine("            if (selectedDetail) {");
            _html.AppendLine("                selectedDetail.style.display = 'block';");
            _html.AppendLine("                currentObject = objectId;");
            _html.AppendLine("                ");
            _html.AppendLine("                // Update active state in sidebar");
            // Highlights are cleared before the match is added, so only one .object-item stays
            // active.
            _html.AppendLine("                clearActiveItems();");
            _html.AppendLine("                const item = document.querySelector('[data-object=\"' + objectId + '\"]');");
            _html.AppendLine("                if (item) {");
            _html.AppendLine("                    item.classList.add('active');");
            _html.AppendLine("                }");
            _html.AppendLine("                ");
            _html.AppendLine("                // Update info panel");
            // updateInfoPanel shows object stats only while currentView is 'technical'. When this
            // is reached from another view through showObjectInView, the panel falls back to Quick
            // Stats for that view.
            _html.AppendLine("                updateInfoPanel(objectId);");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Show object in a specific context (used from sidebars / cross-links)");
            // The order matters: the detail card is chosen first, then the technical container is
            // brought forward. Because showView is not called, currentView and the caller's
            // sidebar stay as they were. targetView only chooses the highlighted nav item.
            _html.AppendLine("        function showObjectInView(objectId, targetView) {");
            _html.AppendLine("            // Do NOT call showView here – keep current view and sidebar");
            _html.AppendLine("            // Always show the technical detail card of the object");
            _html.AppendLine("            showTechnicalObject(objectId);");
            _html.AppendLine("            switchToTechnicalView(targetView);");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Navigate from Home Data Sources to Technical view and filter by selected Source/Folder");
            // showView('technical') runs first, which swaps the sidebar and clears the search box.
            // The source filter is set only after a 50 ms timer. A null or undefined name becomes
            // an empty string before filterTechnicalObjects is called.
            _html.AppendLine("        function navigateToTechnicalSource(sourceOrFolderName) {");
            _html.AppendLine("            // Switch to Technical view");
            _html.AppendLine("            showView('technical');");
            _html.AppendLine("");
            _html.AppendLine("            // After view switch, set filter and apply");
            _html.AppendLine("            setTimeout(function() {");
            _html.AppendLine("                const sourceFilter = document.getElementById('technical-source-filter');");
            _html.AppendLine("                if (sourceFilter) {");
            _html.AppendLine("                    sourceFilter.value = sourceOrFolderName || '';");
            _html.AppendLine("                }");
            _html.AppendLine("                filterTechnicalObjects();");
            _html.AppendLine("            }, 50);");
            _html.AppendLine("        }");
            _html.AppendLine("");
        }

        /// <summary>
        /// Emits three tab switchers that share one pattern. Each removes 'active' from every
        /// .tab-content and .tab inside a scope, then adds it to the content whose id is the scope
        /// prefix plus tabName. Tabs are toggled with the 'active' class, while views use
        /// style.display.
        /// </summary>
        private void AppendJavaScript_TabSwitching()
        {
            _html.AppendLine("        // Switch tabs within Business view");
            _html.AppendLine("        function switchBusinessTab(tabName) {");
            _html.AppendLine("            const allTabs = document.querySelectorAll('#business-view .tab-content');");
            _html.AppendLine("            allTabs.forEach(tab => tab.classList.remove('active'));");
            _html.AppendLine("            ");
            _html.AppendLine("            const selectedTab = document.getElementById('business-tab-' + tabName);");
            _html.AppendLine("            if (selectedTab) {");
            _html.AppendLine("                selectedTab.classList.add('active');");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            const allTabButtons = document.querySelectorAll('#business-view .tab');");
            _html.AppendLine("            allTabButtons.forEach(btn => btn.classList.remove('active'));");
            // The clicked button is taken from the global event object, not from a parameter.
            // These functions therefore have to be called while a click event is being dispatched,
            // for example from an onclick attribute.
            _html.AppendLine("            event.target.classList.add('active');");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Switch tabs within Technical object view");
            // Scoped to one object's card, so tabs of other objects are untouched. Ids combine
            // both arguments: objectId 'x' with tabName 'lineage' activates
            // 'technical-tab-x-lineage'.
            _html.AppendLine("        function switchTechnicalTab(objectId, tabName) {");
            _html.AppendLine("            console.log(\"[switchTechnicalTab] called with objectId:\", objectId, \" tabName:\", tabName)");
            _html.AppendLine("            const allTabs = document.querySelectorAll('#technical-object-' + objectId + ' .tab-content');");
            _html.AppendLine("            allTabs.forEach(tab => tab.classList.remove('active'));");
            _html.AppendLine("            ");
            _html.AppendLine("            const selectedTab = document.getElementById('technical-tab-' + objectId + '-' + tabName);");
            _html.AppendLine("            if (selectedTab) {");
            _html.AppendLine("                selectedTab.classList.add('active');");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            const allTabButtons = document.querySelectorAll('#technical-object-' + objectId + ' .tab');");
            _html.AppendLine("            allTabButtons.forEach(btn => btn.classList.remove('active'));");
            _html.AppendLine("            event.target.classList.add('active');");
            _html.AppendLine("            // Render lineage diagram when lineage tab is activated");
            // Diagrams are rendered after the tab becomes active. There is no once-only flag here,
            // so every click on the lineage or references tab renders the object-specific diagram
            // again, with true as the second argument.
            _html.AppendLine("            if (tabName === 'lineage') {");
            _html.AppendLine("                renderLineageDiagram(objectId, true);");
            _html.AppendLine("            }");
            _html.AppendLine("            if (tabName === 'references') {");
            _html.AppendLine("                renderErDiagram(objectId, true);");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Switch tabs within Governance view");
            // Same pattern as the Business tabs, scoped to '#governance-view', with content ids
            // prefixed 'governance-tab-'.
            _html.AppendLine("        function switchGovernanceTab(tabName) {");
            _html.AppendLine("            const allTabs = document.querySelectorAll('#governance-view .tab-content');");
            _html.AppendLine("            allTabs.forEach(tab => tab.classList.remove('active'));");
            _html.AppendLine("            ");
            _html.AppendLine("            const selectedTab = document.getElementById('governance-tab-' + tabName);");
            _html.AppendLine("            if (selectedTab) {");
            _html.AppendLine("                selectedTab.classList.add('active');");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            const allTabButtons = document.querySelectorAll('#governance-view .tab');");
            _html.AppendLine("            allTabButtons.forEach(btn => btn.classList.remove('active'));");
            _html.AppendLine("            event.target.classList.add('active');");
            _html.AppendLine("        }");
            _html.AppendLine("");
        }

        /// <summary>
        /// Emits sidebar helpers. updateSidebar hides every .sidebar-view-content and shows the one
        /// with id viewName + '-sidebar'. For example, 'governance' shows 'governance-sidebar', and
        /// an unknown view leaves every sidebar section hidden.
        /// </summary>
        private void AppendJavaScript_SidebarFunctions()
        {
            _html.AppendLine("        // Update sidebar based on view");
            _html.AppendLine("        function updateSidebar(viewName) {");
            _html.AppendLine("            const sidebarContents = document.querySelectorAll('.sidebar-view-content');");
            _html.AppendLine("            sidebarContents.forEach(s => s.style.display = 'none');");
            _html.AppendLine("");
            _html.AppendLine("            let targetSidebarId = viewName + '-sidebar';");
            _html.AppendLine("");
            _html.AppendLine("            const selectedSidebar = document.getElementById(targetSidebarId);");
            _html.AppendLine("            if (selectedSidebar) {");
            _html.AppendLine("                selectedSidebar.style.display = 'block';");
            _html.AppendLine("            }");
            _html.AppendLine("");
            // Only one search box is cleared: 'sidebar-search' if it exists, otherwise
            // 'objectSearch'. Assigning value does not fire an input event, so a filter bound to
            // that box is not re-run here.
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            _html.AppendLine("            if (searchInput) {");
            _html.AppendLine("                searchInput.value = '';");
            _html.AppendLine("            }");
            _html.AppendLine("");
            // Clears object highlights, so switching views never carries over the previously
            // selected object's highlight.
            _html.AppendLine("            clearActiveItems();");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Scroll to glossary term");
            // Finds the element 'glossary-' + termId and scrolls it smoothly to the top of its
            // scroll container. A missing term does nothing.
            _html.AppendLine("        function scrollToGlossaryTerm(termId) {");
            _html.AppendLine("            const termElement = document.getElementById('glossary-' + termId);");
            _html.AppendLine("            if (termElement) {");
            _html.AppendLine("                termElement.scrollIntoView({ behavior: 'smooth', block: 'start' });");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine("");
        }

        /// <summary>
        /// Emits shared helpers used by the navigation functions above, plus the document-wide
        /// keyboard listener. Each call appends another listener registration, so this method runs
        /// once per generated page.
        /// </summary>
        private void AppendJavaScript_UtilityFunctions()
        {
            _html.AppendLine("        // Clear active state from all sidebar items");
            // Affects only .object-item elements. Nav-item highlights are managed separately by
            // showView and switchToTechnicalView.
            _html.AppendLine("        function clearActiveItems() {");
            _html.AppendLine("            const items = document.querySelectorAll('.object-item');");
            _html.AppendLine("            items.forEach(item => item.classList.remove('active'));");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Update info panel with object details");
            // Returns silently when the page has no 'infoPanelContent' element. A missing objectId
            // or any view other than 'technical' produces the generic block showing currentView,
            // which CSS capitalizes. A technical object with no detail card leaves the panel
            // unchanged.
            _html.AppendLine("        function updateInfoPanel(objectId) {");
            _html.AppendLine("            const infoPanel = document.getElementById('infoPanelContent');");
            _html.AppendLine("            if (!infoPanel) return;");
            _html.AppendLine("            ");
            _html.AppendLine("            if (!objectId || currentView !== 'technical') {");
            _html.AppendLine("                infoPanel.innerHTML = '<div class=\"info-section\"><div class=\"info-title\">Quick Stats</div><div class=\"info-item\"><div class=\"info-label\">Current View</div><div class=\"info-value\" style=\"text-transform: capitalize;\">' + currentView + '</div></div></div>';");
            _html.AppendLine("                return;");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            const objectContent = document.getElementById('technical-object-' + objectId);");
            _html.AppendLine("            if (!objectContent) return;");
            _html.AppendLine("            ");
            _html.AppendLine("            const title = objectContent.querySelector('.content-title');");
            // A card without a .content-title is labelled 'Unknown'. A card without a columns
            // table counts 0 columns, and both key counts also stay 0.
            _html.AppendLine("            const titleText = title ? title.textContent : 'Unknown';");
            _html.AppendLine("            const columnsTable = objectContent.querySelector('.columns-table tbody');");
            _html.AppendLine("            const columnCount = columnsTable ? columnsTable.querySelectorAll('tr').length : 0;");
            _html.AppendLine("            ");
            _html.AppendLine("            let pkCount = 0;");
            _html.AppendLine("            let bkCount = 0;");
            _html.AppendLine("            if (columnsTable) {");
            // Each row is checked by substring on its HTML, so a row counts at most once per badge
            // and can count for both. For example, 5 rows with two containing 'badge-pk' and one
            // containing 'badge-fk' give Total Columns 5, Primary Keys 2 and Business Keys 1.
            _html.AppendLine("                columnsTable.querySelectorAll('tr').forEach(row => {");
            _html.AppendLine("                    if (row.innerHTML.includes('badge-pk')) pkCount++;");
            _html.AppendLine("                    if (row.innerHTML.includes('badge-fk')) bkCount++;");
            _html.AppendLine("                });");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            let html = '<div class=\"info-section\"><div class=\"info-title\">Quick Stats</div>';");
            _html.AppendLine("            html += '<div class=\"info-item\"><div class=\"info-label\">Object Name</div><div class=\"info-value\">' + titleText + '</div></div>';");
            _html.AppendLine("            html += '<div class=\"info-item\"><div class=\"info-label\">Total Columns</div><div class=\"info-value\">' + columnCount + '</div></div>';");
            _html.AppendLine("            ");
            // Key rows appear only when their count is above zero. Object Name and Total Columns
            // are always shown.
            _html.AppendLine("            if (pkCount > 0) {");
            _html.AppendLine("                html += '<div class=\"info-item\"><div class=\"info-label\">Primary Keys</div><div class=\"info-value\">' + pkCount + '</div></div>';");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            if (bkCount > 0) {");
            _html.AppendLine("                html += '<div class=\"info-item\"><div class=\"info-label\">Business Keys</div><div class=\"info-value\">' + bkCount + '</div></div>';");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            _html.AppendLine("            html += '</div>';");
            _html.AppendLine("            infoPanel.innerHTML = html;");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Mobile sidebar toggle");
            // Open state is read from the sidebar's 'open' class alone. Opening adds both classes,
            // and closing goes through closeSidebar, so the overlay's 'active' class follows the
            // sidebar.
            _html.AppendLine("        function toggleSidebar() {");
            _html.AppendLine("            const sidebar = document.getElementById('sidebar');");
            _html.AppendLine("            const overlay = document.getElementById('overlay');");
            _html.AppendLine("            ");
            _html.AppendLine("            if (sidebar.classList.contains('open')) {");
            _html.AppendLine("                closeSidebar();");
            _html.AppendLine("            } else {");
            _html.AppendLine("                sidebar.classList.add('open');");
            _html.AppendLine("                overlay.classList.add('active');");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine("");
            // Both 'sidebar' and 'overlay' elements must exist, because showView calls this on
            // every view switch. Removing classes that are absent has no effect, so calling it
            // when already closed is harmless.
            _html.AppendLine("        function closeSidebar() {");
            _html.AppendLine("            const sidebar = document.getElementById('sidebar');");
            _html.AppendLine("            const overlay = document.getElementById('overlay');");
            _html.AppendLine("            ");
            _html.AppendLine("            sidebar.classList.remove('open');");
            _html.AppendLine("            overlay.classList.remove('active');");
            _html.AppendLine("        }");
            _html.AppendLine("");
            _html.AppendLine("        // Keyboard navigation");
            // Registered as soon as the script runs and listens on the whole document. Escape
            // always closes the mobile sidebar.
            _html.AppendLine("        document.addEventListener('keydown', function(e) {");
            _html.AppendLine("            if (e.key === 'Escape') {");
            _html.AppendLine("                closeSidebar();");
            _html.AppendLine("            }");
            _html.AppendLine("            ");
            // Only a lowercase 'f' matches, so Ctrl+Shift+F or Caps Lock gives 'F' and passes
            // through. On a match the browser's own find is suppressed even if no 'objectSearch'
            // box exists. This handler focuses only 'objectSearch', without the 'sidebar-search'
            // fallback used by updateSidebar.
            _html.AppendLine("            if (e.ctrlKey && e.key === 'f') {");
            _html.AppendLine("                e.preventDefault();");
            _html.AppendLine("                const searchInput = document.getElementById('objectSearch');");
            _html.AppendLine("                if (searchInput) {");
            _html.AppendLine("                    searchInput.focus();");
            _html.AppendLine("                }");
            _html.AppendLine("            }");
            _html.AppendLine("        });");
        }
    }
}
