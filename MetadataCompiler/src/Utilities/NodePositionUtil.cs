using System;
using System.Xml;
using Irony.Parsing;

namespace MetadataCompiler.Utilities;

/// <summary>
/// XML 要素にソース上の位置情報を付与する汎用ユーティリティ。
/// 属性名として <c>StartIndex</c> / <c>EndIndex</c> / <c>BraceOpenIndex</c> / <c>BraceCloseIndex</c> を使用する。
/// </summary>
public static class NodePositionUtil
{
    /// <summary>ブロックを持つ要素にソース上の位置情報（開始位置と中括弧の位置）を付与する。</summary>
    /// <param name="element">位置情報を添付する XML 要素。</param>
    /// <param name="node">添付元のパースノード。</param>
    /// <param name="source">元ソース文字列。</param>
    /// <example>
    /// SetBlockPositionAttributes(element, node, source);
    /// // パラメタ例: element = obj, node = objectNode, source = original
    /// </example>
    public static void SetBlockPositionAttributes(XmlElement element, ParseTreeNode node, string source)
    {
        // When the element or node is null, nothing is written. The source itself is not checked
        // here.
        if (element == null || node == null)
        {
            return;
        }

        // Span.Location.Position is the character offset of the node's first token.
        var startIdx = node.Span.Location.Position;
        element.SetAttribute("StartIndex", startIdx.ToString());

        // The search starts at the node start, so header text before the '{' (names, comments,
        // attribute list) is passed over. BraceCloseIndex is written only when an opening brace
        // was found.
        var braceOpenIdx = FindBraceOpenIndex(source, startIdx);
        if (braceOpenIdx >= 0)
        {
            element.SetAttribute("BraceOpenIndex", braceOpenIdx.ToString());
            var braceCloseIdx = FindMatchingBraceCloseIndex(source, braceOpenIdx);
            if (braceCloseIdx >= 0)
            {
                element.SetAttribute("BraceCloseIndex", braceCloseIdx.ToString());
            }
        }
    }

