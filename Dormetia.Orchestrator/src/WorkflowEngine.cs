/*
 * Runs a workflow definition's steps from index 0 in list order, follows condition jumps and
 * rewinds, and reports every transition as an event on the shared stream. ExecuteAsync is the only
 * driver. Chat, Feedback, RequestRewind and RequestAbort are called from outside and reach it only
 * through shared state: a pending chat TaskCompletionSource, checkpoint TaskCompletionSources
 * keyed by id, a pending rewind request, and the interrupt source of whichever agent send or wait
 * is active. Step results are stored by step id and feed later prompts, condition checks,
 * checkpoint artifacts and the list of rewind targets. A rewind arrives either as a
 * RewindSignalException or as a cancellation seen while a rewind is pending; both clear results
 * from the target onward and restart the inner loop there.
 */
using System.Text;
using Dormetia.Orchestrator.Events;
using Dormetia.Orchestrator.Models;
using Dormetia.Orchestrator.Process;

namespace Dormetia.Orchestrator.Engine;

/// <summary>
/// Step-by-step workflow runner. One instance per workflow run.
/// Iterates the definition's steps in order, manages agent processes
/// via AgentProcessManager, waits for human checkpoints, and emits events
/// to the shared EventStream.
///
/// Chat interface:
///   engine.Chat(message)           — user message (chat step or continue-blocked auto-step)
///   engine.Feedback(checkpointId, decision, message?) — approve/reject a checkpoint
///   engine.RequestRewind(targetStepId, message?)      — jump back to a step and re-run from there
///   engine.RequestAbort()          — stop the workflow
///
/// Step execution:
///   agent + mode=chat → chat-agent: one human turn until agent emits stepComplete
///   agent + mode absent/auto → auto-agent: one call, engine continues if stepComplete absent
///   debate            → multi-round discussion between two agents
///   extract           → one call with an optional extraction template
///   checkpoint        → emit CheckpointEvent, wait for Feedback()
///   condition         → evaluate predicate, jump to OnTrue/OnFalse
///   done (workflow)   → emit WorkflowCompletedEvent
///
/// Auto-mode contract: the engine sends CompletionProtocol to every agent step
/// before its instruction. The agent must emit {"stepComplete": true} when it has finished
/// its work. If it emits only output+toolCalls with no stepComplete, the engine
/// sends a continuation message. This repeats up to MaxContinuations times.
/// </summary>
public sealed class WorkflowEngine
{
    /// <summary>
    /// The definition is only read. Step order, ids, intent and workflow id all come from it, and
    /// FindStepIndex searches its Steps list.
    /// </summary>
    private readonly WorkflowDefinition _workflow;
    /// <summary>
    /// Compared against the literal "manual" to decide whether every agent step gets a confirmation
    /// checkpoint first. Any other value is passed through to the started event only.
    /// </summary>
    private readonly string _autonomyLevel;
    /// <summary>
    /// Agents are obtained per step through GetOrStartAsync, and a failed agent step stops its
    /// agent before the engine waits for recovery input.
    /// </summary>
    private readonly AgentProcessManager _processManager;
    /// <summary>
    /// Every lifecycle, progress, error, checkpoint and waiting event is written here. The terminal
    /// WorkflowCompletedEvent is written with CancellationToken.None so it still goes out after
    /// cancellation.
    /// </summary>
    private readonly EventStream _events;
    /// <summary>
    /// Handed to the first step that consumes nextStepMessage (agent, debate or extract).
    /// Checkpoint and condition steps leave it in place.
    /// </summary>
    private readonly string? _initialMessage;

    // Chat-interface state — one active instance at a time
    private TaskCompletionSource<string>? _pendingChatInput;
    /// <summary>
    /// Guards _pendingChatInput, so Chat and WaitForChatInputAsync never see a half-replaced
    /// source.
    /// </summary>
    private readonly object _chatLock = new();

    // Named checkpoint slots — supports parallel checkpoints, each addressed by id
    private readonly Dictionary<string, TaskCompletionSource<CheckpointOutcome>> _checkpoints = new();
    /// <summary>
    /// Guards the _checkpoints dictionary, which Feedback and Interrupt read from other threads
    /// while WaitForCheckpointAsync adds and removes entries.
    /// </summary>
    private readonly object _checkpointsLock = new();

    // Rewind / abort signaling
    private volatile RewindRequest? _pendingRewind;
    /// <summary>
    /// Holds the linked cancellation source of the agent send, chat wait or checkpoint wait that is
    /// currently running, or null between them. Interrupt cancels whatever it holds.
    /// </summary>
    private CancellationTokenSource? _interruptCts;
    private readonly object _interruptLock = new();

    /// <summary>
    /// Latest result per step id; a re-run overwrites it. Rewind removes entries from the target
    /// index onward. The condition evaluator, BuildInstruction, BuildArtifact and RewindableStepIds
    /// read it.
    /// </summary>
    private readonly Dictionary<string, StepResult> _results = new();

    // Injected into every agent step so the agent knows how to signal completion
    private const string CompletionProtocol =
        "\n---\n" +
        "## Workflow step completion\n" +
        "When your task for this step is complete, end your response with exactly this token on its own line — output nothing after it:\n" +
        "`{\"stepComplete\": true}`\n" +
        "---";

    /// <summary>
    /// Only stores its arguments. Nothing runs until ExecuteAsync is called.
    /// </summary>
    public WorkflowEngine(
        WorkflowDefinition workflow,
        string autonomyLevel,
        AgentProcessManager processManager,
        EventStream events,
        string? initialMessage = null)
    {
        _workflow = workflow;
        _autonomyLevel = autonomyLevel;
        _processManager = processManager;
        _events = events;
        _initialMessage = initialMessage;
    }

    // ----------------------------------------------------------------
    // Chat interface
    // ----------------------------------------------------------------

    /// <summary>
    /// Deliver a user message to the running engine.
    /// Routes to a waiting chat agent step, a blocked auto-step continuation prompt,
    /// or is silently dropped if no input was requested.
    /// </summary>
    public void Chat(string message)
    {
        // Completes only a wait that is currently registered. TrySetResult ignores a second
        // message for the same wait, and once the wait clears the slot in its finally block, later
        // messages are dropped.
        lock (_chatLock)
            _pendingChatInput?.TrySetResult(message);
    }

    /// <summary>
    /// Approve or reject the checkpoint identified by <paramref name="checkpointId"/>.
    /// Multiple checkpoints may be active in parallel; each is addressed independently.
    /// </summary>
    public void Feedback(string checkpointId, CheckpointDecision decision, string? message = null)
    {
        // An unknown or already finished checkpoint id finds nothing, so the call does nothing.
        TaskCompletionSource<CheckpointOutcome>? tcs;
        lock (_checkpointsLock)
            _checkpoints.TryGetValue(checkpointId, out tcs);
        // The optional message travels as RewindMessage. A checkpoint with RejectGoTo uses it as
        // the input for the step it jumps back to.
        tcs?.TrySetResult(new CheckpointOutcome(decision, RewindMessage: message));
    }

