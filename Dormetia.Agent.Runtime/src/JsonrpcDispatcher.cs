/*
 * Reads newline-delimited JSON from a text reader, turns each line into an IncomingMessage, and
 * routes it by its Type string to either the tool loop or the conversation manager. Replies never
 * go back to the caller; they are written as session or error events to the EventStream. Chat,
 * history and checkpoint messages get a session on demand, so they may arrive without a prior
 * start_session. A failure on one line becomes a recoverable ErrorEvent and reading goes on with
 * the next line.
 */
using System.Text.Json;
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.Events;
using Dormetia.Agent.Runtime.LLM;
using Dormetia.Agent.Runtime.ToolLoop;

/// <summary>Raw deserialization target for messages received from the server.</summary>
internal sealed class IncomingMessage
{
    /// <summary>
    /// Selects the branch in HandleAsync; an unrecognised value throws there, and RunAsync reports
    /// it as an error event.
    /// </summary>
    public required string Type { get; init; }
    public string? SessionId { get; init; }
    public string? Message { get; init; }
    public string? Content { get; init; }
    public string? SolutionName { get; init; }
    public string? SolutionPath { get; init; }
    public string? CheckpointId { get; init; }
    public string? Decision { get; init; }
    /// <summary>
    /// Read only by "history" messages; a null list is treated as empty.
    /// </summary>
    public List<HistoryItem>? History { get; init; }
}

internal sealed class HistoryItem
{
    public required string Role { get; init; }
    public required string Content { get; init; }
}

internal static class JsonOptions
{
    /// <summary>
    /// Case-insensitive matching lets both "sessionId" and "SessionId" bind on read.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

/// <summary>
/// Reads the server's messages as JSON lines from stdin and drives the runtime; everything the
/// agent says goes out as events on the EventStream.
/// </summary>
internal sealed class JsonrpcDispatcher
{
    private readonly ToolUseLoop _loop;
    private readonly IConversationManager _conversation;
    private readonly AgentConfig _config;
    private readonly EventStream _events;

    public JsonrpcDispatcher(ToolUseLoop loop, IConversationManager conversation,
        AgentConfig config, EventStream events)
    {
        _loop = loop;
        _conversation = conversation;
        _config = config;
        _events = events;
    }

    public async Task RunAsync(TextReader input, CancellationToken ct)
    {
        string? line;
        // A null from ReadLineAsync means end of input and ends the loop normally; blank lines are
        // skipped without any event.
        while ((line = await input.ReadLineAsync(ct)) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                // The JSON literal null deserializes to null and is turned into an exception, so
                // it is reported like any other bad line; a missing "type" fails deserialization
                // because Type is required.
                var message = JsonSerializer.Deserialize<IncomingMessage>(line, JsonOptions.Default)
                              ?? throw new InvalidDataException("Empty message.");
                await HandleAsync(message, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter lets OperationCanceledException escape only when this token was
                // cancelled, so shutdown stops the loop while other cancellations are still
                // reported.
                await _events.WriteAsync(new ErrorEvent { Agent = _config.AgentId, Message = ex.Message, Recoverable = true }, ct);
            }
        }
    }

    private async Task HandleAsync(IncomingMessage message, CancellationToken ct)
    {
        switch (message.Type)
        {
            case "message":
                await EnsureSessionAsync(message, ct);
                // A missing text runs the loop with an empty string instead of failing.
                await _loop.RunAsync(message.Message ?? string.Empty, _config, ct);
                break;
            case "protocol":
                // Only stores the protocol text in the loop; no session is needed and no event is
                // emitted.
                _loop.SetStepProtocol(message.Content);
                break;
            case "start_session":
                await _conversation.StartSessionAsync(SolutionOf(message), ct);
                await SessionEventAsync("started", ct);
                break;
            case "resume_session":
                // An explicit resume needs sessionId and fails rather than starting a new session
                // as EnsureSessionAsync would.
                await _conversation.ResumeSessionAsync(message.SessionId ?? throw new InvalidDataException("sessionId is required."), ct);
                await SessionEventAsync("resumed", ct);
                break;
            case "list_sessions":
                await _events.WriteAsync(new SessionEvent
                {
                    Action = "list", SessionId = _conversation.ActiveSessionId,
                    Sessions = await _conversation.ListSessionsAsync(SolutionOf(message), ct)
                }, ct);
                break;
            case "end_session":
                await _conversation.EndSessionAsync(ct);
                await SessionEventAsync("ended", ct);
                break;
            case "history":
                await EnsureSessionAsync(message, ct);
                await _conversation.InjectHistoryAsync((message.History ?? []).Select(h =>
                    new LlmMessage { Role = h.Role, Content = h.Content }), ct);
                break;
            case "checkpoint":
                await EnsureSessionAsync(message, ct);
                // With id 7, decision "approve" and no message the text is "Checkpoint 7: approve.
                // ", and TrimEnd removes the trailing space and period to give "Checkpoint 7:
                // approve".
                await _loop.RunAsync($"Checkpoint {message.CheckpointId}: {message.Decision}. {message.Message}".TrimEnd(' ', '.'), _config, ct);
                break;
            default:
                throw new InvalidDataException($"Unknown message type '{message.Type}'.");
        }
    }

    private async Task EnsureSessionAsync(IncomingMessage message, CancellationToken ct)
    {
        // An already active session is kept even if the message names a different sessionId.
        if (_conversation.ActiveSessionId is null)
        {
            if (!string.IsNullOrEmpty(message.SessionId))
                await _conversation.ResumeSessionAsync(message.SessionId, ct);
            else
                await _conversation.StartSessionAsync(SolutionOf(message), ct);
        }
    }

    /// <summary>
    /// Only null falls through, so an empty SolutionName is used as given rather than replaced by
    /// the environment value or "default".
    /// </summary>
    private static string SolutionOf(IncomingMessage message) =>
        message.SolutionName ?? Environment.GetEnvironmentVariable("DORMETIA_SOLUTION_NAME") ?? "default";

    private Task SessionEventAsync(string action, CancellationToken ct) =>
        _events.WriteAsync(new SessionEvent { Action = action, SessionId = _conversation.ActiveSessionId }, ct);
}