    /// <summary>
    /// Origins 配下の各 Object の中括弧位置を整える。
    ///
    /// Mapping も Column も持たない Object:
    /// 中括弧位置の属性を削除する。
    /// Mapping または Column を持つ Object:
    /// 親 Origins の閉じ括弧位置と、次の兄弟 Object の StartIndex の小さい方を上限として、
    /// StartIndex 以降の最初の '{' を探し、その位置と対応する '}' の位置を設定する。
    /// '{' が見つからない場合は中括弧位置の属性を削除する。
    /// </summary>
    /// <param name="doc">対象の XML ドキュメント。</param>
    /// <param name="source">元ソース文字列。</param>
    /// <example>
    /// SanitizeOriginsObjectsBraces(xmlDoc, source);
    /// </example>
    public static void SanitizeOriginsObjectsBraces(XmlDocument doc, string source)
    {
        // Without a document element, nothing is changed.
        if (doc?.DocumentElement == null)
        {
            return;
        }

        // Selects Object elements at any depth whose parent is an Origins element.
        foreach (XmlElement objectEl in doc.SelectNodes("//Origins/Object")!)
        {
            var hasMapping = objectEl.SelectNodes("./Mapping")!.Count > 0;
            var hasColumn = objectEl.SelectNodes("./Column")!.Count > 0;
            var hasContent = hasMapping || hasColumn;

            // A missing or non-numeric StartIndex yields -1. IndexOfCharInRange then returns -1,
            // so both brace attributes are removed below.
            var startIdx = GetIntAttrOr(objectEl, "StartIndex", -1);
            if (!hasContent)
            {
                // 中身の無い Object は中括弧位置を持たない
                if (objectEl.HasAttribute("BraceOpenIndex"))
                {
                    objectEl.RemoveAttribute("BraceOpenIndex");
                }

                if (objectEl.HasAttribute("BraceCloseIndex"))
                {
                    objectEl.RemoveAttribute("BraceCloseIndex");
                }

                continue;
            }

            // 検索範囲の上限: 親 Origins の閉じ括弧位置と、次の兄弟 Object の StartIndex の小さい方
            var rangeEnd = int.MaxValue;
            // rangeEnd stays int.MaxValue when the parent has no BraceCloseIndex. If the attribute
            // is present but not a number, TryParse sets rangeEnd to 0, which makes the limit 0
            // and no '{' is found.
            var parentOriginsEl = objectEl.ParentNode as XmlElement;
            if (parentOriginsEl != null && parentOriginsEl.HasAttribute("BraceCloseIndex"))
            {
                int.TryParse(parentOriginsEl.GetAttribute("BraceCloseIndex"), out rangeEnd);
            }

            // Finds the nearest sibling starting strictly after this Object. Siblings without
            // StartIndex count as int.MaxValue and do not limit the search.
            var nextSiblingStart = int.MaxValue;
            foreach (XmlElement siblingEl in objectEl.ParentNode!.SelectNodes("./Object")!)
            {
                if (siblingEl == objectEl)
                {
                    continue;
                }

                var sibStart = GetIntAttrOr(siblingEl, "StartIndex", int.MaxValue);
                if (sibStart > startIdx && sibStart < nextSiblingStart)
                {
                    nextSiblingStart = sibStart;
                }
            }

            // For example, with start 100, parent close 300 and next sibling 180, the '{' is
            // searched in [100, 180), so the search cannot reach the next Object's brace.
            var searchLimit = Math.Min(rangeEnd, nextSiblingStart);
            // This is a plain character scan; unlike FindBraceOpenIndex it does not skip comments
            // or attribute lists.
            var braceOpenIdx = IndexOfCharInRange(source, '{', startIdx, searchLimit);
            if (braceOpenIdx >= 0)
            {
                // The closing brace is searched over the rest of the source, not limited by
                // searchLimit.
                var braceCloseIdx = FindMatchingBraceCloseIndex(source, braceOpenIdx);
                objectEl.SetAttribute("BraceOpenIndex", braceOpenIdx.ToString());
                if (braceCloseIdx >= 0)
                {
                    objectEl.SetAttribute("BraceCloseIndex", braceCloseIdx.ToString());
                }
                else if (objectEl.HasAttribute("BraceCloseIndex"))
                {
                    // Removes a BraceCloseIndex left from an earlier pass so it does not pair with
                    // the new opening position.
                    objectEl.RemoveAttribute("BraceCloseIndex");
                }
            }
            else
            {
                // 開き括弧が見つからない場合は両方消す
                if (objectEl.HasAttribute("BraceOpenIndex"))
                {
                    objectEl.RemoveAttribute("BraceOpenIndex");
                }

                if (objectEl.HasAttribute("BraceCloseIndex"))
                {
                    objectEl.RemoveAttribute("BraceCloseIndex");
                }
            }
        }
    }

    /// <summary>
    /// 要素から整数属性を取得し、失敗時は fallback を返します。
    /// </summary>
    private static int GetIntAttrOr(XmlElement? el, string name, int fallback)
    {
        // The fallback covers a null element, a missing attribute and a non-integer value.
        if (el != null && el.HasAttribute(name) && int.TryParse(el.GetAttribute(name), out var v))
        {
            return v;
        }

        return fallback;
    }

