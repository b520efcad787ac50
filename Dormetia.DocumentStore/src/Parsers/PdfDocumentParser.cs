/*
 * Extracts text from a PDF with PdfPig and treats gap-separated layout lines on each page as one
 * table per page. For each page, all words are joined with single spaces into page text. Lines are
 * also rebuilt by grouping words on their rounded bottom edge, with JoinLine marking wide gaps
 * with two spaces. Lines that split on those gaps into at least two cells become table rows. The
 * work runs synchronously and the result is wrapped in a completed task.
 */
using Dormetia.DocumentStore.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Text;
using System.Text.RegularExpressions;

namespace Dormetia.DocumentStore.Parsers;

/// <summary>
/// Parses PDF documents using PdfPig.
/// Extracts text per page and attempts to identify tabular structures by detecting
/// lines with multi-space column separators.
/// </summary>
public class PdfDocumentParser : IDocumentParser
{
    /// <summary>
    /// Only the exact lower-case ".pdf" is accepted.
    /// </summary>
    public bool CanParse(string fileExtension) => fileExtension == ".pdf";

    public Task<ParsedDocumentContent> ParseAsync(string filePath)
    {
        var documentId  = Path.GetFileNameWithoutExtension(filePath);
        var pageTexts   = new List<string>();
        var tables      = new List<DocumentTable>();
        var pageNumber  = 0;

        // The document stays open until the method returns, after every page has been read.
        using var doc = PdfDocument.Open(filePath);

        foreach (var page in doc.GetPages())
        {
            pageNumber++;
            // Blank pages are skipped, so RawText has no empty lines standing for them.
            var pageText = string.Join(" ", page.GetWords().Select(w => w.Text));
            if (!string.IsNullOrWhiteSpace(pageText))
                pageTexts.Add(pageText);

            // Layout text keeps one line per baseline and marks wide gaps between words with two spaces.
            var layoutText = string.Join("\n", page.GetWords()
                .GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                .OrderByDescending(g => g.Key)
                .Select(g => JoinLine(g.OrderBy(w => w.BoundingBox.Left).ToList())));

            // Detect tabular rows: lines containing a multi-space gap between cells
            var tableRows = layoutText
                .Split('\n')
                .Where(l => Regex.IsMatch(l, @"\S+\s{2,}\S+"))
                .Select(l => Regex.Split(l.Trim(), @"\s{2,}").Select(c => c.Trim()).ToList())
                .Where(cells => cells.Count >= 2)
                .ToList();

            // Words whose bottoms round to the same value, such as 100.2 and 99.8, share a line,
            // and lines run top to bottom. All qualifying lines on a page form one table even if
            // they are scattered, and the first of them becomes the headers. Rows may have
            // differing cell counts.
            if (tableRows.Count >= 2)
            {
                tables.Add(new DocumentTable
                {
                    Title   = $"Page {page.Number} table",
                    Headers = tableRows[0],
                    Rows    = tableRows.Skip(1).ToList()
                });
            }
        }

        return Task.FromResult(new ParsedDocumentContent
        {
            DocumentId = documentId,
            RawText    = string.Join("\n", pageTexts),
            Tables     = tables
        });
    }

    /// <summary>
    /// The list must be non-empty; groups produced by GroupBy never are.
    /// </summary>
    private static string JoinLine(List<Word> words)
    {
        var sb = new StringBuilder(words[0].Text);
        for (var i = 1; i < words.Count; i++)
        {
            var prev = words[i - 1];
            var gap = words[i].BoundingBox.Left - prev.BoundingBox.Right;
            // Math.Max avoids dividing by zero for an empty word. Example: a previous word "Total"
            // of width 25 gives charWidth 5, so a gap of 8 adds two spaces and a gap of 3 adds
            // one.
            var charWidth = prev.BoundingBox.Width / Math.Max(prev.Text.Length, 1);
            sb.Append(gap > charWidth ? "  " : " ").Append(words[i].Text);
        }
        return sb.ToString();
    }
}
