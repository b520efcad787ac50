/*
 * Tracks a Responses API conversation as the id of the last response plus a buffer of the current
 * turn's messages. PrepareRequestAsync starts a turn with the user message, and
 * PrepareFollowUpAsync sends tool results against a given response id. CommitResponseAsync saves
 * that id after every response, and writes the buffered turn to the store once a response arrives
 * without tool results. Every call that touches the turn needs a started or resumed session.
 */
using Dormetia.Agent.Runtime.Persistence;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// Conversation for the Responses API: the server keeps the history, so a request carries only
/// the new message (or the tool results) and the id of the last response, which is kept as the
/// session's provider state; the messages are still stored for listing and reading.
/// </summary>
public sealed class OpenAiConversationManager : IConversationManager
{
    private readonly ISessionStore _store;
    private readonly string _agentId;
    private string? _lastResponseId;
    /// <summary>
    /// Messages of the current turn, from the user message through the tool exchanges, not yet
    /// written to the store.
    /// </summary>
    private List<LlmMessage> _pending = [];
    /// <summary>
    /// History to send before the first response of a session; StartSessionAsync and
    /// EndSessionAsync leave it in place.
    /// </summary>
    private List<LlmMessage> _injected = [];

    public OpenAiConversationManager(ISessionStore store, string agentId)
    {
        _store = store;
        _agentId = agentId;
    }

    public string? ActiveSessionId { get; private set; }

    public async Task<string> StartSessionAsync(string solutionName, CancellationToken ct = default)
    {
        // Agent id, the UTC time to the second, and the first six hex digits of a new GUID.
        var sessionId = $"{_agentId}-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..6]}";
        ActiveSessionId = sessionId;
        _lastResponseId = null;
        _pending = [];
        await _store.CreateSessionAsync(sessionId, solutionName, ct);
        return sessionId;
    }

    public async Task ResumeSessionAsync(string sessionId, CancellationToken ct = default)
    {
        ActiveSessionId = sessionId;
        // The stored provider state is the last response id, so a resumed session continues from
        // it.
        _lastResponseId = await _store.LoadProviderStateAsync<string>(sessionId, ct);
        _pending = [];
    }

    public Task<PreparedRequest> PrepareRequestAsync(string userMessage, CancellationToken ct = default)
    {
        EnsureSession();
        var user = new LlmMessage { Role = "user", Content = userMessage };
        _pending = [user];
        // History injected before the first response travels with the first request only.
        var messages = _lastResponseId is null ? [.. _injected, user] : new List<LlmMessage> { user };
        _injected = [];
        return Task.FromResult(new PreparedRequest { Messages = messages, PreviousResponseId = _lastResponseId });
    }

    public Task<PreparedRequest> PrepareFollowUpAsync(LlmResponse previousResponse, IReadOnlyList<ToolCallResult> toolResults, CancellationToken ct = default)
    {
        EnsureSession();
        var results = toolResults.Select(r => new LlmMessage { Role = "tool", Content = r.Content, ToolCallId = r.ToolCallId }).ToList();
        return Task.FromResult(new PreparedRequest { Messages = results, PreviousResponseId = previousResponse.ResponseId });
    }

    public async Task CommitResponseAsync(LlmResponse response, IReadOnlyList<ToolCallResult>? toolResults = null, CancellationToken ct = default)
    {
        EnsureSession();
        // A response without an id keeps the previous one, which is saved after every response,
        // whether or not it comes from a tool round.
        _lastResponseId = response.ResponseId ?? _lastResponseId;
        await _store.SaveProviderStateAsync(ActiveSessionId!, _lastResponseId, ct);
        // Example: a question, one tool round and an answer leave user, assistant with tool calls,
        // tool result and assistant in _pending, and all four are appended to the store in one
        // call.
        if (toolResults is { Count: > 0 })
        {
            _pending.Add(new LlmMessage { Role = "assistant", Content = response.Content, ToolCalls = response.ToolCalls });
            _pending.AddRange(toolResults.Select(r => new LlmMessage { Role = "tool", Content = r.Content, ToolCallId = r.ToolCallId }));
            return;
        }
        _pending.Add(new LlmMessage { Role = "assistant", Content = response.Content });
        await _store.AppendMessagesAsync(ActiveSessionId!, _pending, ct);
        await _store.UpdateLastActiveAsync(ActiveSessionId!, ct);
        _pending = [];
    }

    public Task InjectHistoryAsync(IEnumerable<LlmMessage> messages, CancellationToken ct = default)
    {
        // Newly injected messages go before those injected earlier.
        _injected = [.. messages, .. _injected];
        return Task.CompletedTask;
    }

    public Task EndSessionAsync(CancellationToken ct = default)
    {
        ActiveSessionId = null;
        _lastResponseId = null;
        _pending = [];
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SessionInfo>> ListSessionsAsync(string solutionName, CancellationToken ct = default)
        => _store.ListSessionsAsync(solutionName, ct);

    private void EnsureSession()
    {
        if (ActiveSessionId is null)
            throw new InvalidOperationException("No active session. Call StartSessionAsync or ResumeSessionAsync first.");
    }
}
