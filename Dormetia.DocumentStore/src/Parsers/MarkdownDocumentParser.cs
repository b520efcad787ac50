/*
 * Reads a text file whole and pulls out pipe-delimited Markdown tables, returning the full text
 * together with those tables. ParseAsync reads the file and passes its text to
 * ExtractMarkdownTables. That method scans for runs of consecutive table lines and uses SplitRow
 * to turn each kept line into trimmed cells.
 */
using Dormetia.DocumentStore.Models;

namespace Dormetia.DocumentStore.Parsers;

/// <summary>
/// Parses .md, .txt and provides a path for .xml/.dnaml plain-text inputs.
/// Extracts markdown tables.
/// </summary>
public class MarkdownDocumentParser : IDocumentParser
{
    /// <summary>
    /// Comparison is exact and case-sensitive and needs the leading dot, so ".MD" or "md" are
    /// rejected.
    /// </summary>
    public bool CanParse(string fileExtension)
        => fileExtension is ".md" or ".txt" or ".dnaml" or ".xml";

    public async Task<ParsedDocumentContent> ParseAsync(string filePath)
    {
        // The id is the file name without its extension, e.g. "notes/report.md" gives "report".
        var documentId = Path.GetFileNameWithoutExtension(filePath);
        var rawText    = await File.ReadAllTextAsync(filePath);
        var tables     = ExtractMarkdownTables(rawText);
        return new ParsedDocumentContent { DocumentId = documentId, RawText = rawText, Tables = tables };
    }

    private static List<DocumentTable> ExtractMarkdownTables(string text)
    {
        var tables = new List<DocumentTable>();
        // On CRLF text each line keeps a trailing '\r'; the Trim calls in IsTableLine and SplitRow
        // remove it.
        var lines  = text.Split('\n');

        int i = 0;
        while (i < lines.Length)
        {
            if (!IsTableLine(lines[i])) { i++; continue; }

            var block = new List<string>();
            while (i < lines.Length && IsTableLine(lines[i])) { block.Add(lines[i].Trim()); i++; }
            // A lone pipe line is not a table; i already points past it, so the loop continues
            // without another increment.
            if (block.Count < 2) continue;

            var headers = SplitRow(block[0]);
            // Drops separator rows made only of '|', '-', ':' and spaces; the first line always becomes
            // the headers.
            var rows    = block.Skip(1).Where(l => !l.Replace("|", "").Replace("-", "").Replace(":", "").Replace(" ", "").Equals(string.Empty)).Select(SplitRow).ToList();

            tables.Add(new DocumentTable { Headers = headers, Rows = rows });
        }
        return tables;
    }

    /// <summary>
    /// After trimming, a line must both start and end with '|', so "| a | b |" qualifies but "a |
    /// b" does not.
    /// </summary>
    private static bool IsTableLine(string line)
    {
        var t = line.Trim();
        return t.StartsWith('|') && t.EndsWith('|');
    }

    /// <summary>
    /// Outer pipes are stripped before splitting, so "| a | b |" gives the cells "a" and "b".
    /// </summary>
    private static List<string> SplitRow(string line)
        => line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToList();
}
