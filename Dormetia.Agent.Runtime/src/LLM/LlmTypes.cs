using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// A language model that answers a prepared conversation, possibly with tool calls.
/// </summary>
public interface ILlmClient
{
    Task<LlmResponse> CompleteAsync(
        string systemPrompt,
        PreparedRequest request,
        IReadOnlyList<ToolDefinition> tools,
        CancellationToken ct = default);
}

/// <summary>
/// The messages of one model call, with what the provider needs beside them.
/// </summary>
public sealed class PreparedRequest
{
    public List<LlmMessage> Messages { get; init; } = [];
    /// <summary>Provider hints, e.g. system_cache_control for Anthropic.</summary>
    public IDictionary<string, object>? ProviderMetadata { get; init; }
    /// <summary>Responses API: the response this call continues.</summary>
    public string? PreviousResponseId { get; init; }
}

/// <summary>
/// One message of a conversation: user, assistant (possibly with tool calls) or tool result.
/// </summary>
public sealed record LlmMessage
{
    public string Role { get; init; } = "user";
    public string? Content { get; init; }
    public IReadOnlyList<ToolCall>? ToolCalls { get; init; }
    public string? ToolCallId { get; init; }
    /// <summary>Anthropic prompt caching: "ephemeral" marks a cache breakpoint.</summary>
    public string? CacheControl { get; init; }
}

public sealed record ToolCall
{
    public string Id { get; init; } = string.Empty;
    public string ToolName { get; init; } = string.Empty;
    /// <summary>An object, or a string holding the JSON of one.</summary>
    public JsonElement Arguments { get; init; }
}

public sealed record ToolCallResult
{
    public string ToolCallId { get; init; } = string.Empty;
    public string ToolName { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public bool IsError { get; init; }
}

public sealed class ToolDefinition
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public JsonElement InputSchema { get; init; }
}

public sealed class LlmResponse
{
    public string Content { get; init; } = string.Empty;
    public IReadOnlyList<ToolCall>? ToolCalls { get; init; }
    public string ModelUsed { get; init; } = string.Empty;
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public int CacheCreationTokens { get; init; }
    public int CacheReadTokens { get; init; }
    /// <summary>Responses API: the id later calls continue from.</summary>
    [JsonIgnore]
    public string? ResponseId { get; init; }
}

/// <summary>
/// Keeps a conversation's history for one session and turns it into the requests of a model.
/// </summary>
public interface IConversationManager
{
    string? ActiveSessionId { get; }
    Task<string> StartSessionAsync(string solutionName, CancellationToken ct = default);
    Task ResumeSessionAsync(string sessionId, CancellationToken ct = default);
    Task<PreparedRequest> PrepareRequestAsync(string userMessage, CancellationToken ct = default);
    Task<PreparedRequest> PrepareFollowUpAsync(LlmResponse previousResponse, IReadOnlyList<ToolCallResult> toolResults, CancellationToken ct = default);
    Task CommitResponseAsync(LlmResponse response, IReadOnlyList<ToolCallResult>? toolResults = null, CancellationToken ct = default);
    Task InjectHistoryAsync(IEnumerable<LlmMessage> messages, CancellationToken ct = default);
    Task EndSessionAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Persistence.SessionInfo>> ListSessionsAsync(string solutionName, CancellationToken ct = default);
}
