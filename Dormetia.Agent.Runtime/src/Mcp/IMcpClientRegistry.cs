using Dormetia.Agent.Runtime.LLM;

namespace Dormetia.Agent.Runtime.Mcp;

/// <summary>
/// The tools of the connected MCP servers, and calls routed to the server that owns each.
/// </summary>
public interface IMcpClientRegistry
{
    Task<IReadOnlyList<ToolDefinition>> GetToolSnapshotAsync(CancellationToken ct = default);
    Task<ToolCallResult> CallToolAsync(ToolCall toolCall, CancellationToken ct = default);
}
