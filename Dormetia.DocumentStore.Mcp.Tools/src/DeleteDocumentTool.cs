/*
 * Exposes document deletion as an MCP tool. The class is discovered through its tool-type
 * attribute and gets the store and logger by constructor injection. It turns the store's boolean
 * delete result, or any exception thrown, into a plain text reply for the calling client.
 */
using System.ComponentModel;
using Dormetia.DocumentStore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.DocumentStore.Mcp.Tools;

[McpServerToolType]
public class DeleteDocumentTool
{
    private readonly IDocumentStore _store;
    private readonly ILogger<DeleteDocumentTool> _logger;

    public DeleteDocumentTool(IDocumentStore store, ILogger<DeleteDocumentTool> logger)
    {
        _store  = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description("Delete a document from the solution's DocumentStore. " +
                 "Removes the raw file, parsed content, and embedding. " +
                 "This action is irreversible. Use list_documents to find the documentId first.")]
    public async Task<string> delete_document(
        [Description("The documentId as returned by list_documents or upload_document.")]
        string documentId)
    {
        // Blank or whitespace ids are rejected before the try block, so the store is never called
        // with an empty id.
        if (string.IsNullOrWhiteSpace(documentId))
            return "documentId is required.";

        try
        {
            var deleted = await _store.DeleteDocumentAsync(documentId);
            return deleted
                ? $"Document '{documentId}' deleted."
                : $"Document '{documentId}' not found.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "delete_document failed for {DocumentId}", documentId);
            return $"Error deleting document '{documentId}': {ex.Message}";
        }
    }
}