    /// <summary>
    /// 範囲 [from, to) に指定文字が存在する場合、その最初のインデックスを返します。
    /// </summary>
    private static int IndexOfCharInRange(string s, char ch, int fromInclusive, int toExclusive)
    {
        // A start outside the string returns -1 before any scan.
        if (string.IsNullOrEmpty(s) || fromInclusive < 0 || fromInclusive >= s.Length)
        {
            return -1;
        }

        // A negative toExclusive means "to the end", and the limit is clamped to the length. For
        // example, a length of 10 with toExclusive 50 scans up to index 9.
        var limit = Math.Min(toExclusive < 0 ? s.Length : toExclusive, s.Length);
        var start = Math.Max(0, fromInclusive);
        for (var i = start; i < limit; i++)
        {
            if (s[i] == ch)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Mapping に開始位置と行終端までの EndIndex を付与し、中括弧位置の属性を削除する。
    /// </summary>
    /// <example>SetMappingPositionAttributes(mappingEl, mappingNode, source);</example>
    public static void SetMappingPositionAttributes(XmlElement mappingEl, ParseTreeNode mappingNode, string source)
    {
        // A null element or node leaves the element untouched.
        if (mappingEl == null || mappingNode == null)
        {
            return;
        }

        var startIdx = mappingNode.Span.Location.Position;
        // 改行の直前までを終端とする。負の値になった場合は EndIndex を付与しない
        var endIdx = FindLineLogicalEndIndex(source, startIdx);

        mappingEl.SetAttribute("StartIndex", startIdx.ToString());
        // EndIndex is startIdx - 1 when the Mapping starts right on a line break. It is omitted
        // only when that value is negative, that is, when startIdx is 0.
        if (endIdx >= 0)
        {
            mappingEl.SetAttribute("EndIndex", endIdx.ToString());
        }

        // Mapping は単一行であり中括弧を持たない
        if (mappingEl.HasAttribute("BraceOpenIndex"))
        {
            // Brace attributes are removed because a Mapping has no braces.
            mappingEl.RemoveAttribute("BraceOpenIndex");
        }

        if (mappingEl.HasAttribute("BraceCloseIndex"))
        {
            mappingEl.RemoveAttribute("BraceCloseIndex");
        }
    }

    /// <summary>
    /// 行終端位置（改行文字の直前）を求める。
    /// '\r' または '\n' を見つけた時点で打ち切る。
    /// </summary>
    private static int FindLineLogicalEndIndex(string source, int startIdx)
    {
        // Stops at either '\r' or '\n', so CRLF and LF endings give the same result. For example,
        // "ab\r\n" from 0 stops at 2 and returns 1.
        var i = startIdx;
        while (i < source.Length && source[i] != '\n' && source[i] != '\r')
        {
            i++;
        }

        // 改行文字の直前を範囲終端とする
        // 空行 (即改行) の場合は startIdx-1 となる
        return i - 1;
    }

    /// <summary>
    /// 列定義に開始位置と EndIndex を付与し、中括弧位置の属性を削除する。
    /// EndIndex は FindColumnLogicalEndIndex で求める。
    /// </summary>
    public static void SetColumnPositionAttributes(XmlElement columnEl, ParseTreeNode fieldDefNode, string source)
    {
        if (columnEl == null || fieldDefNode == null)
        {
            return;
        }

        var startIdx = fieldDefNode.Span.Location.Position;
        // The end is the comma of this column, or else its last non-blank character before the
        // line break.
        var endIdx = FindColumnLogicalEndIndex(source, startIdx);

        columnEl.SetAttribute("StartIndex", startIdx.ToString());
        // A negative end is only possible if the scan hits a line break at index 0, so in that
        // case EndIndex is left unset.
        if (endIdx >= 0)
        {
            columnEl.SetAttribute("EndIndex", endIdx.ToString());
        }

        // Column は中括弧を持たない
        if (columnEl.HasAttribute("BraceOpenIndex"))
        {
            columnEl.RemoveAttribute("BraceOpenIndex");
        }

        if (columnEl.HasAttribute("BraceCloseIndex"))
        {
            columnEl.RemoveAttribute("BraceCloseIndex");
        }
    }

    /// <summary>
    /// 指定位置以降にある最初の '{' の位置を返す。
    /// ブロックコメント（/* ... */）と角括弧の属性リスト（[ ... ]）は読み飛ばす。
    /// </summary>
    public static int FindBraceOpenIndex(string source, int fromIndex)
    {
        // A fromIndex at or past the end returns -1.
        var i = fromIndex;
        while (i < source.Length)
        {
            var c = source[i];
            // Whitespace and every other non-brace character simply advance, so the first '{'
            // outside comments and attribute lists is the one returned.
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                // ブロックコメントを読み飛ばす
                var end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unterminated comment ends the search with -1, even if a '{' appears inside
                // it.
                if (end < 0)
                {
                    return -1;
                }

                i = end + 2;
                continue;
            }

            if (c == '[')
            {
                var bracketEnd = FindClosingBracket(source, i, '[', ']');

                // 属性リスト（例: [BasisDataType:dbResultSet,Ordinal:1]）を丸ごと読み飛ばす
                i = bracketEnd >= 0 ? bracketEnd + 1 : i + 1;
                continue;
            }

            if (c == '{')
            {
                return i;
            }

            i++;
        }

        return -1;
    }

    /// <summary>
    /// braceOpenIndex で指定された '{' に対応する '}' の位置を探す。
    /// </summary>
    public static int FindMatchingBraceCloseIndex(string source, int braceOpenIndex)
    {
        // An opening position outside the string returns -1.
        if (braceOpenIndex < 0 || braceOpenIndex >= source.Length)
        {
            return -1;
        }

        // Counts depth from the given '{'. For example, "{a{b}c}" from 0 goes 1, 2, 1, 0 and
        // returns 6. Braces inside comments are counted as well, since comments are not skipped
        // here.
        var depth = 0;
        for (var i = braceOpenIndex; i < source.Length; i++)
        {
            var c = source[i];
            if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }
        }

        // If the braces never balance, the result is -1.
        return -1;
    }

