/*
 * Wraps an AnthropicConversationManager and passes every call through to it, changing only two
 * things. A request prepared without an active session first starts one under the default solution
 * name, and each prepared request is rebuilt without cache marks. History, persistence and
 * sessions therefore behave exactly as in the wrapped manager.
 */
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.Persistence;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// Conversation for chat-completions endpoints (Generic, OpenAI, Azure OpenAI): the history,
/// tool exchanges, persistence and summarization of the Anthropic manager, without its cache
/// markers, which these endpoints do not know. Without a started session the first message
/// starts one for the given solution.
/// </summary>
public sealed class GenericConversationManager : IConversationManager
{
    private readonly AnthropicConversationManager _inner;
    private readonly string _defaultSolutionName;

    public GenericConversationManager(ISessionStore store, SessionConfig config, ILlmClient llm, string agentId, string defaultSolutionName)
    {
        _inner = new AnthropicConversationManager(store, config, llm, agentId);
        _defaultSolutionName = defaultSolutionName;
    }

    public string? ActiveSessionId => _inner.ActiveSessionId;

    public Task<string> StartSessionAsync(string solutionName, CancellationToken ct = default) => _inner.StartSessionAsync(solutionName, ct);

    public Task ResumeSessionAsync(string sessionId, CancellationToken ct = default) => _inner.ResumeSessionAsync(sessionId, ct);

    public async Task<PreparedRequest> PrepareRequestAsync(string userMessage, CancellationToken ct = default)
    {
        // Only this first-message path starts a session; PrepareFollowUpAsync and the other calls
        // go to the inner manager as they are.
        if (_inner.ActiveSessionId is null)
            await _inner.StartSessionAsync(_defaultSolutionName, ct);
        return Plain(await _inner.PrepareRequestAsync(userMessage, ct));
    }

    public async Task<PreparedRequest> PrepareFollowUpAsync(LlmResponse previousResponse, IReadOnlyList<ToolCallResult> toolResults, CancellationToken ct = default)
        => Plain(await _inner.PrepareFollowUpAsync(previousResponse, toolResults, ct));

    public Task CommitResponseAsync(LlmResponse response, IReadOnlyList<ToolCallResult>? toolResults = null, CancellationToken ct = default)
        => _inner.CommitResponseAsync(response, toolResults, ct);

    public Task InjectHistoryAsync(IEnumerable<LlmMessage> messages, CancellationToken ct = default) => _inner.InjectHistoryAsync(messages, ct);

    public Task EndSessionAsync(CancellationToken ct = default) => _inner.EndSessionAsync(ct);

    public Task<IReadOnlyList<SessionInfo>> ListSessionsAsync(string solutionName, CancellationToken ct = default) => _inner.ListSessionsAsync(solutionName, ct);

    /// <summary>
    /// Messages with a mark are copied with CacheControl cleared, and the others are reused. The
    /// new request carries only Messages, so ProviderMetadata such as the system cache mark is not
    /// passed on.
    /// </summary>
    private static PreparedRequest Plain(PreparedRequest request) => new()
    {
        Messages = request.Messages.Select(m => m.CacheControl is null ? m : m with { CacheControl = null }).ToList()
    };
}
