/*
 * Turns model XML into four rule trees for display, each a root node holding one object node per
 * checked item, with one detail child under each object node. Compute parses the text once and
 * builds two views of the objects: a case-insensitive index of every Object element by Id, and a
 * sorted list of the objects not nested in another Object. Each ComputeRuleN walks that list and
 * returns its root along with counts of issues and OKs. ApplySummary then fills in each root's
 * summary and status from those counts. WireParents runs last, once every tree is complete, and
 * sets each child's Parent link.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Dormetia.Core.Models;

namespace Dormetia.Core.Services;

/// <summary>
/// Computes the Best Practice Analysis tree from model XML.
/// Derives the four UCDnaML rules (PK/BK columns, complete references,
/// unused objects, comments/descriptions).
/// </summary>
public static class BestPracticeAnalyzer
{
    /// <summary>
    /// Walks the model XML and produces the four BPA rule roots.
    /// </summary>
    /// <param name="xml">Model XML as raw XML text.</param>
    /// <param name="resolveText">Resolver that returns the text for a key
    /// (e.g. <c>UCDnaML.BPA.Rule1.ColumnsMissing</c>).</param>
    /// <param name="okBrush">Color used for rules/issues that are OK.</param>
    /// <param name="warnBrush">Color used for rules/issues that are not OK.</param>
    public static ObservableCollection<BpaRootNode> Compute(
        string xml,
        Func<string, string> resolveText,
        string okBrush = "#00B050",
        string warnBrush = "#CD5C5C")
    {
        // The resolver is checked before parsing, so a null resolver fails with
        // ArgumentNullException even when the XML is also bad. Every label, header and status text
        // is produced through this resolver.
        if (resolveText == null)
            throw new ArgumentNullException(nameof(resolveText));

        // Malformed XML makes Parse throw an XmlException, so no partial result is returned. All
        // later queries read from this single parsed tree.
        var doc = XDocument.Parse(xml, LoadOptions.None);

        // Id -> list of all <Object .../> occurrences with that id.
        var objectsById = doc.Descendants("Object")
            .Where(o => o.Attribute("Id") != null)
            .GroupBy(o => (string)o.Attribute("Id")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Only objects with no Object ancestor are top level. Objects nested under Origins, or
        // directly under another Object, stay out of this list but still appear in objectsById.
        // The sort key falls back from Id to the name attributes and uses the default string
        // ordering, so objects with none of these attributes sort first.
        var topLevelObjects = doc.Descendants("Object")
            .Where(o => !o.Ancestors("Object").Any())
            .OrderBy(o => (string?)o.Attribute("Id")
                          ?? (string?)o.Attribute("ObjectName")
                          ?? (string?)o.Attribute("TableName")
                          ?? (string?)o.Attribute("ViewName"))
            .ToList();

        // ----- Rule 1: PK / BK columns -----
        var rule1 = ComputeRule1(topLevelObjects, okBrush, warnBrush, resolveText,
            out int rule1Issues, out int rule1OK);

        // ----- Rule 2: Complete references -----
        var rule2 = ComputeRule2(topLevelObjects, objectsById, okBrush, warnBrush,
            resolveText, out int rule2Issues, out int rule2OK);

        // ----- Rule 3: Unused objects -----
        var rule3 = ComputeRule3(topLevelObjects, okBrush, warnBrush, resolveText,
            out int rule3Issues, out int rule3OK);

        // ----- Rule 4: Comments / Descriptions -----
        var rule4 = ComputeRule4(topLevelObjects, okBrush, warnBrush, resolveText,
            out int rule4Issues, out int rule4OK);

        // Summaries are applied only after all four rules have run, because each rule's counts
        // come back through its out parameters. For example, 3 issues and 5 OKs produce a summary
        // of "3 " plus the Issues text, then ", 5 " plus the NoIssues text, with the IssuesFound
        // status and the warning brush.
        ApplySummary(rule1, rule1Issues, rule1OK, okBrush, warnBrush, resolveText);
        ApplySummary(rule2, rule2Issues, rule2OK, okBrush, warnBrush, resolveText);
        ApplySummary(rule3, rule3Issues, rule3OK, okBrush, warnBrush, resolveText);
        ApplySummary(rule4, rule4Issues, rule4OK, okBrush, warnBrush, resolveText);

        var result = new ObservableCollection<BpaRootNode>
        {
            rule1,
            rule2,
            rule3,
            rule4
        };
        // Parent links are set only now, after every child has been added. A node attached later
        // would keep an unset Parent.
        WireParentsForRoots(result);
        return result;
    }

    /// <summary>
    /// The summary and status of a root depend only on the two counts. Any nonzero issue count
    /// switches the root to the IssuesFound text and the warning brush, however many OKs there are.
    /// </summary>
    private static void ApplySummary(BpaRootNode root, int issues, int oks,
        string okBrush, string warnBrush, Func<string, string> resolveText)
    {
        root.Summary = $"{issues} {resolveText("UCDnaML.BPA.Status.Issues")}, {oks} {resolveText("UCDnaML.BPA.Status.NoIssues")}";
        root.Status = issues == 0 ? resolveText("UCDnaML.BPA.Status.Ok") : resolveText("UCDnaML.BPA.Status.IssuesFound");
        root.StatusBrush = issues == 0 ? okBrush : warnBrush;
    }

    /// <summary>
    /// A null sequence is ignored. The root nodes get no Parent here; only their descendants do.
    /// </summary>
    private static void WireParentsForRoots(IEnumerable<BpaRootNode>? roots)
    {
        if (roots == null)
            return;

        foreach (var root in roots)
            WireParents(root);
    }

    /// <summary>
    /// Recursion goes depth-first through Children, so the call depth equals the depth of the tree.
    /// In this file that depth is two levels below the root.
    /// </summary>
    private static void WireParents(BpaNode? node)
    {
        if (node?.Children == null)
            return;

        foreach (var child in node.Children)
        {
            // The parent is set before descending, so every node at every level points to the node
            // whose Children list holds it.
            child.Parent = node;
            WireParents(child);
        }
    }

    /// <summary>
    /// An object is counted under rule 1 only if it has direct Column children. Objects without
    /// columns are skipped and appear in neither count. Each counted object adds exactly one object
    /// node with one detail child.
    /// </summary>
    private static BpaRootNode ComputeRule1(
        List<XElement> topLevelObjects,
        string okBrush,
        string warnBrush,
        Func<string, string> resolveText,
        out int issues,
        out int oks)
    {
        var root = new BpaRootNode
        {
            Title = resolveText("UCDnaML.BPA.Rule1.Header"),
            Summary = string.Empty,
            Details = string.Empty,
            Status = string.Empty,
            StatusBrush = okBrush
        };

        issues = 0;
        oks = 0;

        foreach (var obj in topLevelObjects)
        {
            var columns = obj.Elements("Column").ToList();
            if (columns.Count == 0)
                continue;

            // Only the exact attribute value "1" marks a key column. Values such as "true" or "0",
            // or a missing attribute, do not count. One PK or BK column anywhere in the object is
            // enough to make it OK.
            bool hasPkBk = columns.Any(c =>
                (string?)c.Attribute("IsPK") == "1" || (string?)c.Attribute("IsBK") == "1");

            string objId = (string)obj.Attribute("Id")!;
            // The display name falls back through ObjectName, TableName and ViewName to the Id.
            // This same chain is repeated in each of the four rules, so the object nodes show
            // matching names.
            string? objName = (string?)obj.Attribute("ObjectName")
                              ?? (string?)obj.Attribute("TableName")
                              ?? (string?)obj.Attribute("ViewName")
                              ?? (string?)obj.Attribute("Id");
            string? objType = (string?)obj.Attribute("ObjectType");

            // The issue and OK branches build the same node shapes and differ only in their texts,
            // brush and hint. That keeps the tree layout uniform across results.
            if (!hasPkBk)
            {
                // Issue node: columns exist but no IsPK/IsBK -> PK/BK missing.
                var objectNode = new BpaObjectNode
                {
                    ObjectId = objId,
                    ObjectName = objName!,
                    ObjectType = objType!,
                    RuleName = resolveText("UCDnaML.BPA.Rule1.ColumnsMissing"),
                    Description = resolveText("UCDnaML.BPA.Rule1.ColumnsMissing"),
                    CopyPayload = objId,
                    StatusBrush = warnBrush
                };
                // On the issue branch, MissingLabel stays empty and the hint explains that no key
                // column exists. ColumnsCount is used as a format string whose single argument is
                // the number of direct columns.
                objectNode.Children.Add(new BpaMissingPkBkNode
                {
                    ColumnCountLabel = string.Format(resolveText("UCDnaML.BPA.ColumnsCount"), columns.Count),
                    MissingLabel = string.Empty,
                    Hint = resolveText("UCDnaML.BPA.Rule1.HasNoPkBk"),
                    SourceId = objId,
                    StatusBrush = warnBrush
                });
                root.Children.Add(objectNode);
                issues++;
            }
            else
            {
                var okObjectNode = new BpaObjectNode
                {
                    ObjectId = objId,
                    ObjectName = objName!,
                    ObjectType = objType!,
                    RuleName = resolveText("UCDnaML.BPA.Rule1.Header"),
                    Description = resolveText("UCDnaML.BPA.Rule1.HasPkBk"),
                    CopyPayload = objId,
                    StatusBrush = okBrush
                };
                // The OK hint lists the key column names in document order, joined by ", ", and
                // skips columns with no ColumnName. For example, columns Id (IsPK=1), Code
                // (IsBK=1) and Name give "Id, Code".
                okObjectNode.Children.Add(new BpaMissingPkBkNode
                {
                    ColumnCountLabel = string.Format(resolveText("UCDnaML.BPA.ColumnsCount"), columns.Count),
                    MissingLabel = resolveText("UCDnaML.BPA.Rule1.HasPkBk"),
                    Hint = string.Join(", ", columns
                        .Where(c => (string?)c.Attribute("IsPK") == "1" || (string?)c.Attribute("IsBK") == "1")
                        .Select(c => (string)c.Attribute("ColumnName")!)
                        .Where(n => !string.IsNullOrEmpty(n))),
                    SourceId = objId,
                    StatusBrush = okBrush
                });
                root.Children.Add(okObjectNode);
                oks++;
            }
        }

        return root;
    }

    /// <summary>
    /// Rule 2 checks every Reference under an object's References element. One object can therefore
    /// add several nodes and raise both counts several times, once per reference. Objects without a
    /// References element are skipped and not counted.
    /// </summary>
    private static BpaRootNode ComputeRule2(
        List<XElement> topLevelObjects,
        Dictionary<string, List<XElement>> objectsById,
        string okBrush,
        string warnBrush,
        Func<string, string> resolveText,
        out int issues,
        out int oks)
    {
        var root = new BpaRootNode
        {
            Title = resolveText("UCDnaML.BPA.Rule2.Header"),
            Summary = string.Empty,
            Details = string.Empty,
            Status = string.Empty,
            StatusBrush = okBrush
        };

        issues = 0;
        oks = 0;

        foreach (var obj in topLevelObjects)
        {
            // Only a direct References child of the top-level object is read. References placed
            // anywhere else in the object are not checked.
            var refsNode = obj.Element("References");
            if (refsNode == null)
                continue;

            string objId = (string)obj.Attribute("Id")!;
            string? objName = (string?)obj.Attribute("ObjectName")
                              ?? (string?)obj.Attribute("TableName")
                              ?? (string?)obj.Attribute("ViewName")
                              ?? (string?)obj.Attribute("Id");
            string? objType = (string?)obj.Attribute("ObjectType");

            // Each reference is judged in three steps: primary object found, then foreign object
            // found, then business-key coverage. The first step that fails produces one issue node
            // and moves on to the next reference.
            foreach (var reference in refsNode.Elements("Reference"))
            {
                string refId = (string)reference.Attribute("Id")!;
                string? primaryId = (string?)reference.Attribute("PrimaryObjectId");
                string? foreignId = (string?)reference.Attribute("ForeignObjectId");

                // An empty, absent or unknown PrimaryObjectId is reported on its own. When both
                // ends are missing, the continue below means only the primary problem appears. The
                // lookup goes through objectsById, so a match on a nested object, such as one
                // under Origins, still counts as found.
                if (string.IsNullOrEmpty(primaryId) || !objectsById.TryGetValue(primaryId, out var primaryOccurrences) ||
                    primaryOccurrences == null || primaryOccurrences.Count == 0)
                {
                    var objectNode = new BpaObjectNode
                    {
                        ObjectId = objId,
                        ObjectName = objName!,
                        ObjectType = objType!,
                        RuleName = resolveText("UCDnaML.BPA.Rule2.Header"),
                        Description = resolveText("UCDnaML.BPA.Rule2.PrimaryNotFound"),
                        CopyPayload = refId,
                        StatusBrush = warnBrush
                    };
                    objectNode.Children.Add(new BpaReferenceIssueNode
                    {
                        ReferenceId = refId,
                        PrimaryObjectId = primaryId!,
                        ForeignObjectId = foreignId!,
                        MissingBkColumns = new List<string> { resolveText("UCDnaML.BPA.Rule2.PrimaryNotFound") },
                        StatusBrush = warnBrush
                    });
                    root.Children.Add(objectNode);
                    issues++;
                    continue;
                }

                // The foreign check runs only once the primary object has resolved. The foreign
                // object is checked for existence only; its columns play no part in the coverage
                // check below.
                if (string.IsNullOrEmpty(foreignId) || !objectsById.TryGetValue(foreignId, out var foreignOccurrences) ||
                    foreignOccurrences == null || foreignOccurrences.Count == 0)
                {
                    var objectNode = new BpaObjectNode
                    {
                        ObjectId = objId,
                        ObjectName = objName!,
                        ObjectType = objType!,
                        RuleName = resolveText("UCDnaML.BPA.Rule2.Header"),
                        Description = resolveText("UCDnaML.BPA.Rule2.ForeignNotFound"),
                        CopyPayload = refId,
                        StatusBrush = warnBrush
                    };
                    objectNode.Children.Add(new BpaReferenceIssueNode
                    {
                        ReferenceId = refId,
                        PrimaryObjectId = primaryId,
                        ForeignObjectId = foreignId!,
                        MissingBkColumns = new List<string> { resolveText("UCDnaML.BPA.Rule2.ForeignNotFound") },
                        StatusBrush = warnBrush
                    });
                    root.Children.Add(objectNode);
                    issues++;
                    continue;
                }

                // Business keys (IsBK) of the primary object.
                var primaryBks = primaryOccurrences
                    .SelectMany(po => po.Elements("Column"))
                    .Where(c => (string?)c.Attribute("IsBK") == "1")
                    .Select(c => (string)c.Attribute("ColumnName")!)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Business keys taken over by this reference (PrimaryColumnName).
                var covered = reference.Elements("Column")
                    .Select(c => (string)c.Attribute("PrimaryColumnName")!)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Coverage compares names case-insensitively. For example, if the primary object
                // has BKs CustomerNo and Region and the reference maps only PrimaryColumnName
                // "customerno", the only missing BK is Region. A primary object with no BK columns
                // leaves nothing missing, so its references always pass.
                var missingBks = primaryBks.Where(bk => !covered.Contains(bk)).ToList();
                if (missingBks.Count > 0)
                {
                    var objectNode = new BpaObjectNode
                    {
                        ObjectId = objId,
                        ObjectName = objName!,
                        ObjectType = objType!,
                        RuleName = resolveText("UCDnaML.BPA.Rule2.Header"),
                        Description = resolveText("UCDnaML.BPA.Rule2.ReferenceNotCoversBk"),
                        CopyPayload = refId,
                        StatusBrush = warnBrush
                    };
                    // The covered list holds every PrimaryColumnName the reference maps, including
                    // names that are not business keys of the primary object.
                    objectNode.Children.Add(new BpaReferenceIssueNode
                    {
                        ReferenceId = refId,
                        PrimaryObjectId = primaryId,
                        ForeignObjectId = foreignId,
                        CoveredLabel = resolveText("UCDnaML.BPA.Rule2.CoveredBkColumns"),
                        MissingLabel = resolveText("UCDnaML.BPA.Rule2.MissingBkColumns"),
                        CoveredBkColumns = covered.ToList(),
                        MissingBkColumns = missingBks,
                        StatusBrush = warnBrush
                    });
                    root.Children.Add(objectNode);
                    issues++;
                }
                else
                {
                    // The OK node carries an empty missing list, so the same detail layout works
                    // for both outcomes.
                    var okObjectNode = new BpaObjectNode
                    {
                        ObjectId = objId,
                        ObjectName = objName!,
                        ObjectType = objType!,
                        RuleName = resolveText("UCDnaML.BPA.Rule2.Header"),
                        Description = resolveText("UCDnaML.BPA.Rule2.ReferenceCoversBk"),
                        CopyPayload = refId,
                        StatusBrush = okBrush
                    };
                    okObjectNode.Children.Add(new BpaReferenceIssueNode
                    {
                        ReferenceId = refId,
                        PrimaryObjectId = primaryId,
                        ForeignObjectId = foreignId,
                        CoveredLabel = resolveText("UCDnaML.BPA.Rule2.CoveredBkColumns"),
                        MissingLabel = resolveText("UCDnaML.BPA.Rule2.MissingBkColumns"),
                        CoveredBkColumns = covered.ToList(),
                        MissingBkColumns = new List<string>(),
                        StatusBrush = okBrush
                    });
                    root.Children.Add(okObjectNode);
                    oks++;
                }
            }
        }

        return root;
    }

    /// <summary>
    /// Rule 3 counts every top-level object exactly once, as either used or unused. Use is measured
    /// only through two things: Origins entries and the PrimaryObjectId of references. Being the
    /// ForeignObjectId of a reference does not make an object used.
    /// </summary>
    private static BpaRootNode ComputeRule3(
        List<XElement> topLevelObjects,
        string okBrush,
        string warnBrush,
        Func<string, string> resolveText,
        out int issues,
        out int oks)
    {
        var root = new BpaRootNode
        {
            Title = resolveText("UCDnaML.BPA.Rule3.Header"),
            Summary = string.Empty,
            Details = string.Empty,
            Status = string.Empty,
            StatusBrush = okBrush
        };

        issues = 0;
        oks = 0;

        // Only Object elements directly under an Origins child of a top-level object are
        // collected. Origins appearing at other depths are not considered.
        var allObjectIds = topLevelObjects
            .SelectMany(obj => obj.Element("Origins")?.Elements("Object") ?? Enumerable.Empty<XElement>())
            .Select(o => (string)o.Attribute("Id")!)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only PrimaryObjectId contributes here. A self-reference is enough, so an object whose
        // own reference names itself as primary counts as used.
        var referencedIds = topLevelObjects
            .SelectMany(obj => obj.Element("References")?.Elements("Reference") ?? Enumerable.Empty<XElement>())
            .Select(r => (string)r.Attribute("PrimaryObjectId")!)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // An object is "used" if it appears as an origin somewhere or is the
        // primary object of some reference. Anything else is considered unused.
        var usedIds = new HashSet<string>(allObjectIds, StringComparer.OrdinalIgnoreCase);
        usedIds.UnionWith(referencedIds);

        foreach (var obj in topLevelObjects)
        {
            string objId = (string)obj.Attribute("Id")!;
            string? objName = (string?)obj.Attribute("ObjectName")
                              ?? (string?)obj.Attribute("TableName")
                              ?? (string?)obj.Attribute("ViewName")
                              ?? (string?)obj.Attribute("Id");
            string? objType = (string?)obj.Attribute("ObjectType");

            // The lookup is case-insensitive, matching the comparer of the sets it is built from.
            // Origins and references name a source object without its "Source." prefix
            // (Shop.Product for Source.Shop.Product).
            bool isUsed = usedIds.Contains(objId)
                          || (objId.StartsWith("Source.", StringComparison.OrdinalIgnoreCase) && usedIds.Contains(objId.Substring("Source.".Length)));
            // The prefix is removed only from ids that start with it. Ids without it must match an
            // origin or reference id exactly, apart from letter case.
            if (!isUsed)
            {
                var node = new BpaObjectNode
                {
                    ObjectId = objId,
                    ObjectName = objName!,
                    ObjectType = objType!,
                    RuleName = resolveText("UCDnaML.BPA.Rule3.Header"),
                    Description = resolveText("UCDnaML.BPA.Rule3.NotUsed"),
                    CopyPayload = objId,
                    StatusBrush = warnBrush
                };
                node.Children.Add(new BpaUnusedObjectNode
                {
                    Hint = resolveText("UCDnaML.BPA.Rule3.NotUsedInOriginOrReference"),
                    SourceId = objId,
                    StatusBrush = warnBrush
                });
                root.Children.Add(node);
                issues++;
            }
            else
            {
                var node = new BpaObjectNode
                {
                    ObjectId = objId,
                    ObjectName = objName!,
                    ObjectType = objType!,
                    RuleName = resolveText("UCDnaML.BPA.Rule3.Header"),
                    Description = resolveText("UCDnaML.BPA.Rule3.Used"),
                    CopyPayload = objId,
                    StatusBrush = okBrush
                };
                node.Children.Add(new BpaUnusedObjectNode
                {
                    Hint = resolveText("UCDnaML.BPA.Rule3.UsedInOriginOrReference"),
                    SourceId = objId,
                    StatusBrush = okBrush
                });
                root.Children.Add(node);
                oks++;
            }
        }

        return root;
    }

    /// <summary>
    /// Rule 4 counts every top-level object once. Having at least one direct Column or direct
    /// Object child is enough for OK; the object's attributes, including any description
    /// attributes, are not inspected.
    /// </summary>
    private static BpaRootNode ComputeRule4(
        List<XElement> topLevelObjects,
        string okBrush,
        string warnBrush,
        Func<string, string> resolveText,
        out int issues,
        out int oks)
    {
        var root = new BpaRootNode
        {
            Title = resolveText("UCDnaML.BPA.Rule4.Header"),
            Summary = string.Empty,
            Details = string.Empty,
            Status = string.Empty,
            StatusBrush = okBrush
        };

        issues = 0;
        oks = 0;

        foreach (var obj in topLevelObjects)
        {
            string objId = (string)obj.Attribute("Id")!;
            string? objName = (string?)obj.Attribute("ObjectName")
                              ?? (string?)obj.Attribute("TableName")
                              ?? (string?)obj.Attribute("ViewName")
                              ?? (string?)obj.Attribute("Id");
            string? objType = (string?)obj.Attribute("ObjectType");

            // Elements looks only at direct children. Columns or objects inside Origins or
            // References do not count, so an object whose only content is an Origins list is
            // reported as having no children.
            bool hasColumns = obj.Elements("Column").Any();
            bool hasChildObjects = obj.Elements("Object").Any();
            bool hasChildren = hasColumns || hasChildObjects;

            if (!hasChildren)
            {
                var node = new BpaObjectNode
                {
                    ObjectId = objId,
                    ObjectName = objName!,
                    ObjectType = objType!,
                    RuleName = resolveText("UCDnaML.BPA.Rule4.Header"),
                    Description = resolveText("UCDnaML.BPA.Rule4.NoChildren"),
                    CopyPayload = objId,
                    StatusBrush = warnBrush
                };
                // ChildrenCount is formatted with two arguments, column count then child object
                // count, and this branch passes zero for both.
                node.Children.Add(new BpaNoChildrenNode
                {
                    ChildrenCountLabel = string.Format(resolveText("UCDnaML.BPA.ChildrenCount"), 0, 0),
                    Hint = resolveText("UCDnaML.BPA.Rule4.HasNoChildElements"),
                    SourceId = objId,
                    StatusBrush = warnBrush
                });
                root.Children.Add(node);
                issues++;
            }
            else
            {
                // The elements are enumerated again to get exact counts. For example, 4 columns
                // and 1 nested object give the arguments 4 and 1.
                int columnCount = obj.Elements("Column").Count();
                int childObjCount = obj.Elements("Object").Count();

                var node = new BpaObjectNode
                {
                    ObjectId = objId,
                    ObjectName = objName!,
                    ObjectType = objType!,
                    RuleName = resolveText("UCDnaML.BPA.Rule4.Header"),
                    Description = resolveText("UCDnaML.BPA.Rule4.HasChildren"),
                    CopyPayload = objId,
                    StatusBrush = okBrush
                };
                // This uses the same format string as the issue branch, so both branches put their
                // counts in the same label position.
                node.Children.Add(new BpaNoChildrenNode
                {
                    ChildrenCountLabel = string.Format(resolveText("UCDnaML.BPA.ChildrenCount"), columnCount, childObjCount),
                    Hint = resolveText("UCDnaML.BPA.Rule4.HasChildElements"),
                    SourceId = objId,
                    StatusBrush = okBrush
                });
                root.Children.Add(node);
                oks++;
            }
        }

        return root;
    }
}