    /// <summary>
    /// 指定位置の開き括弧に対応する閉じ括弧の位置を求める。
    /// ブロックコメントは読み飛ばす。
    /// </summary>
    /// <param name="source">元ソース文字列。</param>
    /// <param name="startIndex">開き括弧の位置。</param>
    /// <param name="open">開き括弧の文字。</param>
    /// <param name="close">閉じ括弧の文字。</param>
    /// <example>
    /// var end = FindClosingBracket(source, 268, '[', ']');
    /// </example>
    public static int FindClosingBracket(string source, int startIndex, char open, char close)
    {
        // startIndex is expected to hold the open character, so depth becomes 1 there. If a close
        // character came first, depth would go negative and never reach 0 on that close.
        var depth = 0;
        for (var i = startIndex; i < source.Length; i++)
        {
            var c = source[i];
            if (c == open)
            {
                depth++;
            }
            else if (c == close)
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }

            // ブロックコメントを読み飛ばす
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                // An unterminated comment makes the whole search return -1.
                var end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    return -1;
                }

                i = end; // for の i++ を加味するため終端文字 ('/') の位置を i に設定する。
            }
        }

        return -1;
    }

    /// <summary>
    /// 列定義の終端位置（EndIndex）を求める。
    ///
    /// - カンマが見つかればその位置を返す。
    /// - 改行が見つかれば、それまでの最後の非空白文字の位置を返す。
    /// - 角括弧の属性リストとブロックコメントは丸ごと列定義に含める。
    /// </summary>
    /// <param name="source">元ソース文字列。</param>
    /// <param name="columnStartIndex">Column の開始位置。</param>
    /// <returns>列定義の終端位置。</returns>
    public static int FindColumnLogicalEndIndex(string source, int columnStartIndex)
    {
        var i = columnStartIndex;
        // If nothing non-blank is seen before a line break, the end equals the column start.
        var lastNonWs = columnStartIndex;

        while (i < source.Length)
        {
            var c = source[i];

            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                // ブロックコメントを読み飛ばし、その終端を最後の非空白位置とする
                i = SkipBlockComment(source, i);
                lastNonWs = i - 1;
                continue;
            }

            if (c == '[')
            {
                var bracketEnd = FindClosingBracket(source, i, '[', ']');
                if (bracketEnd < 0)
                {
                    // For an unmatched '[', the result is the last non-blank position before the
                    // bracket.
                    break;
                }

                // 属性リストを丸ごと取り込み、閉じ括弧を最後の非空白位置とする
                i = bracketEnd + 1;
                lastNonWs = i - 1;
                continue;
            }

            if (c == ',')
            {
                // The comma itself is included: EndIndex is the index of the comma.
                return i;
            }

            // For example, `"Id" int NOT NULL  ` followed by CRLF returns the index of the final
            // 'L', dropping the trailing spaces.
            if (c == '\r' || c == '\n')
            {
                // コンマなしの最終列。末尾の空白は除く
                return lastNonWs;
            }

            if (!char.IsWhiteSpace(c))
            {
                lastNonWs = i;
            }

            i++;
        }

        // At the end of the source, without a comma or line break, the last non-blank character is
        // the end.
        return lastNonWs;

        // '/*' から始まるブロックコメントを読み飛ばし、その直後の位置を返す
        int SkipBlockComment(string s, int from)
        {
            var end = s.IndexOf("*/", from + 2, StringComparison.Ordinal);
            return end >= 0 ? end + 2 : s.Length;
        }
    }
}
