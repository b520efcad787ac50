using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.LLM;

namespace Dormetia.Agent.Runtime.Mcp;

/// <summary>
/// Manages the lifecycle of all MCP server connections.
/// Fields and methods are private unless consumers need access.
/// </summary>
public sealed class McpClientRegistry(IReadOnlyList<McpServerConfig> serverConfigs) : IMcpClientRegistry, IAsyncDisposable
{
    private readonly IReadOnlyList<McpServerConfig> _serverConfigs = serverConfigs;

    private List<StdioMcpClient> _clients = [];
    private McpToolCache? _cache;

    /// <summary>Maps exact tool names and server-stripped names to their owning client.</summary>
    private Dictionary<string, StdioMcpClient> _toolIndex =
        new(StringComparer.OrdinalIgnoreCase);

    // -- Lifecycle ------------------------------------------------------------

    /// <summary>
    /// Connects to all enabled MCP servers.
    /// Each server gets a per-attempt timeout from config (default 15 s).
    /// Core servers must connect successfully; non-core servers are skipped with a warning.
    /// </summary>
    public async Task ConnectAllAsync(CancellationToken ct = default)
    {
        // Only stdio-transport configs become clients; any other transport is dropped here without
        // error, so it never appears in tools or routing.
        _clients = [.. _serverConfigs
            .Where(static s => s.Transport.Equals("stdio", StringComparison.OrdinalIgnoreCase))
            .Select(static s => new StdioMcpClient(s))];

        var coreErrors = new List<Exception>();
        var failedClients = new HashSet<StdioMcpClient>();

        foreach (var client in _clients)
        {
            // First match by exact, case-sensitive name; two configs sharing a name both resolve
            // to the first one's timeout and Core flag.
            var config = _serverConfigs.First(s => s.Name == client.ServerName);
            // Zero or negative timeouts fall back to 15 seconds, so a server can never wait
            // indefinitely for its handshake.
            var timeoutSec = config.ConnectTimeoutSeconds > 0
                ? config.ConnectTimeoutSeconds
                : 15;

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
            // Linking lets either the caller's token or the per-server timeout cancel the connect
            // attempt.
            using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            try
            {
                await client.ConnectAsync(linkedCts.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // caller requested cancellation — propagate cleanly
            }
            catch (Exception ex)
            {
                // Reaching this branch with a cancellation means the timeout fired, since caller
                // cancellation was rethrown above.
                var reason = ex is OperationCanceledException
                    ? $"Initialization timed out after {timeoutSec}s"
                    : ex.Message;

                Console.Error.WriteLine(
                    $"[McpClientRegistry] Failed to connect to '{client.ServerName}': {reason}");
                failedClients.Add(client);

                // Core failures are collected rather than thrown at once so every server is
                // attempted and all required failures are reported together.
                if (config.Core)
                    coreErrors.Add(new InvalidOperationException(
                        $"Could not connect to MCP server '{client.ServerName}': {reason}", ex));
                else
                    Console.Error.WriteLine(
                        $"[McpClientRegistry] '{client.ServerName}' is non-core — continuing without it.");
            }
        }

        // No cache is built when a core server fails, so EnsureConnected keeps rejecting calls
        // until a later ConnectAllAsync succeeds.
        if (coreErrors.Count > 0)
            throw new AggregateException(
                "One or more required MCP server connections failed.", coreErrors);

        // Cache only contains clients that connected successfully
        _cache = new McpToolCache([.. _clients.Where(c => !failedClients.Contains(c))]);
    }

    /// <summary>
    /// Returns a flat list of all tools from all connected MCP servers.
    /// Lazily fetches tool lists on the first call; subsequent calls return the cache.
    /// </summary>
    public async Task<IReadOnlyList<ToolDefinition>> GetToolSnapshotAsync(
        CancellationToken ct = default)
    {
        // Throws until ConnectAllAsync has completed without a core failure.
        EnsureConnected();
        var tools = await _cache!.GetSnapshotAsync(ct);
        // The index is rebuilt on every call, so routing by plain name works only after at least
        // one snapshot has been taken.
        BuildToolIndex(tools);
        return tools;
    }

    /// <summary>Calls a tool on the appropriate MCP server, routing by prefixed tool name.</summary>
    public async Task<ToolCallResult> CallToolAsync(
        ToolCall toolCall,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // Plain names are mapped back to their prefixed form; a name resolved through the prefix
        // fallback keeps its prefix.
        var (client, strippedName) = FindClient(toolCall.ToolName);

        if (client is null)
            throw new InvalidOperationException(
                $"No MCP server found for tool '{toolCall.ToolName}'");

        // The record copy is made only when the name changed, leaving the caller's ToolCall
        // untouched.
        var strippedCall = toolCall.ToolName != strippedName
            ? toolCall with { ToolName = strippedName }
            : toolCall;

        // The client strips its own prefix again before sending, so passing the prefixed name is
        // expected.
        return await client.CallToolAsync(strippedCall, ct);
    }

    // -- IAsyncDisposable -----------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        foreach (var c in _clients)
            await c.DisposeAsync();

        // Clearing means later calls find no client; the cache is left set, so EnsureConnected
        // still passes after disposal.
        _clients.Clear();
        _toolIndex.Clear();
    }

