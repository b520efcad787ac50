/*
 * Opens a .docx file read-only with the Open XML SDK and walks the body's top-level elements in
 * document order. Paragraphs with non-blank text become lines of the raw text, and each table
 * becomes a DocumentTable with trimmed cell text. The work runs synchronously and the result is
 * wrapped in a completed task.
 */
using Dormetia.DocumentStore.Models;
using DocumentFormat.OpenXml.Packaging;

namespace Dormetia.DocumentStore.Parsers;

/// <summary>
/// Parses .docx files and extracts paragraphs and tables into a ParsedDocumentContent.
/// </summary>
public class DocxDocumentParser : IDocumentParser
{
    /// <inheritdoc />
    public bool CanParse(string fileExtension)
        => fileExtension == ".docx";

    /// <inheritdoc />
    public Task<ParsedDocumentContent> ParseAsync(string filePath)
    {
        var documentId = Path.GetFileNameWithoutExtension(filePath);
        var textLines = new List<string>();
        var tables = new List<Models.DocumentTable>();

        // The second argument opens the package read-only, and the using declaration closes it
        // when the method returns on either path.
        using var wordDoc = WordprocessingDocument.Open(filePath, false);

        var body = wordDoc.MainDocumentPart?.Document?.Body;
        // A file with no main part, document or body still counts as parsed and returns content
        // with only the document id set.
        if (body is null)
            return Task.FromResult(new ParsedDocumentContent { DocumentId = documentId });

        // Only direct children of the body are visited, so text inside table cells reaches Tables
        // but never the raw text.
        foreach (var element in body.ChildElements)
        {
            if (element is DocumentFormat.OpenXml.Wordprocessing.Paragraph para)
            {
                var text = para.InnerText;
                if (!string.IsNullOrWhiteSpace(text))
                    textLines.Add(text);
            }
            else if (element is DocumentFormat.OpenXml.Wordprocessing.Table docTable)
            {
                var dt = new Models.DocumentTable();
                var rows = docTable.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ToList();
                var isFirstRow = true;

                foreach (var row in rows)
                {
                    var cells = row.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>()
                                   .Select(c => c.InnerText.Trim())
                                   .ToList();

                    // The first row always becomes the headers, even when it holds data, so a
                    // one-row table ends up with headers and no rows.
                    if (isFirstRow)
                    {
                        dt.Headers = cells;
                        isFirstRow = false;
                    }
                    else
                    {
                        dt.Rows.Add(cells);
                    }
                }

                tables.Add(dt);
            }
        }

        return Task.FromResult(new ParsedDocumentContent
        {
            DocumentId = documentId,
            RawText = string.Join("\n", textLines),
            Tables = tables
        });
    }
}
