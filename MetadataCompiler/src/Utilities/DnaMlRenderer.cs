using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace MetadataCompiler.Utilities;

/// <summary>
/// 中間 XML（<c>/Metadata/Sources</c>）から DNA-ML テキストを整形出力するレンダラーです。
/// 位置情報付きのコメント断片はアンカーごとに開始位置順で出力します。
/// </summary>
public sealed class DnaMlRenderer
{
    /// <summary>
    /// XMLドキュメントから DNA-ML ソースを生成します。
    /// </summary>
    /// <param name="doc">中間 XML のドキュメント。</param>
    /// <returns>DNA-ML の行テキスト。`/Metadata/Sources` が無い場合は空文字。</returns>
    public string Render(XmlDocument doc)
    {
        var sb = new StringBuilder();
        // Without /Metadata/Sources nothing is written, not even an empty block.
        if (doc.SelectSingleNode("/Metadata/Sources") is not XmlElement root)
        {
            return string.Empty;
        }

        WriteSources(sb, root);
        return sb.ToString();
    }

    /// <summary>
    /// `/Metadata/Sources` を出力します。
    /// </summary>
    /// <param name="sb">出力バッファ。</param>
    /// <param name="sources">`Sources` 要素。</param>
    /// <remarks>
    /// ヘッダの後ろに `HeaderTrailing` のコメントを出力し、
    /// ブロック先頭にインデント付きで `InsideBlockTop` のコメントを配置します。
    /// </remarks>
    /// <example>
    /// WriteSources(sb, root);
    /// </example>
    private void WriteSources(StringBuilder sb, XmlElement sources)
    {
        // BeforeBlock comments go on their own lines above the header, with no indent.
        WriteComments(sb, sources, "BeforeBlock", "");

        sb.Append("Sources ");
        WriteHeaderTrailingInline(sb, sources);
        sb.AppendLine("{");
        WriteComments(sb, sources, "InsideBlockTop", indentTwoSpaces);

        // Sources are written in document order. ToList takes a fixed list before writing starts.
        var sourceList = sources.SelectNodes("./Source")!.OfType<XmlElement>().ToList();
        foreach (var source in sourceList)
        {
            // DnAML separates the sources of a block with commas.
            WriteSource(sb, source, indentTwoSpaces, source != sourceList[^1]);
        }

        sb.AppendLine("}");
    }

    private const string strCommaSeparatedP0 = "SourceType:";
    private const string indentTwoSpaces = "  ";

    /// <summary>
    /// `Source` 要素を 1 件整形して出力します。
    /// 名前は `Name` 属性から取り、`SourceType` は入力に存在する場合のみ出力します。
    /// </summary>
    /// <param name="sb">出力バッファ。</param>
    /// <param name="src">`Source` 要素。</param>
    /// <param name="indent">このブロックのインデント文字列。</param>
    /// <example>
    /// WriteSource(sb, source, "  ");
    /// </example>
    private void WriteSource(StringBuilder sb, XmlElement src, string indent, bool addComma = false)
    {
        WriteComments(sb, src, "BeforeOwner", indent);

        sb.Append(indent);
        sb.Append("Source ");
        // ソース名は二重引用符で囲む。
        sb.Append("\"").Append(src.GetAttribute("Name")).Append("\"");

        // 属性リストの組み立て
        var parts = BuildSourceHeaderAttributes(src);
        if (parts.Length > 0)
        {
            sb.Append(" ");
            sb.Append(parts);
        }

        // This space is always written, so without trailing comments the header ends in " {".
        sb.Append(" ");
        WriteHeaderTrailingInline(sb, src);
        sb.AppendLine("{");
        WriteComments(sb, src, "InsideBlockTop", indent + indentTwoSpaces);

        var objects = src.SelectNodes("./Object")!.OfType<XmlElement>().ToList();
        foreach (var obj in objects)
        {
            WriteObject(sb, obj, indent + indentTwoSpaces, obj != objects[^1]);
        }

        sb.Append(indent).Append("}").AppendLine(addComma ? "," : "");
    }

    /// <summary>
    /// `Object` 要素を DNA-ML テーブル構文（`Table`）に整形して出力します。
    /// </summary>
    /// <param name="sb">出力バッファ。</param>
    /// <param name="obj">`Object` 要素。</param>
    /// <param name="indent">このブロックのインデント文字列。</param>
    private void WriteObject(StringBuilder sb, XmlElement obj, string indent, bool addComma = false)
    {
        WriteComments(sb, obj, "BeforeOwner", indent);

        sb.Append(indent);
        sb.Append("Table ");

        var schemaName = obj.GetAttribute("SchemaName");
        var objectName = obj.GetAttribute("ObjectName");
        // テーブル名は "SchemaName"."ObjectName" の形で出力する。
        sb.Append($"\"{schemaName}\".\"{objectName}\"");

        // 属性リスト
        var parts = BuildObjectHeaderAttributes(obj);
        if (parts.Length > 0)
        {
            sb.Append(" ");
            sb.Append(parts);
        }
        sb.Append(" ");

        WriteHeaderTrailingInline(sb, obj);
        sb.AppendLine("{");
        WriteComments(sb, obj, "InsideBlockTop", indent + indentTwoSpaces);

        // The Columns block is written even for an object with no Column children, as an empty
        // "Columns {" … "}".
        WriteColumns(sb, obj, indent + indentTwoSpaces);

        sb.Append(indent).Append("}").AppendLine(addComma ? "," : "");
    }

