/*
 * Exposes reading a stored document as an MCP tool. It builds a text report with a header line, an
 * optional raw-text section and a block for each extracted table. A null result from the store
 * becomes a not-found message, and any exception is logged and returned as text rather than
 * propagated to the client.
 */
using System.ComponentModel;
using Dormetia.DocumentStore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.DocumentStore.Mcp.Tools;

[McpServerToolType]
public class ReadDocumentTool
{
    private readonly IDocumentStore _store;
    private readonly ILogger<ReadDocumentTool> _logger;

    public ReadDocumentTool(IDocumentStore store, ILogger<ReadDocumentTool> logger)
    {
        _store  = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description("Read the parsed text content of a document from the DocumentStore. " +
                 "Returns the full raw text and extracted tables. " +
                 "Use list_documents first to get valid documentIds.")]
    public async Task<string> read_document(
        [Description("The documentId as returned by list_documents or upload_document.")]
        string documentId,
        [Description("If true, returns only extracted tables and omits raw text. Default: false.")]
        bool   tablesOnly = false)
    {
        try
        {
            // The id goes to the store without a blank check, and a null return is the only
            // not-found signal handled here.
            var doc = await _store.ReadDocumentAsync(documentId);
            if (doc is null)
                return $"Document '{documentId}' not found. Use list_documents to see available documents.";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Document: {doc.DocumentId}");

            // tablesOnly suppresses only the text section; the table section below is written
            // either way, so with tablesOnly set and no tables the reply is just the header line.
            if (!tablesOnly && !string.IsNullOrWhiteSpace(doc.RawText))
            {
                sb.AppendLine();
                sb.AppendLine("--- TEXT ---");
                sb.AppendLine(doc.RawText);
            }

            if (doc.Tables.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"--- TABLES ({doc.Tables.Count}) ---");
                foreach (var table in doc.Tables)
                {
                    if (!string.IsNullOrWhiteSpace(table.Title))
                        sb.AppendLine($"Table: {table.Title}");
                    sb.AppendLine(string.Join(" | ", table.Headers));
                    // A fixed 40-dash rule separates the header row from the data rows regardless
                    // of column widths.
                    sb.AppendLine(new string('-', 40));
                    foreach (var row in table.Rows)
                        sb.AppendLine(string.Join(" | ", row));
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "read_document failed for {DocumentId}", documentId);
            return $"Error reading document '{documentId}': {ex.Message}";
        }
    }
}
