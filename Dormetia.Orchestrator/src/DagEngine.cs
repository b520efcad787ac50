/*
 * Declares checkpoint decision and outcome types, a rewind request holding a target step and
 * message, and a fixed-message rewind signal exception.
 */
using System;

namespace Dormetia.Orchestrator.Engine;

public enum CheckpointDecision { Approve, Reject }
/// <summary>
/// Both rewind fields default to null when omitted.
/// </summary>
public sealed record CheckpointOutcome(CheckpointDecision Decision, string? RewindTargetStepId = null, string? RewindMessage = null);

internal sealed record RewindRequest(string TargetStepId, string Message);
internal sealed class RewindSignalException : Exception
{
    public RewindSignalException() : base("Rewind signal") { }
}