    /// <summary>
    /// テーブルの列定義（<c>Columns</c>）を整形します。
    /// 最終列以外の列の後ろにコンマを付与します。
    /// </summary>
    /// <param name="sb">出力バッファ。</param>
    /// <param name="objectNode">`Object` のXML要素。</param>
    /// <param name="indent">このブロックのインデント文字列。</param>
    /// <example>
    /// WriteColumns(sb, obj, indent + "  ");
    /// </example>
    private void WriteColumns(StringBuilder sb, XmlElement objectNode, string indent)
    {
        sb.Append(indent).AppendLine("Columns {");

        var columns = objectNode.SelectNodes("./Column")!.OfType<XmlElement>().ToList();
        for (var i = 0; i < columns.Count; i++)
        {
            var colNode = columns[i];
            var isLast = i == columns.Count - 1;

            // For columns the BeforeOwner comments are written here, not inside WriteColumn, so
            // they come before the column line and after the previous line's comma.
            WriteComments(sb, colNode, "BeforeOwner", indent + indentTwoSpaces);
            // 最終列以外にコンマを付ける
            WriteColumn(sb, colNode, indent + indentTwoSpaces, i < columns.Count - 1 && !isLast);
        }

        sb.Append(indent).AppendLine("}");
    }

    /// <summary>
    /// 列 1 行を DNA-ML 形式で出力します。
    /// 書式: `"ColumnName"[TAB]DataType[TAB][TAB]NOT NULL/NULL([TAB][TAB][属性リスト])(,)`
    /// </summary>
    /// <param name="sb">出力バッファ。</param>
    /// <param name="col">`Column` 要素。</param>
    /// <param name="indent">インデント文字列。</param>
    /// <param name="addComma">列ごとのコンマ付与フラグ（最終列以外を `true`）。</param>
    /// <example>
    /// WriteColumn(sb, colNode, indent + indentTwoSpaces, true);
    /// </example>
    private void WriteColumn(StringBuilder sb, XmlElement col, string indent, bool addComma)
    {
        var columnName = col.GetAttribute("ColumnName");
        var dataType = col.GetAttribute("DataType");
        // Only "0" gives NOT NULL. A missing attribute or any other value gives NULL.
        var isNullable = col.GetAttribute("IsNullable") == "0" ? "NOT NULL" : "NULL";

        // 属性リスト（角括弧で囲む）
        var bracket = BuildColumnBracket(col);
        sb.Append(indent);
        sb.Append("\"").Append(columnName).Append("\"");
        sb.Append("\t");
        sb.Append(dataType);
        sb.Append("\t\t");
        sb.Append(isNullable);

        // Example line: "Id", tab, int, two tabs, NOT NULL, two tabs, [Ordinal:1], and a comma
        // unless this is the last column.
        if (bracket.Length > 0)
        {
            sb.Append("\t\t");
            sb.Append(bracket);
        }

        if (addComma)
        {
            sb.Append(",");
        }

        sb.AppendLine();
    }

    /// <summary>
    /// 指定アンカーのブロックコメントを出力します（位置順）。
    /// </summary>
    /// <param name="sb">出力バッファ。</param>
    /// <param name="owner">アンカー所有者要素。</param>
    /// <param name="anchor">アンカー名（<c>BeforeBlock</c> / <c>InsideBlockTop</c> / <c>BeforeOwner</c> / <c>HeaderTrailing</c>）。</param>
    /// <param name="indent">インデント文字列。</param>
    private void WriteComments(StringBuilder sb, XmlElement owner, string anchor, string indent)
    {
        foreach (var comment in GetComments(owner, anchor))
        {
            // Each comment is written on its own line, with its text exactly as stored.
            sb.Append(indent).Append("/*").Append(comment).AppendLine("*/");
        }
    }

