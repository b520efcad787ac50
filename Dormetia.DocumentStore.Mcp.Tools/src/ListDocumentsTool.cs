/*
 * Exposes a listing of stored documents as an MCP tool that formats each document's metadata into
 * one text line. It returns a hint message when the store holds nothing, and the exception message
 * when listing throws.
 */
using System.ComponentModel;
using Dormetia.DocumentStore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.DocumentStore.Mcp.Tools;

[McpServerToolType]
public class ListDocumentsTool
{
    private readonly IDocumentStore _store;
    private readonly ILogger<ListDocumentsTool> _logger;

    public ListDocumentsTool(IDocumentStore store, ILogger<ListDocumentsTool> logger)
    {
        _store  = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description("List all documents in the solution's DocumentStore. " +
                 "Returns documentId, filename, type, size, and parse statistics for each document. " +
                 "Use this to discover which documents are available before calling read_document.")]
    public async Task<string> list_documents()
    {
        try
        {
            // ToList materialises the sequence once, so the count check and the line projection do
            // not enumerate the store's result twice.
            var docs = (await _store.ListDocumentsAsync()).ToList();

            if (docs.Count == 0)
                return "No documents in the DocumentStore. Use upload_document to add documents.";

            // Size is shown in kilobytes with one decimal, e.g. 1536 bytes gives 1.5 KB. Row and
            // table counts appear only when positive, and a failed parse is flagged on the line
            // rather than left out.
            var lines = docs.Select(d =>
                $"ID={d.DocumentId} | {d.FileName} | {d.FileType.ToUpper()} | {d.FileSizeBytes / 1024.0:F1} KB" +
                (d.RowCount > 0  ? $" | {d.RowCount} rows" : "") +
                (d.TableCount > 0 ? $" | {d.TableCount} tables" : "") +
                (!d.ParseSucceeded ? " | PARSE FAILED" : ""));

            return $"{docs.Count} document(s):\n\n" + string.Join("\n", lines);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "list_documents failed");
            return $"Error listing documents: {ex.Message}";
        }
    }
}
