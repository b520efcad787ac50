using System.Text.Json;

/// <summary>Raw deserialization target for messages received from the server.</summary>
internal sealed class IncomingMessage
{
    public required string Type { get; init; }
    public string? SessionId { get; init; }
    public string? Message { get; init; }
    public string? Content { get; init; }
    public string? SolutionName { get; init; }
    public string? SolutionPath { get; init; }
    public string? CheckpointId { get; init; }
    public string? Decision { get; init; }
    public List<HistoryItem>? History { get; init; }
}

internal sealed class HistoryItem
{
    public required string Role { get; init; }
    public required string Content { get; init; }
}

internal static class JsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