    /// <summary>
    /// ヘッダ直後のコメント（<c>HeaderTrailing</c>）を同じ行に出力します。
    /// コメント間は半角スペースで区切り、コメントがある場合は末尾に半角スペースを 1 つ付加します。
    /// </summary>
    /// <param name="sb">出力バッファ。</param>
    /// <param name="owner">判断対象要素。</param>
    /// <example>
    /// WriteHeaderTrailingInline(sb, obj);
    /// </example>
    private void WriteHeaderTrailingInline(StringBuilder sb, XmlElement owner)
    {
        var comments = GetComments(owner, "HeaderTrailing");
        if (comments.Count == 0)
        {
            return;
        }

        for (var i = 0; i < comments.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(" ");
            }
            sb.Append("/*").Append(comments[i]).Append("*/");
        }
        // This trailing space keeps the last comment apart from the "{" that the caller appends.
        sb.Append(" ");
    }

    /// <summary>
    /// 指定アンカーのコメントを開始位置順で取得します。
    /// </summary>
    /// <param name="owner">アンカー所有者要素。</param>
    /// <param name="anchor">アンカー名。</param>
    /// <returns>コメント本文一覧（開始位置の昇順）。</returns>
    private List<string> GetComments(XmlElement owner, string anchor)
    {
        var list = new List<(int StartIndex, string Text)>();
        // Only Comment elements directly under this owner's Comments child are read. The anchor is
        // put into the XPath as a quoted literal.
        foreach (XmlElement c in owner.SelectNodes("./Comments/Comment[@Anchor='" + anchor + "']")!)
        {
            var text = c.InnerText ?? string.Empty;
            var start = 0;
            // A missing or non-numeric StartIndex sorts as 0, so that comment comes before
            // positioned ones. OrderBy is stable, so equal starts keep document order.
            if (c.HasAttribute("StartIndex") && int.TryParse(c.GetAttribute("StartIndex"), out var parsed))
            {
                start = parsed;
            }

            list.Add((start, text));
        }

        return list.OrderBy(x => x.StartIndex).Select(x => x.Text).ToList();
    }

    /// <summary>
    /// `Source` 要素の属性リストを構築します。
    /// SourceType は入力に存在する場合のみ出力します。
    /// </summary>
    /// <param name="src">`Source` 要素。</param>
    /// <returns>整形済み文字列（属性が無い場合は空文字）。</returns>
    /// <example>
    /// string header = BuildSourceHeaderAttributes(sourceElement);
    /// </example>
    private string BuildSourceHeaderAttributes(XmlElement src)
    {
        var parts = new List<string>();

        // SourceType: 入力に存在する場合のみ出力する
        var sourceType = src.GetAttribute("SourceType");
        if (!string.IsNullOrEmpty(sourceType))
        {
            parts.Add(strCommaSeparatedP0 + sourceType);
        }

        // With SourceType X this gives "[SourceType:X]". With no SourceType it gives an empty
        // string, and the caller then writes no bracket.
        return parts.Count == 0 ? string.Empty : "[" + string.Join(",", parts) + "]";
    }

    /// <summary>
    /// `Object` 要素の属性リストを構築します。
    /// </summary>
    /// <param name="obj">`Object` 要素。</param>
    /// <returns>整形済み文字列（例: `[SchemaName:'...',ObjectType:...]` / 属性が無い場合は空文字）。</returns>
    private string BuildObjectHeaderAttributes(XmlElement obj)
    {
        var parts = new List<string>();

        // The call order fixes the output order. SchemaName dbo and ObjectType T give
        // "[SchemaName:'dbo',ObjectType:T]".
        AddIfExists(parts, "SchemaName", obj, quote: true);
        AddIfExists(parts, "ObjectType", obj);
        AddIfExists(parts, "SourceName", obj, quote: true);
        AddIfExists(parts, "ObjectFormat", obj);
        AddIfExists(parts, "CatalogName", obj, quote: true);
        AddIfExists(parts, "SourceType", obj);
        AddIfExists(parts, "originalObjectType", obj);

        return parts.Count == 0 ? string.Empty : "[" + string.Join(",", parts) + "]";
    }

    /// <summary>
    /// `Column` 要素の属性リストを構築します。
    /// </summary>
    /// <param name="col">`Column` 要素。</param>
    /// <returns>整形済み文字列（属性が無い場合は空文字）。</returns>
    private string BuildColumnBracket(XmlElement col)
    {
        var parts = new List<string>();
        // Column values are never quoted. Each one is written as key:value.
        AddIfExists(parts, "BasisDataType", col);
        AddIfExists(parts, "Ordinal", col);
        AddIfExists(parts, "IsKey", col);
        // 元データ型の情報
        AddIfExists(parts, "originalTYPE_NAME", col);
        AddIfExists(parts, "originalTYPE_TEXT", col);
        AddIfExists(parts, "originalTYPE_PRECISION", col);
        AddIfExists(parts, "originalTYPE_SCALE", col);

        return parts.Count == 0 ? string.Empty : "[" + string.Join(",", parts) + "]";
    }

    /// <summary>
    /// 要素の属性 <c>key</c> が空でなければ、<c>key:value</c> 形式（<c>quote</c> 指定時は <c>key:'value'</c>）で追加します。
    /// </summary>
    /// <param name="parts">出力対象リスト。</param>
    /// <param name="key">属性名。</param>
    /// <param name="owner">属性を持つ要素。</param>
    /// <param name="quote">値を単一引用符で囲むかどうか。</param>
    /// <example>
    /// AddIfExists(parts, "SchemaName", obj, quote: true);
    /// // => "SchemaName:'dbo'"
    /// </example>
    private void AddIfExists(List<string> parts, string key, XmlElement owner, bool quote = false)
    {
        var val = owner.GetAttribute(key);
        // A missing attribute reads as an empty string, so missing and empty are both left out.
        if (string.IsNullOrEmpty(val))
        {
            return;
        }

        if (quote)
        {
            parts.Add(key + ":'" + val + "'");
        }
        else
        {
            parts.Add(key + ":" + val);
        }
    }
}
