/*
 * Runs agents as child processes, one per agent id, started with dotnet on the runtime assembly
 * that an environment variable names. AgentProcessManager keeps the id-to-handle map behind an
 * async lock and replaces handles whose process has exited. AgentProcessHandle speaks JSON lines:
 * commands go to stdin, and the agent's events are read from stdout, relayed to the EventStream
 * and folded into a StepResult until the turn ends. Stderr is echoed to the console, prefixed with
 * the agent id.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dormetia.Orchestrator.Events;
using Dormetia.Orchestrator.Models;

namespace Dormetia.Orchestrator.Process;

/// <summary>
/// One agent runtime process per agent id, started on first use: the Dormetia.Agent.Runtime.dll
/// that DORMETIA_AGENT_RUNTIME names, run with dotnet.
/// </summary>
public sealed class AgentProcessManager : IAsyncDisposable
{
    /// <summary>
    /// Agent ids ignore case, so "Writer" and "writer" share one process.
    /// </summary>
    private readonly Dictionary<string, AgentProcessHandle> _agents = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<AgentProcessHandle> GetOrStartAsync(string agentId, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // A handle whose process has exited is replaced here, which is how an agent stopped
            // after a timeout comes back on its next use.
            if (_agents.TryGetValue(agentId, out var running) && running.IsAlive)
                return running;
            // RuntimePath throws when the variable is unset or empty; nothing is added to the map
            // then.
            var handle = AgentProcessHandle.Start(agentId, RuntimePath());
            _agents[agentId] = handle;
            return handle;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task StopAsync(string agentId)
    {
        await _lock.WaitAsync();
        try
        {
            // Remove and Dispose happen under the lock, so a concurrent GetOrStartAsync cannot
            // return the handle being killed.
            if (_agents.Remove(agentId, out var handle))
                handle.Dispose();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The keys are copied first because StopAsync removes entries while this loop runs.
        foreach (var id in _agents.Keys.ToList())
            await StopAsync(id);
    }

    private static string RuntimePath() =>
        Environment.GetEnvironmentVariable("DORMETIA_AGENT_RUNTIME") is { Length: > 0 } configured
            ? configured
            : throw new InvalidOperationException("DORMETIA_AGENT_RUNTIME does not name the agent runtime (Dormetia.Agent.Runtime.dll).");
}

/// <summary>
/// A running agent: messages go to its stdin as JSON lines, its events come back on stdout.
/// </summary>
public sealed class AgentProcessHandle : IDisposable
{
    private readonly System.Diagnostics.Process _process;
    private readonly string _agentId;
    /// <summary>
    /// Allows one turn at a time per agent, so the stdout reads of two steps never mix.
    /// </summary>
    private readonly SemaphoreSlim _turn = new(1, 1);

    private AgentProcessHandle(System.Diagnostics.Process process, string agentId)
    {
        _process = process;
        _agentId = agentId;
    }

    /// <summary>
    /// Goes false as soon as the process ends, whether by itself or through Dispose.
    /// </summary>
    public bool IsAlive => !_process.HasExited;

    internal static AgentProcessHandle Start(string agentId, string runtime)
    {
        // ArgumentList passes the runtime path and agent id as separate arguments, so spaces in
        // them need no quoting.
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { runtime, agentId } };
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        var process = System.Diagnostics.Process.Start(psi)
                      ?? throw new InvalidOperationException($"Agent '{agentId}' could not be started.");
        // Stderr is read asynchronously so the child cannot block on a full stderr pipe while only
        // stdout is read.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine($"[{agentId}] {e.Data}"); };
        process.BeginErrorReadLine();
        return new AgentProcessHandle(process, agentId);
    }

    /// <summary>
    /// Sets the step protocol the agent appends to its system prompt.
    /// </summary>
    public Task SendSystemProtocolAsync(string protocol, CancellationToken ct) =>
        SendAsync(new JsonObject { ["type"] = "protocol", ["content"] = protocol }, ct);

    /// <summary>
    /// Sends a user message and relays the agent's events until it completes the turn; an error
    /// event, the agent's exit or the timeout fails the step. A cancelled turn stops the agent, so
    /// no late events of it are read later.
    /// </summary>
    public async Task<StepResult> SendAndStreamAsync(string message, string stepId, EventStream events, int timeoutSeconds, CancellationToken ct)
    {
        await _turn.WaitAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A timeout of zero or less falls back to 600 seconds; the linked source also ends on the
        // caller's token.
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 600));
        var result = new StepResult { StepId = stepId, ToolEvents = [] };
        try
        {
            await SendAsync(new JsonObject { ["type"] = "message", ["message"] = message }, timeout.Token);
            while (true)
            {
                // A null line means stdout closed, which happens when the agent process has ended.
                var line = await _process.StandardOutput.ReadLineAsync(timeout.Token);
                if (line == null)
                    return Failed(result, $"Agent '{_agentId}' exited during step '{stepId}'.");
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // A line that is not a JSON object throws out of this method; the finally block
                // still releases the turn.
                var evt = JsonNode.Parse(line)!.AsObject();
                // Every event is relayed before it is interpreted, so the final completed or error
                // event reaches the stream too. The relay uses the caller's token, not the
                // timeout.
                await events.RelayAsync((JsonObject)evt.DeepClone(), stepId, ct);
                switch ((string?)evt["type"])
                {
                    case "display":
                        result.Display = (string?)evt["content"];
                        break;
                    case "payload":
                        result.Payload = JsonSerializer.Deserialize<JsonElement>(evt["data"]?.ToJsonString() ?? "null");
                        break;
                    case "tool_call":
                        // Sequence numbers start at 1 and follow call order. For example, the
                        // third tool_call of a turn gets 3.
                        result.ToolEvents!.Add(new ToolEvent { Sequence = result.ToolEvents.Count + 1, ToolName = (string?)evt["tool"] ?? "", Input = evt["args"]?.ToJsonString() });
                        break;
                    case "tool_result":
                        // The result goes to the latest call of that tool still without output;
                        // after two "read" calls, the first result fills the second call.
                        var open = result.ToolEvents!.LastOrDefault(t => t.ToolName == (string?)evt["tool"] && t.Output == null);
                        if (open != null) open.Output = (string?)evt["summary"];
                        break;
                    case "error":
                        return Failed(result, (string?)evt["message"] ?? "Agent error.");
                    // Other status values and unknown event types are only relayed.
                    case "status" when (string?)evt["status"] == "completed":
                        result.Success = true;
                        return result;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Dispose();
            return Failed(result, $"Agent '{_agentId}' did not finish step '{stepId}' within {timeoutSeconds}s.");
        }
        catch (OperationCanceledException)
        {
            // On the caller's cancellation the agent is killed as well, and the cancellation is
            // passed on.
            Dispose();
            throw;
        }
        finally
        {
            _turn.Release();
        }
    }

    private static StepResult Failed(StepResult result, string message)
    {
        result.Success = false;
        result.ErrorMessage = message;
        return result;
    }

    private async Task SendAsync(JsonObject message, CancellationToken ct)
    {
        // One JSON object per line, flushed at once, because the agent reads line by line.
        await _process.StandardInput.WriteLineAsync(message.ToJsonString().AsMemory(), ct);
        await _process.StandardInput.FlushAsync(ct);
    }

    public void Dispose()
    {
        // The process can end between the check and Kill; the InvalidOperationException this
        // raises is ignored.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
    }
}
