/*
 * Exposes query-based document search as an MCP tool. It validates the query, asks the store for
 * up to topK results, and renders each hit with a percentage score and its metadata. The reply
 * ends with a pointer to read_document. Empty results and exceptions each produce their own text
 * reply instead of an error to the client.
 */
using System.ComponentModel;
using Dormetia.DocumentStore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.DocumentStore.Mcp.Tools;

[McpServerToolType]
public class SearchDocumentsTool
{
    private readonly IDocumentStore _store;
    private readonly ILogger<SearchDocumentsTool> _logger;

    public SearchDocumentsTool(IDocumentStore store, ILogger<SearchDocumentsTool> logger)
    {
        _store  = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description("Search documents in the solution's DocumentStore using natural language or keywords. " +
                 "Uses semantic search (embedding similarity) when an embedding provider is configured, " +
                 "otherwise falls back to keyword matching. " +
                 "Returns matching documents ranked by relevance score. " +
                 "When no embedding provider is configured and this tool is called, it still works via keyword matching — no error is returned.")]
    public async Task<string> search_documents(
        [Description("Natural language search query, e.g. 'Which documents describe the HR table schema?' or keywords like 'transformation mapping'.")]
        string query,
        [Description("Maximum number of results to return. Default: 5.")]
        int    topK = 5)
    {
        // Only the query is validated; topK is forwarded unchecked, so zero or negative values
        // reach the store as given.
        if (string.IsNullOrWhiteSpace(query))
            return "Please provide a search query.";

        try
        {
            // ToList materialises the results once, so Count and the loop share a single
            // enumeration.
            var results = (await _store.SearchDocumentsAsync(query, topK)).ToList();

            if (results.Count == 0)
                return $"No documents match '{query}'. Use list_documents to see all available documents.";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Found {results.Count} document(s) matching '{query}':");
            sb.AppendLine();

            foreach (var r in results)
            {
                // Score is multiplied by 100 and rounded to a whole number, e.g. 0.873 becomes
                // 87.3 and prints as 87.
                var score = (r.Score * 100).ToString("F0");
                // Page and table counts are appended only when positive; unlike the list tool, row
                // counts are not shown here.
                sb.AppendLine($"  [{score}%] ID={r.DocumentId} | {r.FileName} | {r.FileType.ToUpper()} | {r.FileSizeBytes / 1024.0:F1} KB" +
                              (r.PageCount  > 0 ? $" | {r.PageCount} pages"  : "") +
                              (r.TableCount > 0 ? $" | {r.TableCount} tables" : ""));
            }

            sb.AppendLine();
            sb.Append("Use read_document(documentId: '...') to read the content of a specific result.");

            return sb.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "search_documents failed for query={Query}", query);
            return $"Search failed: {ex.Message}";
        }
    }
}
