/*
 * Assigns each source comment, given as character offsets into the source text, to one element of
 * a metadata XML tree, and records it as a Comment child under that element's Comments element.
 * Owner elements are collected once per call, with their start, brace and end offsets read from
 * integer attributes. Each comment is then tested against an ordered chain of rules: header span,
 * enclosing braces, first child, Columns gap, References line, trailing inline, then the next
 * sibling or the enclosing block. The first rule that matches ends the search for that comment, so
 * rule order decides the outcome when several could apply. The document is changed in place, and
 * some comments, such as one sitting between a Columns keyword and its brace, get no Comment
 * element at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetadataCompiler.Model;
using System.Xml;

namespace MetadataCompiler.Utilities
{
    /// <summary>
    /// Resolves comment ownership and immediate insertion into origin metadata XML.
    /// Sanitize is executed immediately before resolution and comment insertion.
    /// </summary>
    public static class CommentAttachmentResolver
    {
        private const int InsideTopSlack = 16;

        /// <summary>
        /// Snapshot of one candidate owner element, with offsets parsed from its attributes when
        /// the owner list is built. Block owners carry brace offsets, while leaf owners (Column,
        /// RefField, Mapping) carry an end offset instead, so leaves can never become an enclosing
        /// scope.
        /// </summary>
        private sealed class OwnerInfo
        {
            public XmlElement Node { get; set; } = default!;
            public string OwnerType { get; set; } = string.Empty;
            public string? OwnerId { get; set; }
            public int? StartIndex { get; set; }
            public int? BraceOpenIndex { get; set; }
            public int? BraceCloseIndex { get; set; }
            /// <summary>
            /// Offset of the earliest direct child of the kinds ComputeFirstChildStarts looks at
            /// for this owner type, or null when there is none; nothing sets it until that method
            /// runs.
            /// </summary>
            public int? FirstChildStartIndex { get; set; }
            /// <summary>
            /// Set only for leaf owners created through AddOwnerColumn; block owners leave it null.
            /// </summary>
            public int? EndIndex { get; set; }
        }

        /// <summary>
        /// Per-Object positions of the Columns keyword, the brace that follows it and the earliest
        /// direct Column child. These define the gap in which a comment becomes a virtual Columns
        /// comment or is dropped.
        /// </summary>
        private sealed class ColumnsContext
        {
            public int ColumnsKeywordIndex { get; set; }
            public int BraceOpenIndex { get; set; }
            public int? FirstColumnStartIndex { get; set; }
        }

        /// <summary>
        /// Placement written into each Comment's Anchor attribute; AttachToXml picks the value from
        /// where the comment lies relative to its owner's start, brace and children.
        /// </summary>
        public enum CommentAnchor
        {
            BeforeBlock,
            HeaderTrailing,
            InsideBlockTop,
            BeforeOwner,
            TrailingInline
        }

        /// <summary>
        /// Both the comment offsets and the XML offset attributes are compared as plain integers,
        /// so they must refer to the same source string. Comments are handled in list order, and
        /// for TrailingInline the order matters: an earlier comment on a line blocks a later one.
        /// </summary>
        public static void AttachToXml(XmlDocument doc, string source, IList<BlockCommentInfo> comments)
        {
            // Runs before any offset attribute is read, so CollectOwners and
            // ComputeColumnsContexts see the values this call leaves in the document.
            NodePositionUtil.SanitizeOriginsObjectsBraces(doc, source);

            var owners = CollectOwners(doc);
            // Must run before the loop, because the first-child, InsideBlockTop and References
            // rules all read FirstChildStartIndex.
            ComputeFirstChildStarts(owners);
            var columnsContexts = ComputeColumnsContexts(doc, source);
            // Top-level owners only (children of Metadata, which CollectOwners fills with Sources
            // and folder elements), sorted by start. They are used only for comments outside every
            // brace span.
            var openerOwners = owners
                .Where(
                    o => o.Node.ParentNode is XmlElement parent
                         && parent.Name == "Metadata"
                )
                .Where(o => o.StartIndex != null)
                .OrderBy(o => o.StartIndex!.Value)
                .ToList();

            foreach (var c in comments)
            {
                // Header rule: the comment lies between an owner's start and its opening brace. If
                // several owners match, the one whose brace is closest after the comment's end
                // wins, e.g. braces at 130 and 400 with the comment ending at 120 give gaps of 10
                // and 280, so the first owner is chosen.
                var scopedBy = owners
                    .Where(
                        o => o.StartIndex != null
                             && o.BraceOpenIndex != null
                             && c.StartIndex >= o.StartIndex!.Value
                             && c.EndIndex <= o.BraceOpenIndex!.Value
                    )
                    .OrderBy(o => o.BraceOpenIndex!.Value - c.EndIndex)
                    .FirstOrDefault();

                if (scopedBy != null)
                {
                    if (scopedBy.OwnerType == "Object")
                    {
                        var parent = scopedBy.Node;
                        // For an Object header comment, look for a References child of that Object
                        // that starts after the comment.
                        var refs = owners
                            .Where(
                                o => o.OwnerType == "References"
                                     && o.StartIndex != null
                                     && o.Node.ParentNode == parent
                                     && o.StartIndex!.Value > c.EndIndex
                            )
                            .OrderBy(o => o.StartIndex!.Value)
                            .FirstOrDefault();

                        if (refs != null)
                        {
                            var lastColEnd = GetLastSiblingEndBeforeReferences(owners, parent);
                            // The comment must start after the last Column end or Origins close of
                            // the same Object and end before References starts. For example, with
                            // the last column ending at 180 and References at 220, a comment
                            // spanning 190–200 qualifies.
                            var precedesWhole = c.StartIndex > lastColEnd && c.EndIndex < refs.StartIndex!.Value;
                            if (precedesWhole)
                            {
                                AppendComment(doc, refs, c, CommentAnchor.BeforeBlock);
                                continue;
                            }
                        }
                    }

                    // Any other header-span comment stays with the owner whose header holds it.
                    AppendComment(doc, scopedBy, c, CommentAnchor.HeaderTrailing);
                    continue;
                }

                // Containment is judged by the comment's start only, against the owner's inclusive
                // brace span, so a comment that runs past a closing brace still counts as inside.
                var containerOwners = owners
                    .Where(
                        o => o.BraceOpenIndex != null
                             && o.BraceCloseIndex != null
                             && c.StartIndex >= o.BraceOpenIndex!.Value
                             && c.StartIndex <= o.BraceCloseIndex!.Value
                    )
                    .ToList();

                OwnerInfo? scope = null;
                if (containerOwners.Count > 0)
                {
                    // With nested blocks, the greatest opening brace is the innermost one. For
                    // example, a Source braced at 50 and its Object braced at 130 both contain a
                    // comment at 140, and the Object is chosen.
                    scope = containerOwners.OrderByDescending(o => o.BraceOpenIndex!.Value).FirstOrDefault();
                }

                if (scope == null)
                {
                    // openerOwners is sorted, so this finds the nearest top-level block starting
                    // after the comment ends.
                    var preceding = openerOwners
                        .FirstOrDefault(o => c.EndIndex < o.StartIndex);

                    if (preceding != null)
                    {
                        AppendComment(doc, preceding, c, CommentAnchor.BeforeBlock);
                        continue;
                    }

                    // Reached when no top-level block starts after the comment, so this takes the
                    // last one starting at or before the comment's start.
                    var following = openerOwners
                        .LastOrDefault(o =>
                            o.StartIndex != null && !(o.StartIndex.Value > c.StartIndex));
                    if (following != null)
                    {
                        AppendComment(doc, following, c, CommentAnchor.BeforeBlock);
                        continue;
                    }

                    // First Sources owner in document-walk order. It is only reached if the
                    // comment overlaps every opener's start.
                    var firstSource = owners.FirstOrDefault(o => o.OwnerType == "Sources");
                    if (firstSource != null)
                    {
                        AppendComment(doc, firstSource, c, CommentAnchor.BeforeBlock);
                        continue;
                    }

                    // No owner of any kind could take the comment, so it is not recorded.
                    continue;
                }

                // Gap rule for Sources and folder containers: a comment after the opening brace
                // and before the first child is attached to that child rather than to the
                // container.
                if ((scope.OwnerType == "Sources" || (scope.OwnerType == "Folder" && IsFolderElement(scope.Node))) &&
                    scope.BraceOpenIndex != null && scope.FirstChildStartIndex != null &&
                    c.StartIndex >= scope.BraceOpenIndex!.Value && c.StartIndex < scope.FirstChildStartIndex!.Value)
                {
                    var firstChild = GetFirstChildForContainerScope(owners, scope);
                    if (firstChild != null)
                    {
                        AppendComment(doc, firstChild, c, CommentAnchor.BeforeOwner);
                        continue;
                    }
                }

                // Only Objects for which ComputeColumnsContexts found both a Columns keyword and
                // its brace inside the Object take part in this rule.
                if (scope.OwnerType == "Object" &&
                    columnsContexts.TryGetValue(scope.Node, out var columnsCtx))
                {
                    var gapStart = columnsCtx.ColumnsKeywordIndex;
                    var gapEnd = columnsCtx.BraceOpenIndex;
                    var firstColStart = columnsCtx.FirstColumnStartIndex;

                    // A comment lying entirely between the Columns keyword and its brace is
                    // skipped, and no Comment element is written for it.
                    if (c.StartIndex >= gapStart && c.EndIndex <= gapEnd)
                    {
                        continue;
                    }

                    // A comment from the Columns brace onward but before the first Column, or
                    // anywhere after that brace when no Column has an offset, goes to the virtual
                    // Columns owner.
                    if (c.StartIndex >= gapEnd && (firstColStart == null || c.StartIndex < firstColStart.Value))
                    {
                        AppendVirtualColumnsComment(doc, scope.Node, c, CommentAnchor.InsideBlockTop);
                        continue;
                    }
                }

                if (scope.OwnerType == "References")
                {
                    if (scope.BraceOpenIndex != null)
                    {
                        // A comment on the same physical line as the References opening brace
                        // trails that brace.
                        if (IsOnSameLineAsIndex(source, c, scope.BraceOpenIndex!.Value))
                        {
                            AppendComment(doc, scope, c, CommentAnchor.TrailingInline);
                            continue;
                        }

                        // Otherwise the comment leads the next Reference in this block that starts
                        // after the comment ends.
                        var firstReferenceAfter = owners
                            .Where(o => o.OwnerType == "Reference"
                                        && o.Node.ParentNode == scope.Node
                                        && o.StartIndex != null
                                        && o.StartIndex!.Value > c.EndIndex)
                            .OrderBy(o => o.StartIndex!.Value)
                            .FirstOrDefault();

                        if (firstReferenceAfter != null)
                        {
                            AppendComment(doc, firstReferenceAfter, c, CommentAnchor.BeforeBlock);
                            continue;
                        }

                        // An empty References block takes a comment only within 64 characters
                        // after its brace; anything farther falls through to the general rules.
                        if (scope.FirstChildStartIndex == null &&
                            c.StartIndex >= scope.BraceOpenIndex!.Value &&
                            (c.StartIndex - scope.BraceOpenIndex!.Value) <= 64)
                        {
                            AppendComment(doc, scope, c, CommentAnchor.InsideBlockTop);
                            continue;
                        }
                    }
                }

                if (scope.BraceOpenIndex != null)
                {
                    // General top-of-block rule. With the brace at 200 and the first child at 300,
                    // a comment starting at 250 is 50 characters in and is attached here. One
                    // starting at 280 is 80 characters in and falls through to the later rules.
                    if (c.StartIndex >= scope.BraceOpenIndex!.Value &&
                        (scope.FirstChildStartIndex == null || c.StartIndex < scope.FirstChildStartIndex.Value) &&
                        (c.StartIndex - scope.BraceOpenIndex!.Value) <= 64)
                    {
                        AppendComment(doc, scope, c, CommentAnchor.InsideBlockTop);
                        continue;
                    }
                }

                var trailingInline = owners
                    .Where(o => (o.OwnerType == "Column" || o.OwnerType == "RefField" || o.OwnerType == "Mapping")
                                && o.StartIndex != null
                                && IsWithinScope(o, scope))
                    .Where(o => IsTrailingInlineAtOwnerLine(o, c, source))
                    .OrderBy(o => o.StartIndex!.Value)
                    .FirstOrDefault();
                // At most one TrailingInline comment is stored per owner per line; a second
                // comment on that line falls through to the next rules.
                if (trailingInline != null && !HasTrailingInlineOnSameLine(trailingInline.Node, source, c))
                {
                    AppendComment(doc, trailingInline, c, CommentAnchor.TrailingInline);
                    continue;
                }

                // Inside an Origins block, a comment between the opening brace and the next Object
                // child is attached to that Object.
                if (scope.OwnerType == "Origins")
                {
                    var bestNextObject = owners
                        .Where(o => o.OwnerType == "Object" && o.Node.ParentNode == scope.Node)
                        .Where(o => o.StartIndex != null && o.StartIndex!.Value > c.EndIndex)
                        .OrderBy(o => o.StartIndex!.Value)
                        .FirstOrDefault();

                    if (bestNextObject == null)
                    {
                        // If no owner entry matched, the Origins element's Object children are
                        // read directly from the XML, and an OwnerInfo is built for the earliest
                        // one starting after the comment.
                        var objChildren = scope.Node.SelectNodes("./Object");
                        if (objChildren != null)
                        {
                            var xoObj = objChildren.Cast<XmlElement>()
                                .Where(el => GetIntAttr(el, "StartIndex") != null && GetIntAttr(el, "StartIndex")!.Value > c.EndIndex)
                                .OrderBy(el => GetIntAttr(el, "StartIndex")!.Value)
                                .FirstOrDefault();
                            if (xoObj != null)
                            {
                                bestNextObject = new OwnerInfo
                                {
                                    Node = xoObj,
                                    OwnerType = "Object",
                                    OwnerId = ResolveOwnerId(xoObj),
                                    StartIndex = GetIntAttr(xoObj, "StartIndex"),
                                    BraceOpenIndex = GetIntAttr(xoObj, "BraceOpenIndex"),
                                    BraceCloseIndex = GetIntAttr(xoObj, "BraceCloseIndex")
                                };
                            }
                        }
                    }

                    if (bestNextObject != null)
                    {
                        // bestNextObject always has a StartIndex here, because both lookups filter
                        // on it.
                        if (scope.BraceOpenIndex != null &&
                            c.StartIndex >= scope.BraceOpenIndex!.Value &&
                            c.StartIndex < bestNextObject.StartIndex!.Value)
                        {
                            AppendComment(doc, bestNextObject, c, CommentAnchor.BeforeOwner);
                            continue;
                        }
                    }
                }

                // Next direct child of the scope, with its start inside the scope's braces and
                // after the comment's end.
                var nextOwner = owners
                    .Where(o => o.StartIndex != null
                                && o.StartIndex!.Value > c.EndIndex
                                && IsWithinScope(o, scope))
                    .OrderBy(o => o.StartIndex!.Value)
                    .FirstOrDefault();

                if (nextOwner != null)
                {
                    // Block owners get BeforeBlock and leaf owners get BeforeOwner. The
                    // end-before-start test repeats the filter above, so only the owner type
                    // decides the anchor.
                    if (IsBlockOwner(nextOwner.OwnerType) && c.EndIndex < nextOwner.StartIndex!.Value)
                    {
                        AppendComment(doc, nextOwner, c, CommentAnchor.BeforeBlock);
                        continue;
                    }

                    AppendComment(doc, nextOwner, c, CommentAnchor.BeforeOwner);
                    continue;
                }

                // Last resort: no later child exists in the scope, so the comment is stored on the
                // enclosing block itself.
                AppendComment(doc, scope, c, CommentAnchor.BeforeBlock);
            }
        }

        private static bool IsOnSameLineAsIndex(string source, BlockCommentInfo c, int index)
        {
            if (index < 0 || index >= source.Length)
            {
                return false;
            }

            var lineStart = index;
            while (lineStart > 0 && source[lineStart - 1] != '\n' && source[lineStart - 1] != '\r')
            {
                lineStart--;
            }

            var lineEnd = index;
            while (lineEnd < source.Length && source[lineEnd] != '\n' && source[lineEnd] != '\r')
            {
                lineEnd++;
            }

            return c.StartIndex >= lineStart && c.EndIndex <= lineEnd;
        }

        /// <summary>
        /// Latest offset taken up by a Column or Origins child of the Object: the maximum of the
        /// Column end offsets and the Origins closing braces. It returns -1 when the node is null
        /// or no such child has an offset, so any comment start beats it.
        /// </summary>
        private static int GetLastSiblingEndBeforeReferences(List<OwnerInfo> owners, XmlElement? objectNode)
        {
            if (objectNode == null)
            {
                return -1;
            }

            var maxEnd = owners
                .Where(o => o.OwnerType == "Column"
                            && o.Node.ParentNode == objectNode
                            && o.EndIndex != null)
                .Select(o => o.EndIndex!.Value)
                .DefaultIfEmpty(-1)
                .Max();

            var maxCloseOrigins = owners
                .Where(o => o.OwnerType == "Origins"
                            && o.Node.ParentNode == objectNode
                            && o.BraceCloseIndex != null)
                .Select(o => o.BraceCloseIndex!.Value)
                .DefaultIfEmpty(-1)
                .Max();

            return Math.Max(maxEnd, maxCloseOrigins);
        }

        /// <summary>
        /// Walks the tree to a fixed depth: Sources, Source, Object, then Column,
        /// Origins→Object→Mapping and References→Reference→Column. Folder elements at the top level
        /// are walked the same way without the Source level. List order follows document order,
        /// which the unordered FirstOrDefault lookups rely on.
        /// </summary>
        private static List<OwnerInfo> CollectOwners(XmlDocument doc)
        {
            var list = new List<OwnerInfo>();
            // A document with no root element yields an empty list, so every comment then goes
            // through the no-scope path and is dropped.
            if (doc?.DocumentElement == null)
            {
                return list;
            }

            var root = doc.SelectNodes("/Metadata/*");
            foreach (var cn in root)
            {
                var el = (XmlElement)cn;
                if (el.Name == "Sources")
                {
                    AddOwner(list, el, "Sources", ResolveOwnerId(el));
                    var children = el.SelectNodes("./Source");
                    foreach (var srcCn in children)
                    {
                        var src = (XmlElement)srcCn;
                        AddOwner(list, src, "Source", ResolveOwnerId(src));
                        var objs = src.SelectNodes("./Object");
                        foreach (var objCn in objs)
                        {
                            var obj = (XmlElement)objCn;
                            AddOwner(list, obj, "Object", ResolveOwnerId(obj));
                            var columns = obj.SelectNodes("./Column");
                            foreach (var colCn in columns)
                            {
                                var column = (XmlElement)colCn;
                                // Columns are added through AddOwnerColumn, so they have no brace
                                // offsets and never become a scope.
                                AddOwnerColumn(list, column, "Column", ResolveOwnerId(column));
                            }
                            var origins = obj.SelectNodes("./Origins");
                            foreach (var orCn in origins)
                            {
                                var origin = (XmlElement)orCn;
                                AddOwner(list, origin, "Origins", ResolveOwnerId(origin));
                                var originObjs = origin.SelectNodes("./Object");
                                foreach (var oiCn in originObjs)
                                {
                                    var oi = (XmlElement)oiCn;
                                    AddOwner(list, oi, "Object", ResolveOwnerId(oi));
                                    var mappings = oi.SelectNodes("./Mapping");
                                    foreach (var mpCn in mappings)
                                    {
                                        var map = (XmlElement)mpCn;
                                        AddOwnerColumn(list, map, "Mapping", ResolveOwnerId(map));
                                    }
                                }
                            }
                            var refs = obj.SelectNodes("./References");
                            foreach (var refCn in refs)
                            {
                                var rEl = (XmlElement)refCn;
                                AddOwner(list, rEl, "References", ResolveOwnerId(rEl));
                                var rList = rEl.SelectNodes("./Reference");
                                foreach (var rCn in rList)
                                {
                                    var rel = (XmlElement)rCn;
                                    AddOwner(list, rel, "Reference", ResolveOwnerId(rel));
                                    var cList = rel.SelectNodes("./Column");
                                    foreach (var cRef in cList)
                                    {
                                        var c = (XmlElement)cRef;
                                        // A Column inside a Reference is recorded under the
                                        // distinct type RefField, which keeps it apart from Object
                                        // columns in the sibling and first-child queries.
                                        AddOwnerColumn(list, c, "RefField", ResolveOwnerId(c));
                                    }
                                }
                            }
                        }
                    }
                }

                // Checked independently of the Sources branch; any top-level element whose
                // IsFolder attribute is "1" is treated as a folder.
                if (IsFolderElement(el))
                {
                    AddOwner(list, el, "Folder", ResolveOwnerId(el));
                    var objs = el.SelectNodes("./Object");
                    foreach (var objCn in objs)
                    {
                        var obj = (XmlElement)objCn;
                        AddOwner(list, obj, "Object", ResolveOwnerId(obj));
                        var columns = obj.SelectNodes("./Column");
                        foreach (var colCn in columns)
                        {
                            var column = (XmlElement)colCn;
                            AddOwnerColumn(list, column, "Column", ResolveOwnerId(column));
                        }
                        var origins = obj.SelectNodes("./Origins");
                        foreach (var orCn in origins)
                        {
                            var origin = (XmlElement)orCn;
                            AddOwner(list, origin, "Origins", ResolveOwnerId(origin));
                            var originObjs = origin.SelectNodes("./Object");
                            foreach (var oiCn in originObjs)
                            {
                                var oi = (XmlElement)oiCn;
                                AddOwner(list, oi, "Object", ResolveOwnerId(oi));
                                var mappings = oi.SelectNodes("./Mapping");
                                foreach (var mpCn in mappings)
                                {
                                    var map = (XmlElement)mpCn;
                                    AddOwnerColumn(list, map, "Mapping", ResolveOwnerId(map));
                                }
                            }
                        }
                        var refs = obj.SelectNodes("./References");
                        foreach (var refCn in refs)
                        {
                            var rEl = (XmlElement)refCn;
                            AddOwner(list, rEl, "References", ResolveOwnerId(rEl));
                            var rList = rEl.SelectNodes("./Reference");
                            foreach (var rCn in rList)
                            {
                                var rel = (XmlElement)rCn;
                                AddOwner(list, rel, "Reference", ResolveOwnerId(rel));
                                var cList = rel.SelectNodes("./Column");
                                foreach (var cRef in cList)
                                {
                                    var c = (XmlElement)cRef;
                                    AddOwnerColumn(list, c, "RefField", ResolveOwnerId(c));
                                }
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Types that can enclose children in braces; the leaf types Column, RefField and Mapping
        /// return false, which selects BeforeOwner instead of BeforeBlock.
        /// </summary>
        private static bool IsBlockOwner(string ownerType)
        {
            switch (ownerType)
            {
                case "Sources":
                case "Origins":
                case "Folder":
                case "Source":
                case "Object":
                case "References":
                case "Reference":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets each block owner's FirstChildStartIndex to the minimum start of its direct children
        /// of the expected kind, or null when none has an offset. The mapping is Sources→Source,
        /// Source→Object, Object→Column, Origins or References, folder→Object,
        /// References→Reference, Origins→Object, origin Object→Mapping, and Reference→RefField.
        /// </summary>
        private static void ComputeFirstChildStarts(List<OwnerInfo> owners)
        {
            if (owners == null || owners.Count == 0)
            {
                return;
            }

            foreach (var src in owners.Where(o => o.OwnerType == "Sources"))
            {
                var firstChild = owners
                    .Where(
                        o =>
                            o.OwnerType == "Source"
                            && o.Node.ParentNode == src.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value);
                src.FirstChildStartIndex = firstChild.Any() ? firstChild.Min() : (int?)null;
            }

            foreach (var src in owners.Where(o => o.OwnerType == "Source"))
            {
                var firstChild = owners
                    .Where(
                        o =>
                            o.OwnerType == "Object"
                            && o.Node.ParentNode == src.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value);
                src.FirstChildStartIndex = firstChild.Any() ? firstChild.Min() : (int?)null;
            }

            // Objects under a Source or folder take the earliest of all three child kinds. For
            // example, Columns at 120 and 140 with References at 300 give 120.
            foreach (var obj in owners.Where(
                             o =>
                                 o.OwnerType == "Object" &&
                                 o.Node.ParentNode is XmlElement pel &&
                                 (pel.Name == "Source" || IsFolderElement(pel))
                         ))
            {
                var childStart = new List<int>();
                childStart.AddRange(owners
                    .Where(
                        o =>
                            o.OwnerType == "Column"
                            && o.Node.ParentNode == obj.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value));
                childStart.AddRange(owners
                    .Where(
                        o =>
                            o.OwnerType == "Origins"
                            && o.Node.ParentNode == obj.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value));
                childStart.AddRange(owners
                    .Where(
                        o =>
                            o.OwnerType == "References"
                            && o.Node.ParentNode == obj.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value));
                obj.FirstChildStartIndex = childStart.Count > 0 ? childStart.Min() : (int?)null;
            }

            foreach (var folder in owners.Where(o => o.OwnerType == "Folder" && IsFolderElement(o.Node)))
            {
                var firstChild = owners
                    .Where(
                        o =>
                            o.OwnerType == "Object"
                            && o.Node.ParentNode == folder.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value);
                folder.FirstChildStartIndex = firstChild.Any() ? firstChild.Min() : (int?)null;
            }

            foreach (var refs in owners.Where(o => o.OwnerType == "References"))
            {
                var firstChild = owners
                    .Where(
                        o =>
                            o.OwnerType == "Reference"
                            && o.Node.ParentNode == refs.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value);
                refs.FirstChildStartIndex = firstChild.Any() ? firstChild.Min() : (int?)null;
            }

            foreach (var origins in owners.Where(o => o.OwnerType == "Origins"))
            {
                var firstChild = owners
                    .Where(
                        o =>
                            o.OwnerType == "Object"
                            && o.Node.ParentNode == origins.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value);
                origins.FirstChildStartIndex = firstChild.Any() ? firstChild.Min() : (int?)null;
            }

            // Objects nested in Origins have only Mapping children, so their first child is the
            // earliest Mapping.
            foreach (var originObj in owners.Where(
                         o =>
                             o.OwnerType == "Object" &&
                             o.Node.ParentNode is XmlElement
                             {
                                 Name: "Origins"
                             }
                     ))
            {
                var childStart = owners
                    .Where(
                        o =>
                            o.OwnerType == "Mapping"
                            && o.Node.ParentNode == originObj.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value);
                originObj.FirstChildStartIndex = childStart.Any() ? childStart.Min() : (int?)null;
            }

            foreach (var reference in owners.Where(o => o.OwnerType == "Reference"))
            {
                var childStart = owners
                    .Where(
                        o =>
                            o.OwnerType == "RefField"
                            && o.Node.ParentNode == reference.Node
                            && o.StartIndex != null
                    )
                    .Select(o => o.StartIndex!.Value);
                reference.FirstChildStartIndex = childStart.Any() ? childStart.Min() : (int?)null;
            }
        }

        /// <summary>
        /// For every Object anywhere in the document, including those nested in Origins, this
        /// records where a Columns section begins. Objects without both brace offsets, or whose
        /// keyword or following brace lies past the Object's closing brace, get no entry.
        /// </summary>
        private static Dictionary<XmlElement, ColumnsContext> ComputeColumnsContexts(XmlDocument doc, string source)
        {
            var result = new Dictionary<XmlElement, ColumnsContext>();
            var objectNodes = doc.SelectNodes("//Object");
            if (objectNodes == null)
            {
                return result;
            }

            foreach (var objNode in objectNodes.Cast<XmlElement>())
            {
                var objBraceOpen = GetIntAttr(objNode, "BraceOpenIndex");
                var objBraceClose = GetIntAttr(objNode, "BraceCloseIndex");
                if (objBraceOpen == null || objBraceClose == null)
                {
                    continue;
                }

                // Ordinal search for the first occurrence of the text "Columns" at or after the
                // Object's opening brace.
                var columnsKeywordIndex = source.IndexOf("Columns", objBraceOpen.Value, StringComparison.Ordinal);
                if (columnsKeywordIndex < 0 || columnsKeywordIndex > objBraceClose.Value)
                {
                    continue;
                }

                // A negative result is treated as no brace found.
                var columnsBraceOpen = NodePositionUtil.FindBraceOpenIndex(source, columnsKeywordIndex);
                if (columnsBraceOpen < 0 || columnsBraceOpen > objBraceClose.Value)
                {
                    continue;
                }

                int? firstColumnStart = null;
                // Earliest StartIndex among direct Column children; columns without a parsable
                // StartIndex are ignored.
                foreach (var childColumn in objNode.SelectNodes("./Column")?.Cast<XmlElement>()
                                                ?? Enumerable.Empty<XmlElement>())
                {
                    var columnStart = GetIntAttr(childColumn, "StartIndex");
                    if (columnStart == null)
                    {
                        continue;
                    }

                    if (firstColumnStart == null || columnStart.Value < firstColumnStart.Value)
                    {
                        firstColumnStart = columnStart.Value;
                    }
                }

                result[objNode] = new ColumnsContext
                {
                    ColumnsKeywordIndex = columnsKeywordIndex,
                    BraceOpenIndex = columnsBraceOpen,
                    FirstColumnStartIndex = firstColumnStart
                };
            }

            return result;
        }

        /// <summary>
        /// Earliest direct Source of a Sources owner or earliest direct Object of a folder. Any
        /// other scope returns null, which sends the comment to the later rules.
        /// </summary>
        private static OwnerInfo? GetFirstChildForContainerScope(List<OwnerInfo> owners, OwnerInfo scope)
        {
            if (scope.OwnerType == "Sources")
            {
                return owners
                    .Where(o => o.OwnerType == "Source"
                                && o.Node.ParentNode == scope.Node
                                && o.StartIndex != null)
                    .OrderBy(o => o.StartIndex!.Value)
                    .FirstOrDefault();
            }

            if (scope.OwnerType == "Folder")
            {
                return owners
                    .Where(o => o.OwnerType == "Object"
                                && o.Node.ParentNode == scope.Node
                                && o.StartIndex != null)
                    .OrderBy(o => o.StartIndex!.Value)
                    .FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// True only when the owner is a direct XML child of the scope and starts inside the
        /// scope's inclusive brace span. It is false whenever the scope braces or the owner's start
        /// are missing.
        /// </summary>
        private static bool IsWithinScope(OwnerInfo owner, OwnerInfo scope)
        {
            if (scope.BraceOpenIndex == null || scope.BraceCloseIndex == null || owner.StartIndex == null)
            {
                return false;
            }

            var start = scope.BraceOpenIndex.Value;
            var end = scope.BraceCloseIndex.Value;
            var ownerStart = owner.StartIndex.Value;

            var inSpan = ownerStart >= start && ownerStart <= end;
            var directChild = owner.Node.ParentNode == scope.Node;

            return inSpan && directChild;
        }

        /// <summary>
        /// Only the exact attribute value "1" marks a folder; "true" or " 1" do not.
        /// </summary>
        private static bool IsFolderElement(XmlElement el)
        {
            return el.HasAttribute("IsFolder") && el.GetAttribute("IsFolder") == "1";
        }

        private static bool IsTrailingInlineAtOwnerLine(OwnerInfo owner, BlockCommentInfo comment, string source)
        {
            if (owner.StartIndex == null)
            {
                return false;
            }

            var ownerLineStart = GetLineStart(source, owner.StartIndex.Value);
            var commentLineStart = GetLineStart(source, comment.StartIndex);
            if (ownerLineStart != commentLineStart)
            {
                return false;
            }

            if (comment.StartIndex <= owner.StartIndex.Value)
            {
                return false;
            }

            if (comment.StartIndex + 1 >= source.Length)
            {
                return false;
            }

            return source[comment.StartIndex] == '/' && source[comment.StartIndex + 1] == '*';
        }

        /// <summary>
        /// Looks through Comment elements with Anchor TrailingInline already written under the
        /// owner's Comments, and reports whether any starts on the comment's line. Entries whose
        /// StartIndex is missing or not an integer are skipped.
        /// </summary>
        private static bool HasTrailingInlineOnSameLine(XmlElement ownerNode, string source, BlockCommentInfo comment)
        {
            var comments = ownerNode.SelectNodes("./Comments/Comment[@Anchor='TrailingInline']");
            if (comments == null || comments.Count == 0)
            {
                return false;
            }

            var lineStart = GetLineStart(source, comment.StartIndex);
            foreach (XmlNode node in comments)
            {
                var el = (XmlElement)node;
                if (!el.HasAttribute("StartIndex") || !int.TryParse(el.GetAttribute("StartIndex"), out int start))
                {
                    continue;
                }

                if (GetLineStart(source, start) == lineStart)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans back to just after the nearest '\n' or '\r'. In "ab\ncd", index 4 gives 3. The
        /// index must not exceed source.Length, or the character read throws.
        /// </summary>
        private static int GetLineStart(string source, int index)
        {
            var lineStart = index;
            while (lineStart > 0 && source[lineStart - 1] != '\n' && source[lineStart - 1] != '\r')
            {
                lineStart--;
            }

            return lineStart;
        }

        /// <summary>
        /// Block owners: start and both brace offsets are read from attributes, and EndIndex stays
        /// null.
        /// </summary>
        private static void AddOwner(List<OwnerInfo> list, XmlElement node, string type, string id)
        {
            list.Add(
                new OwnerInfo
                {
                    Node = node,
                    OwnerType = type,
                    OwnerId = id,
                    StartIndex = GetIntAttr(node, "StartIndex"),
                    BraceOpenIndex = GetIntAttr(node, "BraceOpenIndex"),
                    BraceCloseIndex = GetIntAttr(node, "BraceCloseIndex")
                }
            );
        }

        /// <summary>
        /// Leaf owners: start and end offsets are read, and brace offsets stay null.
        /// </summary>
        private static void AddOwnerColumn(List<OwnerInfo> list, XmlElement node, string type, string id)
        {
            list.Add(
                new OwnerInfo
                {
                    Node = node,
                    OwnerType = type,
                    OwnerId = id,
                    StartIndex = GetIntAttr(node, "StartIndex"),
                    EndIndex = GetIntAttr(node, "EndIndex")
                }
            );
        }

        /// <summary>
        /// Returns null when the attribute is absent or not a valid integer, so a malformed offset
        /// behaves like a missing one.
        /// </summary>
        private static int? GetIntAttr(XmlElement el, string name)
        {
            return el.HasAttribute(name) && int.TryParse(el.GetAttribute(name), out var v) ? v : default(int?);
        }

        /// <summary>
        /// Same parse as GetIntAttr, but returns fallback for a non-element node, a missing
        /// attribute or an unparsable value.
        /// </summary>
        private static int GetIntAttrOr(XmlNode node, string name, int fallback)
        {
            var el = node as XmlElement;
            return el != null && el.HasAttribute(name) && int.TryParse(el.GetAttribute(name), out var v) ? v : fallback;
        }

        /// <summary>
        /// An Id attribute wins even when empty. Otherwise the id is name.schema.object with outer
        /// dots trimmed: an Object with SchemaName "dbo" and ObjectName "Orders" gives
        /// "Object.dbo.Orders", with neither gives "Object", and with only ObjectName gives
        /// "Object..Orders".
        /// </summary>
        private static string? ResolveOwnerId(XmlElement el)
        {
            if (el.HasAttribute("Id"))
            {
                return el.GetAttribute("Id");
            }

            var name = el.Name;
            var objName = el.HasAttribute("ObjectName") ? el.GetAttribute("ObjectName") : "";
            var schemaName = el.HasAttribute("SchemaName") ? el.GetAttribute("SchemaName") : "";
            return $"{name}.{schemaName}.{objName}".Trim('.');
        }

        /// <summary>
        /// Every comment gets Kind "Leading" whatever its anchor, along with the owner type, owner
        /// id, anchor, original offsets, and the comment text in a CDATA section.
        /// </summary>
        private static void AppendComment(XmlDocument doc, OwnerInfo owner, BlockCommentInfo c,
            CommentAnchor anchor)
        {
            var ownerEl = owner.Node;
            if (ownerEl == null)
            {
                return;
            }

            // An existing Comments child is reused, so repeated comments on one owner gather in
            // one container in processing order. A new container is appended after the owner's
            // existing children.
            var commentsNode = ownerEl.SelectSingleNode("./Comments") as XmlElement;
            if (commentsNode == null)
            {
                commentsNode = doc.CreateElement("Comments");
                ownerEl.AppendChild(commentsNode);
            }

            var commentEl = doc.CreateElement("Comment");
            commentEl.SetAttribute("Kind", "Leading");
            commentEl.SetAttribute("OwnerType", owner.OwnerType);
            commentEl.SetAttribute("OwnerId", owner.OwnerId ?? "");
            commentEl.SetAttribute("Anchor", AnchorToString(anchor));
            commentEl.SetAttribute("StartIndex", c.StartIndex.ToString());
            commentEl.SetAttribute("EndIndex", c.EndIndex.ToString());
            var cdata = doc.CreateCDataSection(c.Text ?? "");
            commentEl.AppendChild(cdata);
            commentsNode.AppendChild(commentEl);
        }

        /// <summary>
        /// Fixed text for each anchor; a value outside the enum, such as a cast integer, falls back
        /// to "BeforeOwner".
        /// </summary>
        private static string AnchorToString(CommentAnchor a)
        {
            switch (a)
            {
                case CommentAnchor.BeforeBlock:
                    return "BeforeBlock";
                case CommentAnchor.HeaderTrailing:
                    return "HeaderTrailing";
                case CommentAnchor.InsideBlockTop:
                    return "InsideBlockTop";
                case CommentAnchor.BeforeOwner:
                    return "BeforeOwner";
                case CommentAnchor.TrailingInline:
                    return "TrailingInline";
            }

            return "BeforeOwner";
        }

        /// <summary>
        /// Stores the comment on the Object element itself but labels it with OwnerType "Columns",
        /// so the Columns section, which has no element of its own here, can be identified later.
        /// </summary>
        private static void AppendVirtualColumnsComment(
            XmlDocument doc,
            XmlNode objectNode,
            BlockCommentInfo c,
            CommentAnchor anchor)
        {
            var ownerEl = objectNode as XmlElement;
            if (ownerEl == null)
            {
                return;
            }

            var commentsNode = ownerEl.SelectSingleNode("./Comments") as XmlElement;
            if (commentsNode == null)
            {
                commentsNode = doc.CreateElement("Comments");
                ownerEl.AppendChild(commentsNode);
            }

            var objectId = ownerEl.HasAttribute("Id") ? ownerEl.GetAttribute("Id") : ResolveOwnerId(ownerEl);
            // The owner id gets ".Columns" appended, e.g. "Object.dbo.Orders.Columns". It is plain
            // "Columns" when the Object's id resolves to an empty string.
            var ownerId = string.IsNullOrEmpty(objectId) ? "Columns" : objectId + ".Columns";

            var commentEl = doc.CreateElement("Comment");
            commentEl.SetAttribute("Kind", "Leading");
            commentEl.SetAttribute("OwnerType", "Columns");
            commentEl.SetAttribute("OwnerId", ownerId);
            commentEl.SetAttribute("Anchor", AnchorToString(anchor));
            commentEl.SetAttribute("StartIndex", c.StartIndex.ToString());
            commentEl.SetAttribute("EndIndex", c.EndIndex.ToString());
            var cdata = doc.CreateCDataSection(c.Text ?? "");
            commentEl.AppendChild(cdata);
            commentsNode.AppendChild(commentEl);
        }
    }
}
