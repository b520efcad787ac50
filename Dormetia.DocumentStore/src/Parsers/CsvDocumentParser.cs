/*
 * Reads a CSV file with CsvHelper under the invariant culture, takes the first record as the
 * header row and collects every later record as a list of strings in header order. It returns one
 * table titled with the file name without its extension, together with a raw text made of the
 * header and data rows joined by tabs and newlines, which keyword search reads.
 */
using System.Globalization;
using Dormetia.DocumentStore.Models;
using CsvHelper;

namespace Dormetia.DocumentStore.Parsers;

/// <summary>
/// Parses .csv files and converts them into a DocumentTable.
/// </summary>
public class CsvDocumentParser : IDocumentParser
{
    /// <inheritdoc />
    public bool CanParse(string fileExtension)
        => fileExtension == ".csv";

    /// <inheritdoc />
    public async Task<ParsedDocumentContent> ParseAsync(string filePath)
    {
        var documentId = Path.GetFileNameWithoutExtension(filePath);
        var records = new List<List<string>>();
        List<string> headers;

        using var reader = new StreamReader(filePath);
        using var csv = new CsvReader(reader, CultureInfo.InvariantCulture);

        // Read headers
        await csv.ReadAsync();
        csv.ReadHeader();
        // When no header record is read, headers stay empty and every data row then becomes an
        // empty list.
        headers = csv.HeaderRecord?.ToList() ?? [];

        // Read data rows
        while (await csv.ReadAsync())
        {
            // Fields are fetched by header name, so each row holds one entry per header in header
            // order, and null fields become empty strings.
            var row = headers.Select(h => csv.GetField(h) ?? string.Empty).ToList();
            records.Add(row);
        }

        var table = new DocumentTable
        {
            Title = documentId,
            Headers = headers,
            Rows = records
        };

        // Build RawText as tab-separated rows for keyword search
        var rawText = string.Join("\n",
            new[] { string.Join("\t", headers) }.Concat(
                records.Select(r => string.Join("\t", r))));

        return new ParsedDocumentContent
        {
            DocumentId = documentId,
            RawText = rawText,
            Tables = [table]
        };
    }
}
