using Dormetia.Agent.Runtime.LLM;

namespace Dormetia.Agent.Runtime.Mcp;

/// <summary>
/// Maintains an in-memory snapshot of tools available across all connected MCP servers.
/// Refreshed lazily on first use; call <see cref="Invalidate"/> when servers signal changes.
/// </summary>
public sealed class McpToolCache(IReadOnlyList<StdioMcpClient> clients)
{
    private readonly IReadOnlyList<StdioMcpClient> _clients = clients;
    private IReadOnlyList<ToolDefinition>? _snapshot;

    /// <summary>Returns the current tool snapshot, fetching it if not yet cached.</summary>
    public async Task<IReadOnlyList<ToolDefinition>> GetSnapshotAsync(
        CancellationToken ct = default)
    {
        // A cached empty list is still returned as is; only null triggers a fetch.
        if (_snapshot is not null)
            return _snapshot;
        return _snapshot = await RefreshAsync(ct);
    }

    /// <summary>Forces a fresh fetch from all connected MCP servers.</summary>
    public async Task<IReadOnlyList<ToolDefinition>> RefreshAsync(CancellationToken ct = default)
    {
        var tools = new List<ToolDefinition>();

        // Clients that failed or were disposed are skipped; one ListToolsAsync failure aborts the
        // whole refresh and leaves the old snapshot.
        foreach (var client in _clients.Where(c => c.IsConnected))
        {
            var clientTools = await client.ListToolsAsync(ct);
            tools.AddRange(clientTools);
        }

        // Assigned here as well so an explicit RefreshAsync also updates what GetSnapshotAsync
        // returns.
        _snapshot = tools;
        return _snapshot;
    }

    /// <summary>Clears the cached snapshot; next <see cref="GetSnapshotAsync"/> will re-fetch.</summary>
    public void Invalidate() => _snapshot = null;
}
