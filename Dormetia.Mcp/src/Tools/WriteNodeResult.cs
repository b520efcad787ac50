/*
 * These are plain result records: WriteNodeResult reports success, the node id and, through
 * Renamed and OldId, an id change; EditNodeResult carries only success or an error; NodeContent
 * holds node text, with Format defaulting to dnaml.
 */
namespace Dormetia.Mcp.Tools;

public sealed record WriteNodeResult
{
    public bool Success { get; init; }
    public string NodeId { get; init; } = string.Empty;
    public bool Renamed { get; init; }
    public string? OldId { get; init; }
    public string? Error { get; init; }
}

public sealed record EditNodeResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}

public sealed record NodeContent
{
    public string Id { get; init; } = string.Empty;
    public string Format { get; init; } = "dnaml";
    public string Content { get; init; } = string.Empty;
}
