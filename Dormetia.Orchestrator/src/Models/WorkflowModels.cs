using System.Text.Json;

namespace Dormetia.Orchestrator.Models;

/// <summary>
/// A workflow as its JSON file under workflows/ describes it.
/// </summary>
public sealed class WorkflowDefinition
{
    public string WorkflowId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>The workflow's goal, given to every agent step.</summary>
    public string? Intent { get; set; }
    public List<WorkflowStep> Steps { get; set; } = [];
}

/// <summary>
/// One step: agent (Mode chat or auto), debate, extract, checkpoint or condition.
/// </summary>
public sealed class WorkflowStep
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = "agent";
    /// <summary>For agent steps: "chat" waits for the user between turns, anything else runs on its own.</summary>
    public string? Mode { get; set; }
    public string? Agent { get; set; }
    /// <summary>For debate steps: the two agents.</summary>
    public List<string>? Agents { get; set; }
    public string? Description { get; set; }
    public string? Instruction { get; set; }
    /// <summary>The step whose output opens this one.</summary>
    public string? InputFrom { get; set; }
    /// <summary>none, display, tool-calls, tool-calls-with-results or all.</summary>
    public string? InputHistory { get; set; }
    public string? OutputTemplate { get; set; }
    public List<string>? ShowArtifactsFrom { get; set; }
    /// <summary>Seconds one agent turn may take.</summary>
    public int Timeout { get; set; } = 600;
    public int Rounds { get; set; }
    /// <summary>For condition steps: the expression ConditionEvaluator evaluates.</summary>
    public string? Check { get; set; }
    public string? OnTrue { get; set; }
    public string? OnFalse { get; set; }
    public int MaxIterations { get; set; } = 3;
    public string? OnMaxIterations { get; set; }
    /// <summary>For checkpoint steps: where a rejection goes back to.</summary>
    public string? RejectGoTo { get; set; }
}

/// <summary>
/// What a step produced.
/// </summary>
public sealed class StepResult
{
    public string StepId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>The agent's last displayed answer.</summary>
    public string? Display { get; set; }
    public JsonElement? Payload { get; set; }
    public List<ToolEvent>? ToolEvents { get; set; }
}

/// <summary>
/// A tool call an agent made during a step, with its result.
/// </summary>
public sealed class ToolEvent
{
    public int Sequence { get; set; }
    public string ToolName { get; set; } = string.Empty;
    public string? Input { get; set; }
    public string? Output { get; set; }
}
