/*
 * Keeps one session's conversation in memory, builds the message lists sent to the LLM client, and
 * writes finished turns to the session store. A turn starts with PrepareRequestAsync, which may
 * first shrink history by summarizing it and then records the user message as pending. While the
 * model asks for tools, CommitResponseAsync with tool results buffers the assistant and tool
 * messages, and PrepareFollowUpAsync replays history, the pending user message and that buffer. A
 * commit without tool results moves the whole turn into history and the store. Every turn method
 * needs a session from StartSessionAsync or ResumeSessionAsync, and EndSessionAsync clears it.
 */
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.Persistence;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// Conversation manager for Anthropic with ephemeral prompt caching.
///
/// Each request carries ProviderMetadata["system_cache_control"] = "ephemeral".
///
/// The last message of the committed history is marked with cache_control,
/// while the current in-flight exchange stays non-cached so tool results
/// remain intact.
/// </summary>
public sealed class AnthropicConversationManager : IConversationManager
{
    // Metadata key that signals the system block should be cached.
    private static readonly IDictionary<string, object> _systemCacheMeta =
        new Dictionary<string, object> { ["system_cache_control"] = "ephemeral" };

    private readonly ISessionStore _store;
    private readonly SessionConfig _config;
    private readonly ILlmClient _llm;
    private readonly string _agentId;

    private string? _activeSessionId;
    private List<LlmMessage> _history = new();
    private string? _pendingUserMessage;
    private List<LlmMessage> _pendingExchange = new();

    public string? ActiveSessionId => _activeSessionId;

    public AnthropicConversationManager(
        ISessionStore store,
        SessionConfig config,
        ILlmClient llm,
        string agentId)
    {
        _store   = store;
        _config  = config;
        _llm     = llm;
        _agentId = agentId;
    }

    public async Task<string> StartSessionAsync(string solutionName, CancellationToken ct = default)
    {
        // The id joins the agent id, a UTC timestamp to the second and the first six hex
        // characters of a GUID, so two sessions started in the same second still get different
        // ids.
        var suffix    = Guid.NewGuid().ToString("N")[..6];
        var sessionId = $"{_agentId}-{DateTime.UtcNow:yyyyMMddHHmmss}-{suffix}";
        _activeSessionId = sessionId;
        // Pending state is cleared as well, so an unfinished tool exchange from an earlier session
        // cannot leak into the new one.
        _history = [];
        _pendingUserMessage = null;
        _pendingExchange = [];
        await _store.CreateSessionAsync(sessionId, solutionName, ct);
        return sessionId;
    }

    public async Task ResumeSessionAsync(string sessionId, CancellationToken ct = default)
    {
        _activeSessionId = sessionId;
        // The store only ever receives completed turns from CommitResponseAsync, so a resumed
        // history holds no half-finished tool exchange.
        var messages     = await _store.LoadMessagesAsync(sessionId, ct);
        _history         = messages.ToList();
        _pendingUserMessage = null;
        _pendingExchange = [];
    }

    public async Task<PreparedRequest> PrepareRequestAsync(
        string userMessage, CancellationToken ct = default)
    {
        EnsureSession();
        // Summarizing runs before the new user message is recorded, so only committed history is
        // compressed and the summary call never sees the current question.
        await SummarizeIfNeededAsync(ct);

        // Starting a new turn drops any buffered tool exchange left over from a turn that was
        // never committed.
        _pendingUserMessage = userMessage;
        _pendingExchange    = [];

        // The cache marker goes on a copy of the last committed message, so _history itself never
        // carries CacheControl.
        var messages = BuildCachedHistory();
        messages.Add(new LlmMessage { Role = "user", Content = userMessage });

        return new PreparedRequest
        {
            Messages         = messages,
            ProviderMetadata = _systemCacheMeta,
        };
    }

    // Follow-up: same prepared context, no new user message.
    public Task<PreparedRequest> PrepareFollowUpAsync(
        LlmResponse previousResponse,
        IReadOnlyList<ToolCallResult> toolResults,
        CancellationToken ct = default)
    {
        EnsureSession();

        // The previousResponse and toolResults arguments are not read here; the follow-up depends
        // on CommitResponseAsync having already buffered the assistant and tool messages.
        var messages = BuildCachedHistory();

        // Order is history, then the user message, then each assistant call followed by its tool
        // results, so every tool result comes after the call it answers.
        if (_pendingUserMessage is not null)
            messages.Add(new LlmMessage { Role = "user", Content = _pendingUserMessage });

        messages.AddRange(_pendingExchange);

        return Task.FromResult(new PreparedRequest
        {
            Messages         = messages,
            ProviderMetadata = _systemCacheMeta,
        });
    }