    /// <summary>
    /// Abort the current step immediately and re-run from <paramref name="targetStepId"/>.
    /// Any downstream step results are discarded.
    /// </summary>
    public void RequestRewind(string targetStepId, string? message = null)
    {
        // The request is stored before Interrupt runs so that, by the time the cancelled operation
        // throws, the catch filter in ExecuteAsync sees a non-null rewind and treats it as a
        // rewind rather than as cancellation.
        _pendingRewind = new RewindRequest(targetStepId, message);
        Interrupt();
    }

    /// <summary>
    /// Abort the current step and stop the workflow. The channel receives WorkflowCompletedEvent
    /// (Success=false) and then closes.
    /// </summary>
    public void RequestAbort()
    {
        // With no rewind pending, the cancellation caused by Interrupt fails the rewind catch
        // filter and reaches the plain OperationCanceledException handler, which reports "Workflow
        // cancelled." with Success=false.
        _pendingRewind = null;
        Interrupt();
    }

    // ----------------------------------------------------------------
    // Main loop
    // ----------------------------------------------------------------

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // TotalSteps is the length of the step list. Condition jumps and re-runs can execute more
        // steps than this.
        await _events.WriteAsync(new WorkflowStartedEvent
        {
            WorkflowId = _workflow.WorkflowId,
            DisplayName = _workflow.DisplayName,
            TotalSteps = _workflow.Steps.Count,
            AutonomyLevel = _autonomyLevel
        }, ct);

        var steps = _workflow.Steps;
        // Number of back-edges taken per condition step id. It is reset when a condition hits its
        // limit and cleared entirely on every rewind.
        var iterationCounts = new Dictionary<string, int>();
        // One-shot message for the next message-consuming step. A rewind message or a recovery
        // reply is also delivered through this variable.
        string? nextStepMessage = _initialMessage;
        // Index into steps. It persists across outer-loop passes so a rewind can restart at the
        // target index.
        int idx = 0;

