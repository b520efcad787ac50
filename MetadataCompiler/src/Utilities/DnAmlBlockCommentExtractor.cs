using System.Collections.Generic;
using System.Text;
using MetadataCompiler.Model;

namespace MetadataCompiler.Utilities;

/// <summary>
/// ソース文字列からブロックコメントを位置情報付きで抽出するユーティリティです。
/// </summary>
public static class DnAmlBlockCommentExtractor
{
    /// <summary>
    /// ソース文字列から <c>/* ... */</c> を正規表現なしで走査し、開始・終了インデックスと行位置を抽出します。
    /// </summary>
    /// <param name="source">元ソース全文。</param>
    /// <returns>ブロックコメント情報一覧。見つからなければ空。</returns>
    public static List<BlockCommentInfo> Extract(string source)
    {
        var result = new List<BlockCommentInfo>();
        // Null or empty input returns the empty list without scanning.
        if (string.IsNullOrEmpty(source))
        {
            return result;
        }

        var i = 0;
        var line = 0;
        var col = 0;

        void Advance(char ch)
        {
            i++;
            if (ch == '\n')
            {
                line++;
                col = 0;
                return;
            }
            col++;
        }

        while (i < source.Length)
        {
            var ch = source[i];
            // Past the end, next is '\0', so a lone trailing '/' cannot open a comment.
            var next = i + 1 < source.Length ? source[i + 1] : '\0';
            if (ch == '/' && next == '*')
            {
                var startIndex = i;
                var startLine = line;
                Advance(ch);
                Advance(next);

                var body = new StringBuilder();
                while (i < source.Length)
                {
                    var current = source[i];
                    var after = i + 1 < source.Length ? source[i + 1] : '\0';
                    if (current == '*' && after == '/')
                    {
                        Advance(current);
                        Advance(after);
                        break;
                    }

                    body.Append(current);
                    Advance(current);
                }

                var endIndex = i - 1;
                var endLine = line;
                result.Add(new BlockCommentInfo
                {
                    Text = body.ToString(),
                    StartIndex = startIndex,
                    EndIndex = endIndex,
                    StartLine = startLine,
                    EndLine = endLine
                });
                continue;
            }

            Advance(ch);
        }

        return result;
    }
}
