/*
 * Serializes the orchestrator's own events and relayed agent events into one JSON-lines stream, by
 * default on standard output. Both kinds of event go through WriteLineAsync, which holds a
 * one-slot semaphore so that lines from concurrent steps never interleave, and flushes after each
 * line so a reader sees every event at once. OrchestratorEvent subclasses each fix their type
 * string; shared options make names camelCase and drop null properties.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dormetia.Orchestrator.Events;

/// <summary>
/// Writes the orchestrator's events, and the agents' events it relays, as JSON lines.
/// </summary>
public sealed class EventStream
{
    /// <summary>
    /// For example, WorkflowStepCompletedEvent with no error is written as
    /// {"type":"step_completed","stepId":…,"stepType":…,"success":…} with no errorMessage key.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly TextWriter _writer;
    /// <summary>
    /// An async lock is used rather than lock, because the writes inside are awaited.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public EventStream(TextWriter? writer = null)
    {
        _writer = writer ?? Console.Out;
    }

    /// <summary>
    /// Serializing with the runtime type writes the subclass's properties; serializing as
    /// OrchestratorEvent would write only type.
    /// </summary>
    public Task WriteAsync(OrchestratorEvent evt, CancellationToken ct = default) =>
        WriteLineAsync(JsonSerializer.Serialize(evt, evt.GetType(), Options), ct);

    /// <summary>
    /// An agent's event, marked with the step it belongs to.
    /// </summary>
    public Task RelayAsync(JsonObject agentEvent, string stepId, CancellationToken ct = default)
    {
        // The stepId key is added to the given object itself, replacing any stepId the agent sent;
        // AgentProcessHandle passes a clone, so its own copy stays unchanged.
        agentEvent["stepId"] = stepId;
        return WriteLineAsync(agentEvent.ToJsonString(), ct);
    }

    private async Task WriteLineAsync(string line, CancellationToken ct)
    {
        // Cancellation applies while waiting for the lock and while flushing; the line write
        // itself takes no token.
        await _lock.WaitAsync(ct);
        try
        {
            await _writer.WriteLineAsync(line);
            await _writer.FlushAsync(ct);
        }
        finally
        {
            _lock.Release();
        }
    }
}

public abstract class OrchestratorEvent
{
    /// <summary>
    /// Other properties keep the default order of 0, so -1 puts type first on every line.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public abstract string Type { get; }
}

public sealed class WorkflowStartedEvent : OrchestratorEvent
{
    public override string Type => "workflow_started";
    public string WorkflowId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int TotalSteps { get; init; }
    public string AutonomyLevel { get; init; } = string.Empty;
}

public sealed class WorkflowStepStartedEvent : OrchestratorEvent
{
    public override string Type => "step_started";
    public string StepId { get; init; } = string.Empty;
    public string StepType { get; init; } = string.Empty;
    public string? Agent { get; init; }
    public int StepIndex { get; init; }
    public int TotalSteps { get; init; }
}

public sealed class WorkflowStepCompletedEvent : OrchestratorEvent
{
    public override string Type => "step_completed";
    public string StepId { get; init; } = string.Empty;
    public string StepType { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class WorkflowCompletedEvent : OrchestratorEvent
{
    public override string Type => "workflow_completed";
    public string WorkflowId { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class WorkflowRewoundEvent : OrchestratorEvent
{
    public override string Type => "workflow_rewound";
    public string TargetStepId { get; init; } = string.Empty;
    /// <summary>
    /// Empty lists default to [] rather than null, so the key is always written.
    /// </summary>
    public IReadOnlyList<string> ClearedStepIds { get; init; } = [];
}

public sealed class CheckpointEvent : OrchestratorEvent
{
    public override string Type => "checkpoint";
    public string Id { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? Artifact { get; init; }
    public IReadOnlyList<string> RewindableStepIds { get; init; } = [];
}

public sealed class WaitingForInputEvent : OrchestratorEvent
{
    public override string Type => "waiting_for_input";
    public string StepId { get; init; } = string.Empty;
    public IReadOnlyList<string> RewindableStepIds { get; init; } = [];
    public bool IsRecovery { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class OrchestratorErrorEvent : OrchestratorEvent
{
    public override string Type => "orchestrator_error";
    public string Message { get; init; } = string.Empty;
    public bool Recoverable { get; init; }
}

public sealed class OrchestratorProgressEvent : OrchestratorEvent
{
    public override string Type => "orchestrator_progress";
    public string Message { get; init; } = string.Empty;
}