    public async Task CommitResponseAsync(
        LlmResponse response,
        IReadOnlyList<ToolCallResult>? toolResults = null,
        CancellationToken ct = default)
    {
        EnsureSession();

        // Tool results mean the turn is still open: the assistant message keeps its ToolCalls and
        // each result becomes a tool message keyed by ToolCallId, buffered but not persisted.
        if (toolResults is not null && toolResults.Count > 0)
        {
            _pendingExchange.Add(new LlmMessage
            {
                Role      = "assistant",
                Content   = response.Content ?? string.Empty,
                ToolCalls = response.ToolCalls,
            });
            foreach (var r in toolResults)
                _pendingExchange.Add(new LlmMessage { Role = "tool", Content = r.Content, ToolCallId = r.ToolCallId });
        }
        else
        {
            // A reply without tool results ends the turn: user message, buffered exchange and
            // final answer are committed together in chronological order.
            var committed = new List<LlmMessage>();
            if (_pendingUserMessage is not null)
                committed.Add(new LlmMessage { Role = "user", Content = _pendingUserMessage });
            committed.AddRange(_pendingExchange);
            committed.Add(new LlmMessage { Role = "assistant", Content = response.Content ?? string.Empty });

            _history.AddRange(committed);
            // All messages of the turn go to the store in one append, followed by a last-active
            // update.
            await _store.AppendMessagesAsync(_activeSessionId!, committed, ct);
            await _store.UpdateLastActiveAsync(_activeSessionId!, ct);

            _pendingUserMessage = null;
            _pendingExchange    = [];
        }
    }

    public Task InjectHistoryAsync(IEnumerable<LlmMessage> messages, CancellationToken ct = default)
    {
        // Injected messages go before the existing history, are not written to the store and count
        // toward the next summarization estimate.
        _history = [.. messages, .. _history];
        return Task.CompletedTask;
    }

    public async Task EndSessionAsync(CancellationToken ct = default)
    {
        // Only in-memory state is cleared; the store is not called.
        _activeSessionId    = null;
        _history            = [];
        _pendingUserMessage = null;
        _pendingExchange    = [];
        await Task.CompletedTask;
    }

    public Task<IReadOnlyList<SessionInfo>> ListSessionsAsync(
        string solutionName, CancellationToken ct = default)
        => _store.ListSessionsAsync(solutionName, ct);

    // Returns a copy of history where the last entry gains CacheControl = "ephemeral".
    private List<LlmMessage> BuildCachedHistory()
    {
        if (_history.Count == 0) return [];

        var copy = new List<LlmMessage>(_history.Count);
        for (int i = 0; i < _history.Count - 1; i++)
            copy.Add(_history[i]);

        copy.Add(_history[^1] with { CacheControl = "ephemeral" });
        return copy;
    }

    // -----------------------------------------------------------------------
    // Summarization
    // -----------------------------------------------------------------------

    private async Task SummarizeIfNeededAsync(CancellationToken ct)
    {
        // Example: with SummarizeAfterTokens 8000, summarizing starts above 8000 estimated tokens
        // and the kept tail may use up to 2000.
        if (EstimateTokens(_history) <= _config.SummarizeAfterTokens) return;

        var budget      = _config.SummarizeAfterTokens / 4;
        var toSummarize = new List<LlmMessage>();
        var toKeep      = new List<LlmMessage>();
        var keptTokens  = 0;
        var budgetSpent = false;

        // The walk runs from newest to oldest; once one message does not fit, budgetSpent sends
        // every older message to the summary, even small ones, so the kept part stays a contiguous
        // tail.
        for (int i = _history.Count - 1; i >= 0; i--)
        {
            var t = EstimateTokens([_history[i]]);
            if (!budgetSpent && keptTokens + t <= budget) { toKeep.Insert(0, _history[i]); keptTokens += t; }
            else { budgetSpent = true; toSummarize.Insert(0, _history[i]); }
        }

        // A tail that starts with tool messages would lose their assistant call, so those messages
        // move to the summary; appending keeps order because they follow everything already there.
        while (toKeep.Count > 0 && toKeep[0].Role == "tool")
        {
            toSummarize.Add(toKeep[0]);
            toKeep.RemoveAt(0);
        }

        // Nothing to summarize means the whole history fit in the budget.
        if (toSummarize.Count == 0) return;

        // Only user and assistant text goes into the transcript; tool messages, tool calls and
        // cache markers are dropped.
        var transcript = toSummarize
            .Where(m => m.Role is "user" or "assistant")
            .Select(m => new LlmMessage { Role = m.Role, Content = m.Content })
            .ToList();

        // The summary replaces history only in memory; the store keeps the full message list.
        var summaryResponse = await _llm.CompleteAsync(
            "Summarize the following conversation history concisely, preserving all " +
            "important facts, decisions, and outcomes. Output only the summary, no preamble.",
            new PreparedRequest { Messages = transcript },
            [],
            ct);

        // The summary is stored as an assistant message and put first. The kept tail never begins
        // with a tool message, so every kept tool result keeps its matching call.
        _history = [new LlmMessage { Role = "assistant", Content = "[Conversation summary]\n" + summaryResponse.Content }, .. toKeep];
    }

    /// <summary>
    /// Integer division plus a flat 4 per message: a 400-character message counts 104, an empty or
    /// null one counts 4.
    /// </summary>
    private static int EstimateTokens(IEnumerable<LlmMessage> messages)
        => messages.Sum(m => (m.Content?.Length ?? 0) / 4 + 4);

    private void EnsureSession()
    {
        // Every turn method calls this first, so they fail before any state changes when no
        // session is active.
        if (_activeSessionId is null)
            throw new InvalidOperationException("No active session. Call StartSessionAsync or ResumeSessionAsync first.");
    }
}
