/*
 * Serializes each agent event to one camel-case JSON line and writes it to a shared writer, one
 * line at a time. Type is always written first and null properties are left out, so
 * StatusEvent.Completed("a") becomes {"type":"status","agent":"a","status":"completed"}.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dormetia.Agent.Runtime.Events;

/// <summary>
/// Writes events as JSON lines to standard output (or the given writer); logs go to stderr.
/// </summary>
public sealed class EventStream
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly TextWriter _writer;
    /// <summary>
    /// Allows one writer at a time, so lines from concurrent callers never interleave.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public EventStream(TextWriter? writer = null)
    {
        _writer = writer ?? Console.Out;
    }

    public async Task WriteAsync(AgentEvent evt, CancellationToken ct = default)
    {
        // Serializing with the runtime type writes the derived class's properties; serializing as
        // AgentEvent would write only type. This happens before the lock, so the lock covers just
        // the write.
        var line = JsonSerializer.Serialize(evt, evt.GetType(), Options);
        await _lock.WaitAsync(ct);
        // The try begins after the wait, so a cancelled wait throws without releasing a slot it
        // never took.
        try
        {
            await _writer.WriteLineAsync(line);
            // Flushing after each line passes every event on at once instead of leaving it in the
            // writer's buffer.
            await _writer.FlushAsync(ct);
        }
        finally
        {
            _lock.Release();
        }
    }
}

/// <summary>
/// An event of the agent; Type names it in the JSON line.
/// </summary>
public abstract class AgentEvent
{
    /// <summary>
    /// Order -1 places type ahead of the derived class's properties, which keep the default order
    /// 0.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public abstract string Type { get; }
}

public sealed class StatusEvent : AgentEvent
{
    public override string Type => "status";
    public string Agent { get; init; } = string.Empty;
    /// <summary>"running" or "completed".</summary>
    public string Status { get; init; } = string.Empty;
    public string? Message { get; init; }

    public static StatusEvent Running(string agent, string message) => new() { Agent = agent, Status = "running", Message = message };
    public static StatusEvent Completed(string agent) => new() { Agent = agent, Status = "completed" };
}

public sealed class ErrorEvent : AgentEvent
{
    public override string Type => "error";
    public string Agent { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public bool Recoverable { get; init; }
}

public sealed class ToolCallEvent : AgentEvent
{
    public override string Type => "tool_call";
    public string Agent { get; init; } = string.Empty;
    public string Tool { get; init; } = string.Empty;
    public JsonElement? Args { get; init; }
}

public sealed class ToolResultEvent : AgentEvent
{
    public override string Type => "tool_result";
    public string Agent { get; init; } = string.Empty;
    public string Tool { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
}

public sealed class DisplayEvent : AgentEvent
{
    public override string Type => "display";
    public string Agent { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string Format { get; init; } = "markdown";
    public string? Model { get; init; }
}

public sealed class PayloadEvent : AgentEvent
{
    public override string Type => "payload";
    public JsonElement? Data { get; init; }
}

public sealed class ProgressEvent : AgentEvent
{
    public override string Type => "progress";
    public string Agent { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// The answer to a session request: the active session, or the sessions of a solution.
/// </summary>
public sealed class SessionEvent : AgentEvent
{
    public override string Type => "session";
    public string Action { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public IReadOnlyList<Persistence.SessionInfo>? Sessions { get; init; }
}
