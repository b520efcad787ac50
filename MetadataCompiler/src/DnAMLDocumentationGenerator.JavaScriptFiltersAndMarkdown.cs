/*
 * Emits the browser-side filter script for the generated HTML page and builds Markdown (wiki)
 * versions of the documentation from the resolved XML. The script half only appends text to the
 * shared _html builder. Its output is plain function declarations without script tags of their
 * own, so it has to be written where the page treats text as script. In that script, filterObjects
 * works out which view is showing and calls one of six view-specific filters; each filter reads
 * the shared search box and its own dropdowns and shows or hides sidebar items. The Markdown half
 * writes into a local StringBuilder per call, using CalculateStatistics, GetTopLevelObjects and
 * _glossaryTerms. GenerateMarkdown chains every section, while GenerateMarkdownOverview and
 * GenerateMarkdownBusiness each produce one section alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;

namespace MetadataCompiler
{
    /// <summary>
    /// Generates HTML documentation from resolved DnAML XML
    /// </summary>
    public partial class DnAMLDocumentationGenerator
    {
        /// <summary>
        /// Appends six JavaScript functions to _html: a dispatcher plus one filter each for the
        /// business, technical, ER diagram, lineage, governance and glossary views. Each filter
        /// works the same way. An item stays visible only if it passes every active criterion. An
        /// empty dropdown value means no restriction, because '' is falsy. A section with no
        /// visible items is hidden. The method only appends, so calling it twice writes the
        /// declarations twice.
        /// </summary>
        private void AppendJavaScript_Filters ()
        {
            // Filters
            _html.AppendLine("        function filterObjects() {");
            // The search box is looked up under two ids, so pages that use either one work. With
            // neither present the dispatcher stops and no view is filtered.
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            _html.AppendLine("            if (!searchInput) return;");
            _html.AppendLine();
            // The current view comes first from the data-view attribute of the active nav item. It
            // falls back to the first .view-content element whose inline style does not contain
            // the literal text display:none.
            _html.AppendLine("            let currentViewName = null;");
            _html.AppendLine("            const activeNav = document.querySelector('.nav-item.active');");
            _html.AppendLine("            if (activeNav && activeNav.dataset.view) {");
            _html.AppendLine("                currentViewName = activeNav.dataset.view;");
            _html.AppendLine("            } else {");
            // The attribute selector matches the exact substring, so only the spelling
            // display:none without a space counts as hidden. An element hidden through a
            // stylesheet class is not excluded by this check.
            _html.AppendLine("                const activeView = document.querySelector('.view-content:not([style*=\"display:none\"])');");
            _html.AppendLine("                if (activeView && activeView.id) {");
            // Strips the first '-view' from the element id, for example 'technical-view' becomes
            // 'technical'. The ids must follow this pattern to line up with the names compared
            // below.
            _html.AppendLine("                    currentViewName = activeView.id.replace('-view', '');");
            _html.AppendLine("                }");
            _html.AppendLine("            }");
            _html.AppendLine();
            // Without a known view nothing is filtered, so a search typed before any view is
            // active changes nothing.
            _html.AppendLine("            if (!currentViewName) return;");
            _html.AppendLine();
            // Dispatches on the view name; any name not listed here falls through and leaves the
            // page unchanged.
            _html.AppendLine("            if (currentViewName === 'business') {");
            _html.AppendLine("                filterBusinessObjects();");
            _html.AppendLine("            } else if (currentViewName === 'technical') {");
            _html.AppendLine("                filterTechnicalObjects();");
            _html.AppendLine("            } else if (currentViewName === 'governance') {");
            _html.AppendLine("                filterGovernanceObjects();");
            _html.AppendLine("            } else if (currentViewName === 'glossary') {");
            _html.AppendLine("                filterGlossaryTerms();");
            _html.AppendLine("            } else if (currentViewName === 'lineage') {");
            _html.AppendLine("                filterLineageSidebarObjects();");
            _html.AppendLine("            } else if (currentViewName === 'erdiagram') {");
            _html.AppendLine("                filterErSidebarObjects();");
            _html.AppendLine("            }");
            _html.AppendLine("        }");
            _html.AppendLine();
            // Business Sidebar Filter
            _html.AppendLine("        function filterBusinessObjects() {");
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            // The search text is lowercased here and the item text below, so the text search
            // ignores case. The dropdown comparisons are exact and case-sensitive.
            _html.AppendLine("            const textFilter = searchInput ? searchInput.value.toLowerCase() : '';");
            _html.AppendLine("");
            _html.AppendLine("            const categoryFilter = document.getElementById('business-category-filter');");
            _html.AppendLine("            const ownerFilter = document.getElementById('business-owner-filter');");
            _html.AppendLine("            const dqFilter = document.getElementById('business-dataquality-filter');");
            _html.AppendLine("");
            _html.AppendLine("            const selectedCategory = categoryFilter ? categoryFilter.value : '';");
            _html.AppendLine("            const selectedOwner = ownerFilter ? ownerFilter.value : '';");
            _html.AppendLine("            const selectedDQ = dqFilter ? dqFilter.value : '';");
            _html.AppendLine("");
            _html.AppendLine("            // Nur echte Kategorien-Sektionen, nicht die Filter-Section");
            // Only sections that carry data-category are processed, so the filter section with the
            // dropdowns is never hidden by this function.
            _html.AppendLine("            const sections = document.querySelectorAll('#business-sidebar .sidebar-section[data-category]');");
            _html.AppendLine("            sections.forEach(section => {");
            _html.AppendLine("                const sectionCategory = section.dataset.category || '';");
            _html.AppendLine("                const items = section.querySelectorAll('.object-item');");
            _html.AppendLine("                let visibleCount = 0;");
            _html.AppendLine("");
            _html.AppendLine("                items.forEach(item => {");
            _html.AppendLine("                    const itemOwner = item.dataset.owner || '';");
            _html.AppendLine("                    const itemDQ = item.dataset.dataquality || '';");
            _html.AppendLine("                    let visible = true;");
            _html.AppendLine("");
            _html.AppendLine("                    // Kategorie-Filter (Section-Ebene)");
            // The category is compared on the section, not the item. When a category is selected,
            // every item in another section fails, and that section then collapses because its
            // count stays at zero.
            _html.AppendLine("                    if (selectedCategory && sectionCategory !== selectedCategory) visible = false;");
            _html.AppendLine("");
            _html.AppendLine("                    // Owner-Filter");
            _html.AppendLine("                    if (visible && selectedOwner && itemOwner !== selectedOwner) visible = false;");
            _html.AppendLine("");
            _html.AppendLine("                    // DataQuality-Filter (falls Attribut vorhanden)");
            // Items without a data-dataquality attribute read as '' and therefore fail whenever a
            // data-quality value is selected.
            _html.AppendLine("                    if (visible && selectedDQ && itemDQ !== selectedDQ) visible = false;");
            _html.AppendLine("");
            _html.AppendLine("                    // Textsuche");
            _html.AppendLine("                    if (visible && textFilter) {");
            // Substring match over the item's full text, so 'ord' matches an item reading
            // 'Customer Orders'.
            _html.AppendLine("                        const text = (item.textContent || item.innerText || '').toLowerCase();");
            _html.AppendLine("                        if (text.indexOf(textFilter) === -1) visible = false;");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            // Setting '' removes the inline display so the stylesheet decides again, instead of
            // forcing a specific display value.
            _html.AppendLine("                    item.style.display = visible ? '' : 'none';");
            _html.AppendLine("                    if (visible) visibleCount++;");
            _html.AppendLine("                });");
            _html.AppendLine("");
            _html.AppendLine("                // Section nur anzeigen, wenn mindestens ein Item sichtbar bleibt");
            // Worked example: three of seven items pass, so the section stays visible and its
            // .object-count span changes from 7 to 3. With zero passing, the section is hidden and
            // the span shows 0.
            _html.AppendLine("                section.style.display = visibleCount > 0 ? '' : 'none';");
            _html.AppendLine("                const countSpan = section.querySelector('.object-count');");
            _html.AppendLine("                if (countSpan) countSpan.textContent = visibleCount;");
            _html.AppendLine("            });");
            _html.AppendLine("        }");
            _html.AppendLine("");
            // Technical Sidebar Filter
            _html.AppendLine("        function filterTechnicalObjects() {");
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            _html.AppendLine("            const textFilter = searchInput ? searchInput.value.toLowerCase() : '';");
            _html.AppendLine("");
            _html.AppendLine("            const typeFilter = document.getElementById('technical-type-filter');");
            _html.AppendLine("            const schemaFilter = document.getElementById('technical-schema-filter');");
            _html.AppendLine("            const sourceFilter = document.getElementById('technical-source-filter');");
            _html.AppendLine("");
            _html.AppendLine("            const selectedType = typeFilter ? typeFilter.value : '';");
            _html.AppendLine("            const selectedSchema = schemaFilter ? schemaFilter.value : '';");
            _html.AppendLine("            const selectedSourceFolder = sourceFilter ? sourceFilter.value : '';");
            _html.AppendLine("");
            // Unlike the business filter, this selects every sidebar section, including the one
            // holding the dropdowns, so the next check has to exclude it.
            _html.AppendLine("            const sections = document.querySelectorAll('#technical-sidebar .sidebar-section');");
            _html.AppendLine("            sections.forEach(section => {");
            // A section counts as the filter section if it has the class 'filters' or contains any
            // select, checkbox or radio. Without this, the dropdown section has no .object-item
            // children, would count zero and would hide itself.
            _html.AppendLine("                const isFilterSection =");
            _html.AppendLine("                    section.classList.contains('filters') ||");
            _html.AppendLine("                    section.querySelector('select, input[type=\"checkbox\"], input[type=\"radio\"]') !== null;");
            _html.AppendLine("");
            _html.AppendLine("                // Filter-Section immer sichtbar lassen");
            _html.AppendLine("                if (isFilterSection) {");
            _html.AppendLine("                    section.style.display = '';");
            // The return only ends the forEach callback for this section; the loop continues with
            // the next one.
            _html.AppendLine("                    return;");
            _html.AppendLine("                }");
            _html.AppendLine("");
            _html.AppendLine("                const items = section.querySelectorAll('.object-item');");
            _html.AppendLine("                let visibleCount = 0;");
            _html.AppendLine("");
            _html.AppendLine("                items.forEach(item => {");
            _html.AppendLine("                    const itemType = item.dataset.type || '';");
            _html.AppendLine("                    const itemSchema = item.dataset.schema || '';");
            _html.AppendLine("                    const itemSourceFolder = item.dataset.sourcefolder || '';");
            _html.AppendLine("                    let visible = true;");
            _html.AppendLine("");
            _html.AppendLine("                    // Type filter");
            // dataset.type reads the data-type attribute; items lacking it read '' and fail
            // whenever a type is selected.
            _html.AppendLine("                    if (selectedType && itemType !== selectedType) visible = false;");
            _html.AppendLine("");
            _html.AppendLine("                    // Schema filter");
            _html.AppendLine("                    if (visible && selectedSchema && itemSchema !== selectedSchema) visible = false;");
            _html.AppendLine("");
            _html.AppendLine("                    // Source / Folder filter");
            // The source filter compares against data-sourcefolder, which dataset exposes as
            // sourcefolder because the attribute name has no hyphen after data-.
            _html.AppendLine("                    if (visible && selectedSourceFolder && itemSourceFolder !== selectedSourceFolder) visible = false;");
            _html.AppendLine("");
            _html.AppendLine("                    // Text search");
            _html.AppendLine("                    if (visible && textFilter) {");
            _html.AppendLine("                        const text = (item.textContent || item.innerText || '').toLowerCase();");
            _html.AppendLine("                        if (text.indexOf(textFilter) === -1) visible = false;");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            _html.AppendLine("                    item.style.display = visible ? '' : 'none';");
            _html.AppendLine("                    if (visible) visibleCount++;");
            _html.AppendLine("                });");
            _html.AppendLine("");
            _html.AppendLine("                section.style.display = visibleCount > 0 ? '' : 'none';");
            _html.AppendLine("                const countSpan = section.querySelector('.object-count');");
            _html.AppendLine("                if (countSpan) countSpan.textContent = visibleCount;");
            _html.AppendLine("            });");
            _html.AppendLine("        }");
            _html.AppendLine("");
            // ER diagram filter: same criteria as the technical one, but scoped to the
            // erdiagram-sidebar element and its own dropdown ids. It does nothing if that sidebar
            // is absent.
            _html.AppendLine("        function filterErSidebarObjects() {");
            _html.AppendLine("            const sidebar = document.getElementById('erdiagram-sidebar');");
            _html.AppendLine("            if (!sidebar) return;");
            _html.AppendLine();
            _html.AppendLine("            // Text filter (shared search input)");
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            _html.AppendLine("            const textFilter = searchInput ? searchInput.value.toLowerCase() : '';");
            _html.AppendLine();
            _html.AppendLine("            const typeFilter = document.getElementById('erdiagram-type-filter');");
            _html.AppendLine("            const schemaFilter = document.getElementById('erdiagram-schema-filter');");
            _html.AppendLine("            const sourceFilter = document.getElementById('erdiagram-source-filter');");
            _html.AppendLine();
            _html.AppendLine("            const typeValue = typeFilter ? typeFilter.value : '';");
            _html.AppendLine("            const schemaValue = schemaFilter ? schemaFilter.value : '';");
            _html.AppendLine("            const sourceValue = sourceFilter ? sourceFilter.value : '';");
            _html.AppendLine();
            _html.AppendLine("            const sections = sidebar.querySelectorAll('.sidebar-section');");
            _html.AppendLine();
            _html.AppendLine("            sections.forEach(section => {");
            _html.AppendLine("                const isFilterSection =");
            _html.AppendLine("                    section.classList.contains('filters') ||");
            _html.AppendLine("                    section.querySelector('select, input[type=\"checkbox\"], input[type=\"radio\"]') !== null;");
            _html.AppendLine();
            _html.AppendLine("                // Never hide the filter section");
            _html.AppendLine("                if (isFilterSection) {");
            _html.AppendLine("                    section.style.display = '';");
            _html.AppendLine("                    return;");
            _html.AppendLine("                }");
            _html.AppendLine();
            _html.AppendLine("                const items = section.querySelectorAll('.object-item');");
            _html.AppendLine("                let visibleCount = 0;");
            _html.AppendLine();
            _html.AppendLine("                items.forEach(item => {");
            // The lowercased text and all attributes are read for every item up front, and the
            // four checks below run without short-circuiting. The outcome is still a plain AND of
            // all criteria.
            _html.AppendLine("                    const text = (item.textContent || item.innerText || '').toLowerCase();");
            _html.AppendLine("                    const itemType = item.getAttribute('data-type') || '';");
            _html.AppendLine("                    const itemSchema = item.getAttribute('data-schema') || '';");
            _html.AppendLine("                    const itemSource = item.getAttribute('data-sourcefolder') || '';");
            _html.AppendLine();
            _html.AppendLine("                    let visible = true;");
            _html.AppendLine("                    // Text filter");
            _html.AppendLine("                    if (textFilter && text.indexOf(textFilter) === -1) visible = false;");
            _html.AppendLine("                    // Dropdown filters");
            // Any one failing dropdown sets visible to false, and nothing later sets it back to
            // true, so the order of these checks does not change the result.
            _html.AppendLine("                    if (typeValue && itemType !== typeValue) visible = false;");
            _html.AppendLine("                    if (schemaValue && itemSchema !== schemaValue) visible = false;");
            _html.AppendLine("                    if (sourceValue && itemSource !== sourceValue) visible = false;");
            _html.AppendLine();
            _html.AppendLine("                    item.style.display = visible ? '' : 'none';");
            _html.AppendLine("                    if (visible) visibleCount++;");
            _html.AppendLine("                });");
            _html.AppendLine();
            _html.AppendLine("                section.style.display = visibleCount > 0 ? '' : 'none';");
            _html.AppendLine("                const countSpan = section.querySelector('.object-count');");
            _html.AppendLine("                if (countSpan) {");
            _html.AppendLine("                    countSpan.textContent = visibleCount;");
            _html.AppendLine("                }");
            _html.AppendLine("            });");
            _html.AppendLine("        }");
            _html.AppendLine();
            // Lineage filter: the same criteria as the ER filter, applied to the lineage-sidebar.
            // Only items inside an .object-list are considered, so items placed elsewhere in a
            // section are neither counted nor hidden.
            _html.AppendLine("        function filterLineageSidebarObjects() {");
            _html.AppendLine("            const sidebar = document.getElementById('lineage-sidebar');");
            _html.AppendLine("            if (!sidebar) return;");
            _html.AppendLine();
            _html.AppendLine("            // Text filter (shared search input)");
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            _html.AppendLine("            const textFilter = searchInput ? searchInput.value.toLowerCase() : '';");
            _html.AppendLine();
            _html.AppendLine("            const typeFilter = document.getElementById('lineage-type-filter');");
            _html.AppendLine("            const schemaFilter = document.getElementById('lineage-schema-filter');");
            _html.AppendLine("            const sourceFilter = document.getElementById('lineage-source-filter');");
            _html.AppendLine();
            _html.AppendLine("            const typeValue = typeFilter ? typeFilter.value : '';");
            _html.AppendLine("            const schemaValue = schemaFilter ? schemaFilter.value : '';");
            _html.AppendLine("            const sourceValue = sourceFilter ? sourceFilter.value : '';");
            _html.AppendLine();
            _html.AppendLine("            const sections = sidebar.querySelectorAll('.sidebar-section');");
            _html.AppendLine();
            _html.AppendLine("            sections.forEach(section => {");
            _html.AppendLine("                const isFilterSection =");
            _html.AppendLine("                    section.classList.contains('filters') ||");
            _html.AppendLine("                    section.querySelector('select, input[type=\"checkbox\"], input[type=\"radio\"]') !== null;");
            _html.AppendLine();
            _html.AppendLine("                // Never hide the filter section");
            _html.AppendLine("                if (isFilterSection) {");
            _html.AppendLine("                    section.style.display = '';");
            _html.AppendLine("                    return;");
            _html.AppendLine("                }");
            _html.AppendLine();
            _html.AppendLine("                const items = section.querySelectorAll('.object-list .object-item');");
            _html.AppendLine("                let visibleCount = 0;");
            _html.AppendLine();
            _html.AppendLine("                items.forEach(item => {");
            // Text is taken from textContent only, lowercased, and matched as a substring, so
            // 'dim' matches 'DimCustomer'.
            _html.AppendLine("                    const name = (item.textContent || '').toLowerCase();");
            _html.AppendLine("                    const type = item.getAttribute('data-type') || '';");
            _html.AppendLine("                    const schema = item.getAttribute('data-schema') || '';");
            _html.AppendLine("                    const sourceFolder = item.getAttribute('data-sourcefolder') || '';");
            _html.AppendLine();
            _html.AppendLine("                    let matches = true;");
            _html.AppendLine();
            _html.AppendLine("                    if (textFilter && name.indexOf(textFilter) === -1) {");
            _html.AppendLine("                        matches = false;");
            _html.AppendLine("                    }");
            _html.AppendLine("                    if (matches && typeValue && type !== typeValue) {");
            _html.AppendLine("                        matches = false;");
            _html.AppendLine("                    }");
            _html.AppendLine("                    if (matches && schemaValue && schema !== schemaValue) {");
            _html.AppendLine("                        matches = false;");
            _html.AppendLine("                    }");
            _html.AppendLine("                    if (matches && sourceValue && sourceFolder !== sourceValue) {");
            _html.AppendLine("                        matches = false;");
            _html.AppendLine("                    }");
            _html.AppendLine();
            _html.AppendLine("                    if (matches) {");
            _html.AppendLine("                        item.style.display = '';");
            _html.AppendLine("                        visibleCount++;");
            _html.AppendLine("                    } else {");
            _html.AppendLine("                        item.style.display = 'none';");
            _html.AppendLine("                    }");
            _html.AppendLine("                });");
            _html.AppendLine();
            _html.AppendLine("                // Hide entire group section if no items visible");
            // A group section stays visible as long as at least one of its list items matches.
            _html.AppendLine("                section.style.display = visibleCount > 0 ? '' : 'none';");
            _html.AppendLine("            });");
            _html.AppendLine("        }");
            _html.AppendLine();
            // Governance filter: classification, GDPR, PII, owner and consumer-type dropdowns plus
            // the text search, all combined with AND.
            _html.AppendLine("        function filterGovernanceObjects() {");
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            _html.AppendLine("            const textFilter = searchInput ? searchInput.value.toLowerCase() : '';");
            _html.AppendLine("");
            _html.AppendLine("            const classificationFilter = document.getElementById('governance-classification-filter');");
            _html.AppendLine("            const gdprFilter = document.getElementById('governance-gdpr-filter');");
            _html.AppendLine("            const piiFilter = document.getElementById('governance-pii-filter');");
            _html.AppendLine("            const ownerFilter = document.getElementById('governance-owner-filter');");
            _html.AppendLine("            const consumerTypeFilter = document.getElementById('governance-consumer-type-filter');");
            _html.AppendLine("");
            _html.AppendLine("            const selectedClassification = classificationFilter ? classificationFilter.value : '';");
            // GDPR is the only dropdown lowercased on both sides, so a selected 'Yes' matches an
            // item marked 'yes'. The other dropdowns compare exactly.
            _html.AppendLine("            const selectedGdpr = gdprFilter ? gdprFilter.value.toLowerCase() : '';");
            _html.AppendLine("            const selectedPii = piiFilter ? piiFilter.value : '';");
            _html.AppendLine("            const selectedOwner = ownerFilter ? ownerFilter.value : '';");
            _html.AppendLine("            const selectedConsumerType = consumerTypeFilter ? consumerTypeFilter.value : '';");
            _html.AppendLine("");
            // Only sections carrying data-classification are processed, which leaves the dropdown
            // section untouched.
            _html.AppendLine("            const sections = document.querySelectorAll('#governance-sidebar .sidebar-section[data-classification]');");
            _html.AppendLine("            sections.forEach(section => {");
            _html.AppendLine("                const sectionClassification = section.dataset.classification || '';");
            _html.AppendLine("                const items = section.querySelectorAll('.object-item');");
            _html.AppendLine("                let visibleCount = 0;");
            _html.AppendLine("");
            _html.AppendLine("                items.forEach(item => {");
            // An item's own data-classification takes precedence. Without it, the item inherits
            // its section's classification, so items with no attribute still match their group's
            // value.
            _html.AppendLine("                    const itemClassification = item.dataset.classification || sectionClassification;");
            _html.AppendLine("                    const itemGdpr = (item.dataset.gdpr || '').toLowerCase();");
            _html.AppendLine("                    const itemPii = item.dataset.pii || '';");
            // The item owner is trimmed, so surrounding spaces in the attribute do not block a
            // match. The selected owner value is used as it is.
            _html.AppendLine("                    const itemOwner = (item.dataset.owner || '').trim();");
            // dataset.consumerTypes reads the data-consumer-types attribute. The value is split on
            // commas, each part trimmed, and empty parts dropped, so 'Report, API,' becomes
            // ['Report','API'].
            _html.AppendLine("                    const itemConsumerTypes = (item.dataset.consumerTypes || '').split(',').map(x => x.trim()).filter(x => x);");
            _html.AppendLine("");
            _html.AppendLine("                    let visible = true;");
            _html.AppendLine("");
            _html.AppendLine("                    // Classification filter (falls Dropdown existiert)");
            _html.AppendLine("                    if (selectedClassification && itemClassification !== selectedClassification) {");
            _html.AppendLine("                        visible = false;");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            _html.AppendLine("                    // GDPR filter");
            _html.AppendLine("                    if (visible && selectedGdpr) {");
            // Items without a GDPR value are hidden whenever any GDPR option is selected.
            _html.AppendLine("                        if (!itemGdpr || itemGdpr !== selectedGdpr) {");
            _html.AppendLine("                            visible = false;");
            _html.AppendLine("                        }");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            _html.AppendLine("                    // PII filter");
            _html.AppendLine("                    if (visible && selectedPii) {");
            _html.AppendLine("                        if (itemPii !== selectedPii) {");
            _html.AppendLine("                            visible = false;");
            _html.AppendLine("                        }");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            _html.AppendLine("                    // Owner filter");
            _html.AppendLine("                    if (visible && selectedOwner) {");
            _html.AppendLine("                        if (!itemOwner || itemOwner !== selectedOwner) {");
            _html.AppendLine("                            visible = false;");
            _html.AppendLine("                        }");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            _html.AppendLine("                    // Consumer Type filter");
            _html.AppendLine("                    if (visible && selectedConsumerType) {");
            // Membership test on the parsed list: selecting 'API' keeps an item tagged 'Report,
            // API', but it needs an exact entry, so 'Api' would not match.
            _html.AppendLine("                        if (!itemConsumerTypes.includes(selectedConsumerType)) {");
            _html.AppendLine("                            visible = false;");
            _html.AppendLine("                        }");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            _html.AppendLine("                    // Textsuche");
            _html.AppendLine("                    if (visible && textFilter) {");
            _html.AppendLine("                        const text = (item.textContent || item.innerText || '').toLowerCase();");
            _html.AppendLine("                        if (text.indexOf(textFilter) === -1) {");
            _html.AppendLine("                            visible = false;");
            _html.AppendLine("                        }");
            _html.AppendLine("                    }");
            _html.AppendLine("");
            _html.AppendLine("                    item.style.display = visible ? '' : 'none';");
            _html.AppendLine("                    if (visible) {");
            _html.AppendLine("                        visibleCount++;");
            _html.AppendLine("                    }");
            _html.AppendLine("                });");
            _html.AppendLine("");
            _html.AppendLine("                section.style.display = visibleCount > 0 ? '' : 'none';");
            _html.AppendLine("                const countSpan = section.querySelector('.object-count');");
            _html.AppendLine("                if (countSpan) {");
            _html.AppendLine("                    countSpan.textContent = visibleCount;");
            _html.AppendLine("                }");
            _html.AppendLine("            });");
            _html.AppendLine("        }");
            _html.AppendLine("");
            // Glossary filter: uses only the search text and runs three passes in order. It
            // filters the sidebar list, then the term cards in the main area, then hides letter
            // headings whose cards are all hidden.
            _html.AppendLine("        function filterGlossaryTerms() {");
            _html.AppendLine("            const searchInput = document.getElementById('sidebar-search') || document.getElementById('objectSearch');");
            // Unlike the other filters, this one stops entirely when there is no search box, so
            // neither the sidebar nor the cards are touched.
            _html.AppendLine("            if (!searchInput) return;");
            _html.AppendLine("            const filter = searchInput.value.toLowerCase();");
            _html.AppendLine("");
            _html.AppendLine("            // 1) Glossary-SIDEBAR filtern (alphabetische Liste)");
            _html.AppendLine("            const glossarySidebar = document.getElementById('glossary-sidebar');");
            _html.AppendLine("            if (glossarySidebar) {");
            _html.AppendLine("                const sections = glossarySidebar.querySelectorAll('.sidebar-section');");
            _html.AppendLine("                sections.forEach(section => {");
            _html.AppendLine("                    const items = section.querySelectorAll('.object-item');");
            _html.AppendLine("                    let visibleCount = 0;");
            _html.AppendLine("");
            _html.AppendLine("                    items.forEach(item => {");
            _html.AppendLine("                        const text = item.textContent || item.innerText || '';");
            // An empty filter makes every item visible, which restores the full list when the
            // search box is cleared.
            _html.AppendLine("                        const visible = !filter || text.toLowerCase().indexOf(filter) > -1;");
            _html.AppendLine("                        item.style.display = visible ? '' : 'none';");
            _html.AppendLine("                        if (visible) visibleCount++;");
            _html.AppendLine("                    });");
            _html.AppendLine("");
            _html.AppendLine("                    section.style.display = visibleCount > 0 ? '' : 'none';");
            _html.AppendLine("                });");
            _html.AppendLine("            }");
            _html.AppendLine("");
            _html.AppendLine("            // 2) Glossary-CONTENT filtern (Cards im Hauptbereich)");
            _html.AppendLine("            const glossaryView = document.getElementById('glossary-view');");
            _html.AppendLine("            if (!glossaryView) return;");
            _html.AppendLine("");
            // Only cards whose id starts with 'glossary-' are filtered; other cards in the view
            // keep their display state.
            _html.AppendLine("            const cards = glossaryView.querySelectorAll('.card[id^=\"glossary-\"]');");
            _html.AppendLine("            cards.forEach(card => {");
            _html.AppendLine("                const text = card.textContent || card.innerText || '';");
            _html.AppendLine("                const visible = !filter || text.toLowerCase().indexOf(filter) > -1;");
            _html.AppendLine("                card.style.display = visible ? '' : 'none';");
            _html.AppendLine("            });");
            _html.AppendLine("");
            _html.AppendLine("            // 3) Buchstaben-Überschriften (H2) ausblenden, wenn keine sichtbare Card darunter");
            // This pass has to run after the card pass, because it reads the inline display values
            // that pass just set.
            _html.AppendLine("            const headings = glossaryView.querySelectorAll('h2');");
            _html.AppendLine("            headings.forEach(h => {");
            _html.AppendLine("                let next = h.nextElementSibling;");
            _html.AppendLine("                let groupVisible = false;");
            _html.AppendLine("");
            // Walks the siblings after each h2 up to the next h2. Only cards that are direct
            // siblings of the heading are seen; a card wrapped in another element would not make
            // its group visible.
            _html.AppendLine("                while (next && next.tagName.toLowerCase() !== 'h2') {");
            // One visible card is enough to keep the heading, so the loop stops at the first one
            // found.
            _html.AppendLine("                    if (next.matches('.card[id^=\"glossary-\"]') && next.style.display !== 'none') {");
            _html.AppendLine("                        groupVisible = true;");
            _html.AppendLine("                        break;");
            _html.AppendLine("                    }");
            _html.AppendLine("                    next = next.nextElementSibling;");
            _html.AppendLine("                }");
            _html.AppendLine("");
            _html.AppendLine("                h.style.display = groupVisible ? '' : 'none';");
            _html.AppendLine("            });");
            _html.AppendLine("        }");
        }
        /// <summary>
        /// Generiert Markdown-Dokumentation (Wiki) aus XML
        /// </summary>
        public string GenerateMarkdown()
        {
            // Builds the complete wiki page: a table-of-contents marker, then the overview,
            // business, technical, governance and glossary sections, in that order.
            StringBuilder md = new StringBuilder();

            // Statistiken und Top-Level-Objekte lesen
            var stats = CalculateStatistics();
            var topLevelObjects = GetTopLevelObjects();

            // TOC + Kopf
            md.AppendLine("[[_TOC_]]");
            md.AppendLine();
            AppendMarkdownOverview(md, stats, topLevelObjects);

            // Sektionen
            AppendMarkdownBusinessSection(md, topLevelObjects);
            AppendMarkdownTechnicalSection(md, topLevelObjects);
            AppendMarkdownGovernanceSection(md, topLevelObjects);
            // The glossary section is not passed the object list; it draws on the glossary data
            // directly.
            AppendMarkdownGlossarySection(md);

            return md.ToString();
        }

        /// <summary>
        /// Returns only the overview heading and tables, without the table-of-contents marker or
        /// any other section. It recomputes the statistics and object list on each call.
        /// </summary>
        public string GenerateMarkdownOverview()
        {
            StringBuilder md = new StringBuilder();

            var stats = CalculateStatistics();
            var topLevelObjects = GetTopLevelObjects();

            AppendMarkdownOverview(md, stats, topLevelObjects);
            return md.ToString();
        }
        private void AppendMarkdownOverview(
            StringBuilder sb,
            DocumentationStatistics stats,
            List<XmlNode> topLevelObjects)
        {
            // Local time, formatted to the minute on a 24-hour clock, so the header changes
            // between runs even when the XML does not.
            DateTime now = DateTime.Now;

            sb.AppendLine("# DnAML Documentation");
            sb.AppendLine();
            sb.AppendLine($"_Generated: {now:yyyy-MM-dd HH:mm}_");
            sb.AppendLine();
            sb.AppendLine("## Overview");
            sb.AppendLine();
            sb.AppendLine("| Metric                 | Value |");
            sb.AppendLine("|------------------------|------:|");
            // Each row prints a statistics value as it is. Coverage gets a '%' appended to
            // whatever number DocumentationCoverage holds.
            sb.AppendLine($"| Total Objects (Tables & Views) | {stats.TotalObjects} |");
            sb.AppendLine($"| Total Columns          | {stats.TotalColumns} |");
            sb.AppendLine($"| Total Data Sources     | {stats.TotalSources} |");
            sb.AppendLine($"| Total References       | {stats.TotalReferences} |");
            // The glossary count comes from the _glossaryTerms collection rather than from the
            // statistics object.
            sb.AppendLine($"| Total Glossary Terms   | {_glossaryTerms.Count} |");
            sb.AppendLine($"| Documented Objects     | {stats.DocumentedObjects} |");
            sb.AppendLine($"| Documentation Coverage | {stats.DocumentationCoverage}% |");
            sb.AppendLine();

            // Relative XPath: counts top-level objects that have a Documentation element with a
            // Business child. Nested objects are not counted.
            int businessCount = topLevelObjects.Count(o => o.SelectSingleNode("Documentation/Business") != null);
            int governanceCount = topLevelObjects.Count(o => o.SelectSingleNode("Documentation/Governance") != null);

            sb.AppendLine("## Quick Navigation");
            sb.AppendLine();
            sb.AppendLine("| View          | Description          | Objects |");
            sb.AppendLine("|---------------|----------------------|--------:|");
            sb.AppendLine($"| Business View | Business documentation per object | {businessCount} |");
            // The technical row reuses stats.TotalObjects, while the business and governance rows
            // use the counts derived from topLevelObjects above.
            sb.AppendLine($"| Technical View| Technical metadata and columns    | {stats.TotalObjects} |");
            sb.AppendLine($"| Governance    | Governance & compliance details   | {governanceCount} |");
            sb.AppendLine($"| Glossary      | Business terms and definitions    | {_glossaryTerms.Count} |");
            sb.AppendLine();
        }

        /// <summary>
        /// Generiert das Markdown für den Business-Tab
        /// </summary>
        public string GenerateMarkdownBusiness()
        {
            // Produces the business section on its own, with its own table-of-contents marker so
            // it can stand as a separate wiki page.
            StringBuilder md = new StringBuilder();
            var topLevelObjects = GetTopLevelObjects();

            md.AppendLine("[[_TOC_]]");
            md.AppendLine();

            AppendMarkdownBusinessSection(md, topLevelObjects);
            return md.ToString();
        }

        /// <summary>
        /// Writes the business heading and intro, then hands the objects that have business
        /// documentation to three tab writers in fixed order: objects, KPIs, ownership.
        /// </summary>
        private void AppendMarkdownBusinessSection(StringBuilder sb, List<XmlNode> topLevelObjects)
        {
            sb.AppendLine("## Business View");
            sb.AppendLine();
            sb.AppendLine("_Business-oriented documentation for stakeholders and product owners._");
            sb.AppendLine();

            // Keeps only objects that have a Documentation/Business element; objects with only
            // technical or governance documentation do not appear in this section.
            var businessObjects = GetTopLevelObjects()
                .Where(o => o.SelectSingleNode("Documentation/Business") != null)
                .ToList();

            // With no qualifying objects, a placeholder line is written and the method returns
            // early, so the KPI and ownership tabs are also skipped.
            if (businessObjects == null || businessObjects.Count == 0)
            {
                sb.AppendLine("_No objects with business documentation found._");
                sb.AppendLine();
                return;
            }

            // Tabs
            AppendMarkdownBusinessObjectsTab(sb, businessObjects);
            AppendMarkdownBusinessKpisTab(sb);
            AppendMarkdownBusinessOwnershipTab(sb);
        }
    }
}