    // -- Helpers --------------------------------------------------------------

    /// <summary>
    /// Builds a lookup from every possible tool name form → owning client.
    /// Stores both the prefixed form ("server__tool") and the stripped form ("tool")
    /// so that whichever name the LLM returns can be resolved in O(1).
    /// </summary>
    private void BuildToolIndex(IReadOnlyList<ToolDefinition> tools)
    {
        // A fresh dictionary replaces the old one instead of clearing it, so a lookup running in
        // parallel keeps its previous complete index.
        _toolIndex = new Dictionary<string, StdioMcpClient>(StringComparer.OrdinalIgnoreCase);

        foreach (var tool in tools)
        {
            // Find owning client by prefix
            StdioMcpClient? owner = null;
            // First match wins; with servers "a" and "a__b", the tool "a__b__x" is owned by
            // whichever client comes first in config order.
            foreach (var client in _clients)
            {
                if (tool.Name.StartsWith(client.ServerName + "__", StringComparison.OrdinalIgnoreCase))
                {
                    owner = client;
                    break;
                }
            }
            // Tools whose name carries no known server prefix are left out of the index and cannot
            // be routed by plain name.
            if (owner is null) continue;

            // Store prefixed form
            _toolIndex[tool.Name] = owner;

            // Store stripped form (first prefix segment only — server names won't contain '__')
            var sepIdx = tool.Name.IndexOf("__", StringComparison.Ordinal);
            // The split is at the first "__", so "srv__do__it" is also reachable as "do__it".
            if (sepIdx >= 0)
            {
                var stripped = tool.Name[(sepIdx + 2)..];
                // Only add if not already taken by another server (first-wins)
                _ = _toolIndex.TryAdd(stripped, owner);
            }
        }
    }

    /// <summary>
    /// Resolves a tool name (prefixed or plain) to its owning client and the
    /// prefixed tool name (a plain name is mapped back to its prefixed form when known).
    /// </summary>
    private (StdioMcpClient? Client, string Name) FindClient(string toolName)
    {
        // The comparer is case-insensitive, so "SRV__Tool" and "srv__tool" resolve to the same
        // client.
        if (_toolIndex.TryGetValue(toolName, out var client))
        {
            // Example: plain "search" owned by "web" is searched for a key ending "__search" that
            // maps to the same client, giving "web__search".
            var name = toolName.Contains("__")
                ? toolName
                : (_toolIndex.Keys.FirstOrDefault(k =>
                        k.Contains("__") &&
                        k.EndsWith("__" + toolName, StringComparison.OrdinalIgnoreCase) &&
                        ReferenceEquals(_toolIndex[k], client)) ?? toolName);
            return (client, name);
        }

        // Fallback for names not in the index, such as before any snapshot has been taken; it
        // matches on prefix only, without checking the tool exists.
        foreach (var c in _clients)
        {
            if (toolName.StartsWith(c.ServerName + "__", StringComparison.OrdinalIgnoreCase))
                return (c, toolName);
        }

        // A null client tells CallToolAsync to throw with the original name.
        return (null, toolName);
    }

    private void EnsureConnected()
    {
        if (_cache is null)
            throw new InvalidOperationException("MCP registry not connected. Call ConnectAllAsync first.");
    }
}