        // Each pass runs the inner loop until the workflow finishes, aborts or is cancelled, or
        // until a rewind is caught. A caught rewind resets state and loops again.
        while (true)
        {
            // Cleared at the start of each pass so the rewind catch filter only reacts to requests
            // made during this pass.
            _pendingRewind = null;

            try
            {
                while (idx < steps.Count)
                {
                    // Workflow-level cancellation surfaces here between steps. Because ct is
                    // cancelled, the rewind filter fails and the run ends as "Workflow cancelled."
                    ct.ThrowIfCancellationRequested();

                    // Steps are addressed by index, so condition and rewind jumps simply reassign
                    // idx.
                    var step = steps[idx];

                    // manual autonomy: pause before every agent step for user confirmation
                    if (_autonomyLevel == "manual" && step.Type == "agent")
                    {
                        // The pre-step checkpoint is announced as its own step with id "pre-<step
                        // id>" and type checkpoint, ahead of the agent step's own started event.
                        await _events.WriteAsync(new WorkflowStepStartedEvent
                        {
                            StepId = $"pre-{step.Id}", StepType = "checkpoint", StepIndex = idx, TotalSteps = steps.Count
                        }, ct);

                        // Runs again whenever the agent step is re-entered, including re-runs
                        // after a failure or a rewind. rewindableStepIds lists only steps that
                        // already have results.
                        var preOutcome = await WaitForCheckpointAsync(
                            $"pre-{step.Id}",
                            description: $"About to run agent '{step.Agent}' for step '{step.Id}'. Proceed?",
                            artifact: null,
                            rewindableStepIds: RewindableStepIds(null), ct);

                        // Only an explicit Reject stops the run. Every other decision lets the
                        // agent step proceed.
                        if (preOutcome.Decision == CheckpointDecision.Reject)
                        {
                            await EmitWorkflowAborted($"Workflow aborted at pre-step checkpoint for '{step.Id}'.", ct);
                            return;
                        }
                    }

                    // Emitted for every step type, including checkpoints and conditions. Those
                    // types emit their completion event inside their own case.
                    await _events.WriteAsync(new WorkflowStepStartedEvent
                    {
                        StepId = step.Id, StepType = step.Type, Agent = step.Agent, StepIndex = idx, TotalSteps = steps.Count
                    }, ct);

                    // Assigned only by the two agent cases. The other cases emit their own
                    // completion event and continue, so they never reach the shared gate below the
                    // switch.
                    StepResult result;
                    // Each case ends in one of three ways: it continues with a new idx, it returns
                    // after aborting, or (agent steps only) it breaks to the shared completion
                    // gate.
                    switch (step.Type)
                    {
                        // This guarded case must stay ahead of the plain "agent" case, which takes
                        // every other mode, whether absent, auto or anything else.
                        case "agent" when step.Mode == "chat":
                        {
                            // The message is taken and cleared before the run, so it is delivered
                            // exactly once. A recovery re-run gets only the user's new reply.
                            var chatMessage = nextStepMessage;
                            nextStepMessage = null;
                            result = await RunChatAgentStepAsync(step, chatMessage, ct);
                            break;
                        }
                        case "agent":
                        {
                            // Same one-shot handoff as the chat case. The auto step merges the
                            // message into its built instruction instead of replacing the
                            // instruction with it.
                            var autoMessage = nextStepMessage;
                            nextStepMessage = null;
                            result = await RunAutoAgentStepAsync(step, autoMessage, ct);
                            break;
                        }

                        // Unlike agent steps, a failed debate does not pause for recovery input;
                        // it ends the workflow. An exception from a missing agents array reaches
                        // the general catch.
                        case "debate":
                        {
                            var initialMessage = nextStepMessage;
                            nextStepMessage = null;
                            result = await RunDebateStepAsync(step, initialMessage, ct);
                            // Stored before the completion event, so a later step's InputFrom or a
                            // checkpoint artifact can read the final debate text.
                            _results[step.Id] = result;
                            await _events.WriteAsync(new WorkflowStepCompletedEvent
                            {
                                StepId = step.Id, StepType = step.Type,
                                Success = result.Success, ErrorMessage = result.ErrorMessage
                            }, ct);
                            // result.ErrorMessage may be null. It becomes the completion event's
                            // error text unchanged.
                            if (!result.Success) { await EmitWorkflowAborted(result.ErrorMessage, ct); return; }
                            idx++;
                            continue;
                        }

                        // Like the debate case, an extract failure, such as a missing template
                        // file, aborts the workflow without a recovery prompt.
                        case "extract":
                        {
                            var extractMessage = nextStepMessage;
                            nextStepMessage = null;
                            result = await RunExtractStepAsync(step, extractMessage, ct);
                            _results[step.Id] = result;
                            await _events.WriteAsync(new WorkflowStepCompletedEvent
                            {
                                StepId = step.Id, StepType = step.Type,
                                Success = result.Success, ErrorMessage = result.ErrorMessage
                            }, ct);
                            if (!result.Success) { await EmitWorkflowAborted(result.ErrorMessage, ct); return; }
                            idx++;
                            continue;
                        }

                        case "checkpoint":
                        {
                            // The artifact concatenates the stored outputs of the steps listed in
                            // ShowArtifactsFrom, or is null when none of them has output.
                            var artifact = BuildArtifact(step);
                            var checkpointOutcome = await WaitForCheckpointAsync(
                                step.Id,
                                description: step.Description ?? step.Id,
                                artifact: artifact,
                                rewindableStepIds: RewindableStepIds(null), ct);

                            // The completion event goes out before the decision is acted on.
                            // Success mirrors approval, so a rejection is reported as a failed
                            // step even when it leads to a rewind.
                            await _events.WriteAsync(new WorkflowStepCompletedEvent
                            {
                                StepId = step.Id, StepType = step.Type,
                                Success = checkpointOutcome.Decision == CheckpointDecision.Approve
                            }, ct);

                            // A rejection with RejectGoTo becomes a rewind, and the reviewer's
                            // message becomes the input of the target step. Without RejectGoTo the
                            // whole workflow ends as rejected.
                            if (checkpointOutcome.Decision == CheckpointDecision.Reject)
                            {
                                if (step.RejectGoTo is not null)
                                {
                                    // Set directly and thrown, not passed through Interrupt. The
                                    // RewindSignalException catch below does not depend on the
                                    // rewind filter.
                                    _pendingRewind = new RewindRequest(step.RejectGoTo, checkpointOutcome.RewindMessage);
                                    throw new RewindSignalException();
                                }
                                await EmitWorkflowAborted($"Workflow rejected at checkpoint '{step.Id}'.", ct);
                                return;
                            }
                            // Any decision other than Reject counts as approval and advances to
                            // the next step in list order.
                            idx++;
                            continue;
                        }

                        case "condition":
                        {
                            // The evaluator reads all stored step results. Any exception it throws
                            // is fatal to the workflow and is not offered for recovery.
                            bool condResult = false;
                            try { condResult = ConditionEvaluator.Evaluate(step.Check, _results); }
                            catch (Exception ex)
                            {
                                await _events.WriteAsync(new OrchestratorErrorEvent
                                {
                                    Message = $"Condition '{step.Id}' evaluation failed: {ex.Message}",
                                    Recoverable = false
                                }, ct);
                                await EmitWorkflowAborted(ex.Message, ct);
                                return;
                            }

                            // Example: with OnTrue "deploy" and OnFalse "implement", a false
                            // result jumps back to "implement". The false branch is the one
                            // counted as a back-edge below.
                            var targetId = condResult ? step.OnTrue : step.OnFalse;
                            await _events.WriteAsync(new WorkflowStepCompletedEvent
                            {
                                StepId = step.Id, StepType = step.Type, Success = true
                            }, ct);

                            // With no target for the chosen branch, execution falls through to the
                            // next listed step and no iteration is counted.
                            if (targetId is null) { idx++; continue; }

                            // iteration guard on back-edge taken
                            if (!condResult)
                            {
                                // Example with MaxIterations 3: the first false stores 1, the
                                // second stores 2, and the third computes 3 ≥ 3 and triggers the
                                // limit. Only two back-edges are actually taken. A MaxIterations
                                // of 0 or 1 triggers on the first false.
                                int iterations = iterationCounts.TryGetValue(step.Id, out var count) ? count + 1 : 1;
                                if (iterations >= step.MaxIterations)
                                {
                                    if (!string.IsNullOrWhiteSpace(step.OnMaxIterations))
                                    {
                                        // Hard-coded exit: jump to the configured termination step
                                        // without pausing or involving the LLM.
                                        var fallbackIdx = FindStepIndex(step.OnMaxIterations);
                                        // An unresolvable OnMaxIterations target aborts the
                                        // workflow instead of falling back to user input.
                                        if (fallbackIdx < 0)
                                        {
                                            await EmitWorkflowAborted(
                                                $"Condition '{step.Id}' onMaxIterations references unknown step '{step.OnMaxIterations}'.", ct);
                                            return;
                                        }

                                        await _events.WriteAsync(new OrchestratorProgressEvent
                                        {
                                            Message = $"Condition '{step.Id}' exceeded maxIterations ({step.MaxIterations}) — jumping to '{step.OnMaxIterations}'."
                                        }, ct);

                                        // The counter is reset so the loop gets a full budget
                                        // again if execution reaches this condition later.
                                        iterationCounts[step.Id] = 0;
                                        idx = fallbackIdx;
                                        continue;
                                    }

                                    // No automated fallback — pause and present the user with recovery options.
                                    await _events.WriteAsync(new OrchestratorErrorEvent
                                    {
                                        Message = $"Condition '{step.Id}' exceeded maxIterations ({step.MaxIterations}). Waiting for user input — provide guidance, rewind to a previous step, or abort.",
                                        Recoverable = true
                                    }, ct);

                                    // The condition's own id is added to the rewind list even
                                    // though conditions store no result, so the user can target
                                    // it.
                                    var recoverableIds = RewindableStepIds(step.Id);
                                    var waiting = new WaitingForInputEvent
                                    {
                                        StepId = step.Id,
                                        RewindableStepIds = recoverableIds,
                                        IsRecovery = true,
                                        ErrorMessage = $"The implementation/test loop did not converge after {step.MaxIterations} iterations. " +
                                                       "Please provide additional guidance for the developer, rewind to an earlier step, or abort."
                                    };

                                    // The reply is "__skip__", guidance text, or the interruption
                                    // caused by a rewind or abort request made from the recovery
                                    // prompt.
                                    nextStepMessage = await WaitForChatInputAsync(waiting, ct);

                                    // The counter is reset whatever the reply, so guidance buys
                                    // another full MaxIterations budget.
                                    iterationCounts[step.Id] = 0;

                                    // "__skip__" is a literal sentinel reply from the client. It
                                    // is never passed on to an agent as a message.
                                    if (nextStepMessage == "__skip__")
                                    {
                                        nextStepMessage = null;
                                        // Continue past the loop by jumping to onTrue's exit target (step after the loop)
                                        var exitIdx = !string.IsNullOrWhiteSpace(step.OnTrue) ? FindStepIndex(step.OnTrue) : -1;
                                        // Skipping leaves through the OnTrue target when it
                                        // resolves; otherwise it moves to the next listed step.
                                        idx = exitIdx >= 0 ? exitIdx : idx + 1;
                                        continue;
                                    }
                                    // Re-evaluate this condition, carrying the user's guidance forward
                                    continue;
                                }
                                else
                                {
                                    // Only a back-edge under the limit is recorded here. A true
                                    // result never touches the counter.
                                    iterationCounts[step.Id] = iterations;
                                }
                            }

                            await _events.WriteAsync(new OrchestratorProgressEvent
                            {
                                Message = $"Condition '{step.Id}' → jumping to '{targetId}'"
                            }, ct);

                            // Resolved after the progress event, so an unknown target is reported
                            // as a jump and then aborts.
                            var nextIdx = FindStepIndex(targetId);
                            if (nextIdx < 0)
                            {
                                await EmitWorkflowAborted($"Condition '{step.Id}' references unknown step '{targetId}'.", ct);
                                return;
                            }
                            idx = nextIdx;
                            continue;
                        }

                        // An unknown step type is reported as non-recoverable, yet the loop
                        // continues with the next step and records no result for it.
                        default:
                            await _events.WriteAsync(new OrchestratorErrorEvent
                            {
                                Message = $"Unknown step type '{step.Type}' in step '{step.Id}'.",
                                Recoverable = false
                            }, ct);
                            idx++;
                            continue;
                    }

                    // agent step completion gate
                    _results[step.Id] = result;

                    // Reached only by agent steps. The failed result is stored too, so the step id
                    // appears among the rewind targets offered during recovery.
                    await _events.WriteAsync(new WorkflowStepCompletedEvent
                    {
                        StepId = step.Id, StepType = step.Type,
                        Success = result.Success, ErrorMessage = result.ErrorMessage
                    }, ct);

                    if (!result.Success)
                    {
                        // Agent is non-null here, because both agent runners throw before sending
                        // when the field is missing. A re-run obtains the agent again through
                        // GetOrStartAsync.
                        await _processManager.StopAsync(step.Agent!);

                        // The failed step's id is included so the user can rewind to it
                        // explicitly.
                        var recoveryIds = RewindableStepIds(step.Id);
                        var waiting = new WaitingForInputEvent
                        {
                            StepId = step.Id,
                            RewindableStepIds = recoveryIds,
                            IsRecovery = true,
                            ErrorMessage = result.ErrorMessage
                        };

                        // Any reply other than "__skip__" leaves idx unchanged. The same step runs
                        // again with the reply as its one-shot message; for chat mode, the reply
                        // replaces the built instruction.
                        nextStepMessage = await WaitForChatInputAsync(waiting, ct);
                        if (nextStepMessage == "__skip__")
                        {
                            nextStepMessage = null;
                            idx++;
                        }
                        // else: re-run this step
                        continue;
                    }

                    idx++;
                }

                // Reached only when idx runs past the last step, whether in sequence or after a
                // jump. Written with CancellationToken.None.
                await _events.WriteAsync(new WorkflowCompletedEvent
                {
                    WorkflowId = _workflow.WorkflowId,
                    Success = true
                }, ct: CancellationToken.None);

                // Also returns from the outer loop. Only a caught rewind reaches the handling code
                // below.
                return;
            }
            catch (RewindSignalException)
            {
                // fall through to rewind handling below
            }
            catch (OperationCanceledException) when (_pendingRewind is not null && !ct.IsCancellationRequested)
            {
                // Interrupted by rewind/abort request (not workflow-level cancellation) — handle below
            }
            catch (OperationCanceledException)
            {
                // Covers workflow-token cancellation and abort requests. An abort has no pending
                // rewind, so it fails the filter above.
                await _events.WriteAsync(new WorkflowCompletedEvent
                {
                    WorkflowId = _workflow.WorkflowId, Success = false, ErrorMessage = "Workflow cancelled."
                }, ct: CancellationToken.None);
                return;
            }
            catch (Exception ex)
            {
                // Any other exception, including InvalidOperationException from a misconfigured
                // step or a failed event write, ends the run as failed with the exception's
                // message.
                await _events.WriteAsync(new WorkflowCompletedEvent
                {
                    WorkflowId = _workflow.WorkflowId, Success = false, ErrorMessage = ex.Message
                }, ct: CancellationToken.None);
                return;
            }

            // Handle pending rewind: clear downstream results, set next message, loop from target step
            var rewind = _pendingRewind!;
            // The rewind target is resolved against the definition. An unknown id ends the run
            // rather than restarting.
            var targetIdx = FindStepIndex(rewind.TargetStepId);
            if (targetIdx < 0)
            {
                await _events.WriteAsync(new OrchestratorErrorEvent
                {
                    Message = $"Rewind target '{rewind.TargetStepId}' not found in workflow. Aborting.",
                    Recoverable = false
                }, ct: CancellationToken.None);
                await _events.WriteAsync(new WorkflowCompletedEvent
                {
                    WorkflowId = _workflow.WorkflowId, Success = false,
                    ErrorMessage = $"Unknown rewind target step '{rewind.TargetStepId}'."
                }, ct: CancellationToken.None);
                return;
            }

            // Example: with steps [a, b, c, d], target b, and stored results for a, b and c,
            // cleared becomes [b, c]. Steps listed before the target keep their results even if
            // they ran after it through a jump.
            var cleared = new List<string>();
            for (int i = targetIdx; i < steps.Count; i++)
            {
                var sid = steps[i].Id;
                if (_results.Remove(sid)) cleared.Add(sid);
            }

            // Written with CancellationToken.None, like the other terminal and rewind events.
            await _events.WriteAsync(new WorkflowRewoundEvent
            {
                TargetStepId = rewind.TargetStepId,
                ClearedStepIds = cleared
            }, ct: CancellationToken.None);

            // The rewind's optional message becomes the one-shot input of the first
            // message-consuming step from the target on.
            nextStepMessage = rewind.Message;
            idx = targetIdx;
            // Every loop budget starts over after a rewind, not just those of the cleared steps.
            iterationCounts.Clear();

            // Disposes any source still registered, so the next pass starts with an empty
            // interrupt slot.
            lock (_interruptLock) { _interruptCts?.Dispose(); _interruptCts = null; }
        }
    }

    // ----------------------------------------------------------------
    // Step execution helpers
    // ----------------------------------------------------------------

    private async Task<StepResult> RunExtractStepAsync(
        WorkflowStep step,
        string? userMessage,
        CancellationToken ct)
    {
        // Defaults to the agent id "extractor" when the step names none. Agent steps throw in that
        // case instead.
        var agentId = step.Agent ?? "extractor";
        var agent = await _processManager.GetOrStartAsync(agentId, ct);

        // Prompt order is: user input, then the extraction template, then the step instruction.
        // Each part is skipped when empty.
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(userMessage))
            sb.AppendLine($"[User Input]\n{userMessage}\n");

        if (!string.IsNullOrWhiteSpace(step.OutputTemplate))
        {
            var templatePath = ResolveConfigPath(step.OutputTemplate);
            // A missing template is a failed step result, and the main loop turns that into a
            // workflow abort.
            if (!System.IO.File.Exists(templatePath))
            {
                await _events.WriteAsync(new OrchestratorErrorEvent
                {
                    Message = $"Extract step '{step.Id}': template file not found at '{templatePath}'.",
                    Recoverable = false
                }, ct);
                return new StepResult { StepId = step.Id, Success = false, ErrorMessage = "Template not found: " + templatePath };
            }
            // The template text is embedded verbatim. The read honours ct.
            var template = await System.IO.File.ReadAllTextAsync(templatePath, ct);
            sb.AppendLine($"[Extraction Template]\n{template}\n");
        }

        if (!string.IsNullOrWhiteSpace(step.Instruction))
            sb.Append(step.Instruction);

        // Trailing whitespace is trimmed, so an extract step with no parts sends an empty message.
        var instruction = sb.ToString().TrimEnd();

        // A single send: no completion protocol and no continuation loop. Success depends only on
        // the send result.
        return await SendInterruptibleAsync(agent, instruction, step, ct);
    }

    /// <summary>
    /// Example: "./templates/plan.md" with DORMETIA_CONFIG_DIR set to /opt/cfg becomes
    /// /opt/cfg/templates/plan.md. Any other relative path is made absolute against the process's
    /// current directory by Path.GetFullPath.
    /// </summary>
    private static string ResolveConfigPath(string path)
    {
        // Paths beginning with "./" are resolved relative to the config directory.
        // The config directory defaults to the directory containing the app binary,
        // but can be overridden via DORMETIA_CONFIG_DIR.
        if (path.StartsWith("./") || path.StartsWith(".\\"))
        {
            // The environment variable is read on every call, so changing it affects later steps
            // in the same run.
            var configDir = Environment.GetEnvironmentVariable("DORMETIA_CONFIG_DIR")
                            ?? AppContext.BaseDirectory;
            // Strips exactly the two-character prefix, whether "./" or ".\".
            path = path[2..];
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(configDir, path));
        }
        return System.IO.Path.GetFullPath(path);
    }

    /// <summary>
    /// Auto-mode agent step: sends one instruction, injects the step completion protocol.
    /// The agent is expected to emit {"stepComplete": true} when its work is done.
    /// If it only emits output + toolCalls, the engine sends a continuation message.
    /// This repeats up to MaxContinuations times.
    /// Steps with no file artifacts that always fit in one call still work unchanged.
    /// </summary>
    private async Task<StepResult> RunAutoAgentStepAsync(
        WorkflowStep step,
        string? userMessage,
        CancellationToken ct)
    {
        // Each send is armed with an interrupt source, so a rewind cancels the running send.
        var agentId = step.Agent ?? throw new InvalidOperationException(
            $"Step '{step.Id}' has type=agent but no agent field.");
        // Process start honours ct but is not registered with the interrupt slot, so a rewind
        // requested during startup is not delivered here.
        var agent = await _processManager.GetOrStartAsync(agentId, ct);

        // Sent once per run of the step, before the first instruction. The continuation messages
        // do not repeat it.
        await agent.SendSystemProtocolAsync(CompletionProtocol, ct);

        // The instruction combines workflow intent, user message, InputFrom output, history
        // digest, step instruction and output template.
        string message = BuildInstruction(step, userMessage);
        // Example: an agent that never signals completion gets 20 sends — the instruction plus 19
        // continuation messages. The twentieth incomplete reply makes continuations reach 20 and
        // fails the step.
        const int MaxContinuations = 20;
        int continuations = 0;
        string? lastDisplay = null;
        System.Text.Json.JsonElement? lastPayload = null;

        while (true)
        {
            var result = await SendInterruptibleAsync(agent, message, step, ct);
            // A failed or interrupted send returns at once, without the output gathered so far.
            if (!result.Success) return result;

            // Only non-null values overwrite, so a final reply that carries just the completion
            // token keeps the earlier output and payload.
            if (result.Display is not null) lastDisplay = result.Display;
            if (result.Payload is not null) lastPayload = result.Payload;

            // Completion is read only from the structured payload. The token appearing in display
            // text alone does not count.
            if (IsStepComplete(result.Payload))
                return new StepResult { StepId = step.Id, Display = lastDisplay, Payload = lastPayload, Success = true };

            if (++continuations >= MaxContinuations)
                return new StepResult
                {
                    StepId = step.Id,
                    Display = lastDisplay,
                    Payload = lastPayload,
                    Success = false,
                    ErrorMessage = $"Auto-mode step '{step.Id}' did not emit stepComplete after {MaxContinuations} continuations."
                };

            // Only this fixed text is sent on later turns. The agent relies on context it kept
            // from earlier turns.
            message = "Continue with the remaining work. When fully done, emit `{\"stepComplete\": true}`.";
        }
    }

    // ----------------------------------------------------------------
    // Debate step
    // ----------------------------------------------------------------

    /// <summary>
    /// Runs a multi-round critical-discussion between two agents.
    /// Round structure (per round):
    ///   agents[0] presents / responds
    ///   agents[1] analyses / challenges / tries to reach converged statements
    /// In the final round agents[1] produces a clear converge report without raising new objections.
    /// </summary>
    private async Task<StepResult> RunDebateStepAsync(
        WorkflowStep step,
        string? userMessage,
        CancellationToken ct)
    {
        // Only agents[0] and agents[1] take part. Extra entries are ignored.
        var agents = step.Agents;
        if (agents is null || agents.Count < 2)
            throw new InvalidOperationException(
                $"Debate step '{step.Id}' requires at least 2 agents in the 'agents' array.");

        // A non-positive Rounds value means three rounds.
        var rounds = step.Rounds > 0 ? step.Rounds : 3;
        var agentA = agents[0];
        var agentB = agents[1];

        // Optional starting context from a previous step
        string? initialContext = null;
        // The prior output appears only as source material before any history exists, which in
        // practice means agent A's first turn.
        if (step.InputFrom is not null && _results.TryGetValue(step.InputFrom, out var prior)
            && !string.IsNullOrWhiteSpace(prior.Display))
        {
            initialContext = prior.Display;
        }

        // Each entry pairs a "<agent> — Round <n>" label with the marker-free text. The whole
        // transcript is resent on every turn.
        var history = new List<(string Speaker, string Text)>();
        string? lastDisplay = null;
        bool consensusReached = false;

        // Each turn is armed with an interrupt source, so a rewind cancels the running turn.
        for (int round = 1; round <= rounds; round++)
        {
            // In the final round agent B is asked for the synthesis instead of a consensus vote.
            var isLastRound = round == rounds;

            // ── Agent A: present / respond ──────────────────────────────
            await _events.WriteAsync(new WorkflowStepStartedEvent
            {
                StepId = $"{step.Id}-{agentA}-r{round}",
                StepType = "debate-turn",
                Agent = agentA,
                StepIndex = (round - 1) * 2,
                TotalSteps = rounds * 2
            }, ct);

            // Agent A is never the challenger and never gives the final synthesis.
            var instrA = BuildDebateTurn(
                agentId: agentA,
                isChallenger: false,
                round: round,
                totalRounds: rounds,
                isFinalSynthesis: false,
                history: history,
                initialContext: initialContext,
                userMessage: userMessage,
                stepInstruction: step.Instruction);

            // Fetched on every turn, so a stopped agent process is obtained again through the
            // manager.
            var agentProcA = await _processManager.GetOrStartAsync(agentA, ct);
            var resultA = await SendInterruptibleAsync(agentProcA, instrA, step, ct);
            // A failed turn returns that turn's result, and the main loop aborts the workflow.
            if (!resultA.Success) return resultA;

            // An empty reply is left out of history and does not replace lastDisplay.
            if (!string.IsNullOrWhiteSpace(resultA.Display))
            {
                var displayA = StripConsensusMarker(resultA.Display);
                history.Add(($"{agentA} — Round {round}", displayA));
                lastDisplay = displayA;
            }

            // ── Agent B: analyse / critique / synthesise ─────────────────
            await _events.WriteAsync(new WorkflowStepStartedEvent
            {
                StepId = $"{step.Id}-{agentB}-r{round}",
                StepType = "debate-turn",
                Agent = agentB,
                StepIndex = (round - 1) * 2 + 1,
                TotalSteps = rounds * 2
            }, ct);

            // Example with 3 rounds: B's turns in rounds 1 and 2 ask for critique plus a consensus
            // vote; the round-3 turn asks for the final synthesis.
            var instrB = BuildDebateTurn(
                agentId: agentB,
                isChallenger: true,
                round: round,
                totalRounds: rounds,
                isFinalSynthesis: isLastRound,
                history: history,
                initialContext: initialContext,
                userMessage: userMessage,
                stepInstruction: step.Instruction);

            // Each agent keeps its own process, while both receive the same shared transcript
            // through history.
            var agentProcB = await _processManager.GetOrStartAsync(agentB, ct);
            var resultB = await SendInterruptibleAsync(agentProcB, instrB, step, ct);
            // A failure ends the debate immediately, even after earlier rounds succeeded.
            if (!resultB.Success) return resultB;

            if (!string.IsNullOrWhiteSpace(resultB.Display))
            {
                // Check for an early-convergence signal from agent B before stripping the marker.
                consensusReached = ContainsConsensusYes(resultB.Display);
                var displayB = StripConsensusMarker(resultB.Display);
                history.Add(($"{agentB} — Round {round}", displayB));
                lastDisplay = displayB;
            }

            // A YES vote in the final round changes nothing, because the loop ends anyway.
            // Earlier, it stops the debate after agent B's turn.
            if (consensusReached && !isLastRound)
            {
                await _events.WriteAsync(new OrchestratorProgressEvent
                {
                    Message = $"Debate '{step.Id}': consensus reached after round {round}/{rounds} — stopping early."
                }, ct);
                break;
            }
        }

        // The result carries the last non-empty turn text, usually B's synthesis or last critique,
        // and no payload.
        return new StepResult
        {
            StepId = step.Id,
            Display = lastDisplay,
            Success = true
        };
    }

    /// <summary>
    /// Sections appear in this order: topic, source material, transcript, role prompt, step
    /// instruction. The role prompt is chosen in this order: final synthesis, A's opening (round
    /// 1), A's response, B's critique (round 1), B's synthesis attempt.
    /// </summary>
    private static string BuildDebateTurn(
        string agentId,
        bool isChallenger,
        int round,
        int totalRounds,
        bool isFinalSynthesis,
        IReadOnlyList<(string Speaker, string Text)> history,
        string? initialContext,
        string? userMessage,
        string? stepInstruction)
    {
        var sb = new System.Text.StringBuilder();

        if (!string.IsNullOrWhiteSpace(userMessage))
            sb.AppendLine($"[Topic / User Question]\n{userMessage}\n");

        // Because history is empty only before the first stored turn, the source material normally
        // reaches agent A alone. If A's first reply is empty, B sees it too.
        if (history.Count == 0 && !string.IsNullOrWhiteSpace(initialContext))
            sb.AppendLine($"[Source Material]\n{initialContext}\n");

        if (history.Count > 0)
        {
            sb.AppendLine("[Discussion so far]");
            foreach (var (speaker, text) in history)
            {
                sb.AppendLine($"**{speaker}:**");
                sb.AppendLine(text);
                sb.AppendLine();
            }
            sb.AppendLine("---\n");
        }

        // Tested first. With a single round, B's only turn is the final synthesis and never asks
        // for a consensus vote.
        if (isFinalSynthesis)
        {
            sb.AppendLine($"**Round {round}/{totalRounds} — Final Synthesis ({agentId}):**");
            sb.AppendLine("The debate is complete. Formulate the shared consensus:\n" +
                          "1. Which core statements have been established through the discussion?\n" +
                          "2. Where do uncertainties or open questions remain?\n" +
                          "3. Summarize 3-5 shared insights as clear, actionable statements.");
        }
        else if (!isChallenger && round == 1)
        {
            sb.AppendLine($"**Round {round}/{totalRounds} — Opening Position ({agentId}):**");
            sb.AppendLine("Present your key insights on the topic in 3-5 clear, well-reasoned points.\n" +
                          "Be precise and show what your position is based on.");
        }
        else if (!isChallenger)
        {
            sb.AppendLine($"**Round {round}/{totalRounds} — Response & Adjustment ({agentId}):**");
            sb.AppendLine("Engage with your counterpart's criticism:\n" +
                          "- Which points do you concede — and why?\n" +
                          "- Which points do you defend — and with what additional argument?\n" +
                          "- Refine your position to reflect what you have learned from the discussion.");
        }
        else if (round == 1)
        {
            sb.AppendLine($"**Round {round}/{totalRounds} — Critical Analysis ({agentId}):**");
            sb.AppendLine("Challenge your counterpart's statements critically:\n" +
                          "- Which assumptions are unsubstantiated or questionable?\n" +
                          "- Which important aspects are missing?\n" +
                          "- Bring 1-2 counter-arguments or alternative perspectives.\n" +
                          "\n" +
                          "Conclude your response with a brief synthesis proposal reflecting the current state of the discussion, " +
                          "then on a separate line write exactly one of:\n" +
                          "**[CONSENSUS: YES]** — if you believe both positions have already converged sufficiently\n" +
                          "**[CONSENSUS: NO]** — if meaningful disagreements remain");
        }
        else
        {
            sb.AppendLine($"**Round {round}/{totalRounds} — Synthesis Attempt ({agentId}):**");
            sb.AppendLine("Engage with your counterpart's adjustments:\n" +
                          "- Acknowledge where they have moved toward your position.\n" +
                          "- Respond to their remaining defense with your strongest counter-argument.\n" +
                          "- Propose a partial or full synthesis where possible.\n" +
                          "\n" +
                          "Conclude your response with an updated synthesis proposal, " +
                          "then on a separate line write exactly one of:\n" +
                          "**[CONSENSUS: YES]** — if you believe both positions have converged sufficiently\n" +
                          "**[CONSENSUS: NO]** — if meaningful disagreements remain");
        }

        // Appended after the role prompt, so step-specific guidance is added to every turn for
        // both agents.
        if (!string.IsNullOrWhiteSpace(stepInstruction))
        {
            sb.AppendLine();
            sb.AppendLine(stepInstruction);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// A plain, case-insensitive substring test, so the vote counts with or without the surrounding
    /// bold asterisks.
    /// </summary>
    private static bool ContainsConsensusYes(string display) =>
        display != null && display.Contains("[CONSENSUS: YES]", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes whole lines containing either marker. Example: "Proposal...\n**[CONSENSUS: NO]**"
    /// becomes "Proposal...".
    /// </summary>
    private static string StripConsensusMarker(string display) =>
        string.Join('\n', display.Split('\n')
            .Where(l => !l.Contains("[CONSENSUS: YES]", StringComparison.OrdinalIgnoreCase)
                     && !l.Contains("[CONSENSUS: NO]", StringComparison.OrdinalIgnoreCase)))
        .TrimEnd();

    /// <summary>
    /// Chat-mode agent step: human-in-loop. The agent receives an initial message,
    /// renders its response, and waits for a user reply before continuing.
    /// The loop ends when the agent emits {"stepComplete": true} in its output.
    /// </summary>
    private async Task<StepResult> RunChatAgentStepAsync(
        WorkflowStep step,
        string? initialMessage,
        CancellationToken ct)
    {
        // A missing agent field throws, and the main loop's general catch ends the workflow.
        var agentId = step.Agent ?? throw new InvalidOperationException(
            $"Step '{step.Id}' has type=agent but no agent field.");
        var agent = await _processManager.GetOrStartAsync(agentId, ct);

        // An incoming message, such as the initial message, a recovery reply or a rewind message,
        // is sent as-is in place of the built instruction. The instruction is built only when no
        // message is carried in, and then without a user part.
        var message = initialMessage ?? BuildInstruction(step);

        // Inject completion protocol so the agent knows how to signal the step is done.
        await agent.SendSystemProtocolAsync(CompletionProtocol, ct);

        // Keeps the latest non-null output and payload across turns, so the completing reply need
        // not repeat them.
        string? lastDisplay = null;
        System.Text.Json.JsonElement? lastPayload = null;

        while (true)
        {
            // The send is armed so Interrupt() can abort this turn
            var result = await SendInterruptibleAsync(agent, message, step, ct);

            // A failed send ends the step. The main loop then stops the agent and asks for
            // recovery input.
            if (!result.Success) return result;

            if (result.Display is not null) lastDisplay = result.Display;
            if (result.Payload is not null) lastPayload = result.Payload;

            // As in auto mode, completion is read only from the payload, never from display text.
            if (IsStepComplete(result.Payload))
                return new StepResult
                {
                    StepId = step.Id,
                    Display = lastDisplay,
                    Payload = lastPayload,
                    Success = true
                };

            // Not yet complete — signal that chat input is expected, then wait
            message = await WaitForChatInputAsync(new WaitingForInputEvent
            {
                StepId = step.Id,
                RewindableStepIds = RewindableStepIds(step.Id)
            }, ct);
        }
    }

    /// <summary>
    /// Sends one message to the agent with its own linked source registered as _interruptCts, so
    /// Interrupt (a rewind or abort) cancels only this send, and the workflow token still cancels
    /// through the link.
    /// </summary>
    private async Task<StepResult> SendInterruptibleAsync(AgentProcessHandle agent, string message, WorkflowStep step, CancellationToken ct)
    {
        // Each send gets a fresh linked source, so cancelling it leaves the workflow token
        // untouched, while cancelling ct still cancels the send.
        CancellationTokenSource sendCts;
        lock (_interruptLock)
        {
            // Registration replaces whatever source was there before. Only one send or wait is
            // interruptible at a time.
            sendCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _interruptCts = sendCts;
        }

        try
        {
            // The step's timeout and id are passed through, and streaming output goes straight to
            // the shared event stream.
            return await agent.SendAndStreamAsync(message, step.Id, _events, step.Timeout, sendCts.Token);
        }
        finally
        {
            lock (_interruptLock)
            {
                // The slot is cleared only if it still holds this send's source, so a newer
                // registration is not wiped.
                if (ReferenceEquals(_interruptCts, sendCts)) _interruptCts = null;
            }
            // Disposed only after the slot is cleared under the lock.
            sendCts.Dispose();
        }
    }

    /// <summary>
    /// Registers the wait as interruptible, publishes the waiting event, and returns the next
    /// message from Chat. A rewind, abort or workflow cancellation ends it with a
    /// TaskCanceledException.
    /// </summary>
    private async Task<string> WaitForChatInputAsync(WaitingForInputEvent waiting, CancellationToken ct)
    {
        CancellationTokenSource waitCts;
        lock (_interruptLock)
        {
            waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _interruptCts = waitCts;
        }

        // Continuations run asynchronously so the engine does not resume inline inside Chat while
        // that call still holds _chatLock.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Replaces any earlier pending source. From here on Chat completes this wait.
        lock (_chatLock) _pendingChatInput = tcs;

        // Converts cancellation from Interrupt or from the workflow token into cancellation of the
        // awaited task, which the main loop catches.
        using var reg = waitCts.Token.Register(() => tcs.TrySetCanceled(waitCts.Token));
        try
        {
            // As with checkpoints, the wait is registered before the event goes out, so a reply
            // arriving right after the event is not lost.
            await _events.WriteAsync(waiting, ct);
            // The awaited reply string is returned unchanged. Interpreting "__skip__" is left to
            // the callers.
            return await tcs.Task;
        }
        finally
        {
            // Cleared first, so a message arriving after this point is dropped rather than
            // completing a finished source.
            lock (_chatLock) _pendingChatInput = null;
            lock (_interruptLock) { if (ReferenceEquals(_interruptCts, waitCts)) _interruptCts = null; }
            waitCts.Dispose();
        }
    }

    // ----------------------------------------------------------------
    // Internal helpers
    // ----------------------------------------------------------------

    private async Task<CheckpointOutcome> WaitForCheckpointAsync(
        string checkpointId,
        string description,
        string? artifact,
        IReadOnlyList<string> rewindableStepIds,
        CancellationToken ct)
    {
        // Follows the same register, publish, await pattern as WaitForChatInputAsync, but the
        // outcome arrives through Feedback by checkpoint id.
        CancellationTokenSource waitCts;
        lock (_interruptLock)
        {
            waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _interruptCts = waitCts;
        }

        var tcs = new TaskCompletionSource<CheckpointOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An existing entry with the same id is overwritten. A re-run of the same checkpoint id
        // therefore addresses only the newest wait.
        lock (_checkpointsLock) _checkpoints[checkpointId] = tcs;

        // An interrupt or workflow cancellation cancels the awaited task through this
        // registration.
        using var reg = waitCts.Token.Register(() => tcs.TrySetCanceled(waitCts.Token));
        try
        {
            // The event is written after the slot is registered, so a Feedback call that arrives
            // right after the event finds its checkpoint.
            await _events.WriteAsync(new CheckpointEvent
            {
                Id = checkpointId,
                Description = description,
                Artifact = artifact,
                RewindableStepIds = rewindableStepIds
            }, ct);

            // Returns the decision and the optional message exactly as Feedback built them.
            return await tcs.Task;
        }
        finally
        {
            // Removing the entry makes later Feedback calls for this id do nothing.
            lock (_checkpointsLock) _checkpoints.Remove(checkpointId);
            lock (_interruptLock) { if (ReferenceEquals(_interruptCts, waitCts)) _interruptCts = null; }
            waitCts.Dispose();
        }
    }

    /// <summary>
    /// Interrupt cancels whichever wait or agent send is registered and also cancels every
    /// checkpoint and chat TCS. Between two of them (e.g. while an agent process starts) nothing
    /// is registered: the request then waits until a step next checks the workflow token, and the
    /// pending rewind may be cleared at the top of the loop.
    /// </summary>
    private void Interrupt()
    {
        CancellationTokenSource? cts;
        // The source is read under the lock but cancelled outside it, so cancellation callbacks do
        // not run while _interruptLock is held.
        lock (_interruptLock) cts = _interruptCts;
        cts?.Cancel();

        // Also unblock any waiting TCS
        lock (_checkpointsLock)
            foreach (var tcs in _checkpoints.Values) tcs.TrySetCanceled();

        // Cancels the pending chat wait even when it was already reached through _interruptCts.
        // TrySetCanceled makes the second cancel a no-op.
        lock (_chatLock)
            _pendingChatInput?.TrySetCanceled();
    }

    /// <summary>
    /// Builds the prompt in this order: workflow goal, user request, InputFrom output, history
    /// digest, step instruction, output template. Each part is skipped when empty or absent.
    /// </summary>
    private string BuildInstruction(WorkflowStep step, string? userMessage = null)
    {
        var sb = new StringBuilder();

        // Prepend workflow intent as global goal when present
        if (!string.IsNullOrWhiteSpace(_workflow.Intent))
        {
            sb.AppendLine("## Workflow Goal");
            sb.AppendLine(_workflow.Intent);
            sb.AppendLine();
        }

        // Prepend the user message if present
        if (!string.IsNullOrWhiteSpace(userMessage))
            sb.AppendLine($"[User Request]\n{userMessage}\n");

        // inputFrom: explicit data handoff, labeled for the agent
        if (step.InputFrom is not null &&
            _results.TryGetValue(step.InputFrom, out var inputResult) &&
            !string.IsNullOrWhiteSpace(inputResult.Display))
            sb.AppendLine($"[Output of step '{step.InputFrom}']\n\n{inputResult.Display}\n\n---\n");

        // inputHistory: curated digest of all previous steps
        // inputHistory — "display" | "tool-calls" | "tool-calls-with-results" | "all"
        if (step.InputHistory != "none" && step.InputHistory is not null)
        {
            // Example: "tool-calls" sets only includeCalls, so calls are listed without outputs;
            // "all" sets all three flags.
            bool includeDisplay   = step.InputHistory is "display"    or "all";
            bool includeCalls     = step.InputHistory is "tool-calls" or "tool-calls-with-results" or "all";
            bool includeResults   = step.InputHistory is "tool-calls-with-results" or "all";

            var digest = new StringBuilder();
            int stepNum = 0;
            // Walks the definition in list order, not run order, so a step re-run after a jump
            // keeps its listed position.
            foreach (var prevStep in _workflow.Steps)
            {
                // Steps without a stored result, because they have not run or were cleared by a
                // rewind, are left out.
                if (!_results.TryGetValue(prevStep.Id, out var prev)) continue;
                // Checkpoints and conditions produce no output of their own, so they are left out
                // of the digest.
                if (prevStep.Type is "checkpoint" or "condition") continue;

                // Numbering counts only the listed steps. With stored results for plan, review (a
                // checkpoint) and code, the headings are [1] plan and [2] code.
                stepNum++;
                digest.AppendLine($"### [{stepNum}] {prevStep.Id} ({prevStep.Agent ?? prevStep.Type})");

                if (includeDisplay && !string.IsNullOrWhiteSpace(prev.Display))
                {
                    digest.AppendLine("#### Output");
                    digest.AppendLine(prev.Display);
                }

                if (includeCalls && prev.ToolEvents?.Count > 0)
                {
                    digest.AppendLine("#### Tool Calls");
                    foreach (var t in prev.ToolEvents)
                    {
                        // A tool's output is appended only when results are requested and the
                        // output is present.
                        var resultPart = includeResults && t.Output is not null
                            ? " → " + t.Output
                            : string.Empty;
                        digest.AppendLine($"[{t.Sequence}] {t.ToolName}({t.Input}){resultPart}");
                    }
                }

                digest.AppendLine();
            }

            // With nothing listed, no history section is added at all.
            if (stepNum > 0)
            {
                sb.AppendLine("## Workflow History\n");
                sb.Append(digest);
                sb.AppendLine("---\n");
            }
        }

        // The instruction is appended without a trailing newline. The template block below begins
        // with its own blank lines.
        if (step.Instruction is not null)
            sb.Append(step.Instruction);

        if (!string.IsNullOrWhiteSpace(step.OutputTemplate))
        {
            var templatePath = ResolveConfigPath(step.OutputTemplate);
            // Unlike the extract step, a missing template here is skipped silently and the step
            // still runs.
            if (System.IO.File.Exists(templatePath))
            {
                // A synchronous read inside an async caller. It does not observe cancellation.
                var template = System.IO.File.ReadAllText(templatePath);
                sb.AppendLine("\n\n---");
                sb.AppendLine("## Required Output Structure");
                sb.AppendLine("Your response MUST follow this template:");
                sb.AppendLine();
                sb.Append(template);
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Concatenates the outputs of the listed steps under "## &lt;step id&gt;" headings, in list
    /// order. Steps without stored output are skipped.
    /// </summary>
    private string? BuildArtifact(WorkflowStep step)
    {
        if (step.ShowArtifactsFrom is null || step.ShowArtifactsFrom.Count == 0)
            return null;

        var sb = new StringBuilder();
        foreach (var stepId in step.ShowArtifactsFrom)
        {
            if (_results.TryGetValue(stepId, out var result) && !string.IsNullOrWhiteSpace(result.Display))
            {
                sb.AppendLine($"## {stepId}");
                sb.AppendLine(result.Display);
                sb.AppendLine();
            }
        }

        // Returns null rather than an empty string when none of the listed steps has output.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Offers every step id that currently has a stored result, plus the optional current id when
    /// it is not already among them.
    /// </summary>
    private IReadOnlyList<string> RewindableStepIds(string? includeCurrentStepId)
    {
        var ids = new List<string>(_results.Keys);
        if (includeCurrentStepId is not null && !ids.Contains(includeCurrentStepId))
            ids.Add(includeCurrentStepId);
        return ids;
    }

    /// <summary>
    /// Detects stepComplete in an agent response, accepting both camelCase (stepComplete)
    /// and snake_case (step_complete).
    /// </summary>
    private static bool IsStepComplete(System.Text.Json.JsonElement? payload)
    {
        // A missing payload means the step is not complete.
        if (payload is null) return false;
        var el = payload.Value;
        // Only a JSON boolean true counts. The string "true" or the number 1 does not.
        if (el.TryGetProperty("stepComplete", out var camel) && camel.ValueKind == System.Text.Json.JsonValueKind.True)
            return true;
        if (el.TryGetProperty("step_complete", out var snake) && snake.ValueKind == System.Text.Json.JsonValueKind.True)
            return true;
        return false;
    }

    /// <summary>
    /// Linear search returning the first step with a matching id, or -1, which every caller treats
    /// as an abort condition.
    /// </summary>
    private int FindStepIndex(string stepId)
    {
        for (int i = 0; i < _workflow.Steps.Count; i++)
            if (_workflow.Steps[i].Id == stepId)
                return i;
        return -1;
    }

    /// <summary>
    /// Reports failure as the terminal event, written with CancellationToken.None so it goes out
    /// even after cancellation.
    /// </summary>
    private async Task EmitWorkflowAborted(string? message, CancellationToken ct)
    {
        await _events.WriteAsync(new WorkflowCompletedEvent
        {
            WorkflowId = _workflow.WorkflowId,
            Success = false,
            ErrorMessage = message
        }, ct: CancellationToken.None);
    }
}
