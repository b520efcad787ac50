/*
 * Runs the orchestrator as a child dotnet process on workflow JSON written to a fresh folder,
 * sends it commands on standard input and reads its newline-delimited JSON events from standard
 * output. The nested Run type owns that process: the constructor starts it, Send writes one
 * command per line, Until blocks until a matching event while recording every event it reads, and
 * StepTrail reduces the recorded events to start and end markers. The tests cover agent,
 * checkpoint, condition, debate, chat, rewind and abort steps end to end. The last test calls
 * ConditionEvaluator directly, without a process.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dormetia.Orchestrator.Engine;
using Dormetia.Orchestrator.Models;
using Xunit;

namespace Dormetia.Tests;

public class OrchestratorTests
{
    /// <summary>
    /// Owns one orchestrator process for the length of a test. Events holds only what Until has
    /// read so far, so an assertion over Events must come after the Until or Completed call that
    /// reads the events it looks for.
    /// </summary>
    private sealed class Run : IDisposable
    {
        private readonly Process _process;
        public List<JsonNode> Events { get; } = new();

        /// <summary>
        /// The workflow goes to workflow.json as the first argument and the message as the second.
        /// The agent world's environment is copied in before DORMETIA_AGENT_RUNTIME is set, so that
        /// variable always overrides a key of the same name from the world.
        /// </summary>
        public Run(AgentWorld world, object workflow, string message)
        {
            var file = Path.Combine(TestFolders.New(), "workflow.json");
            File.WriteAllText(file, JsonSerializer.Serialize(workflow));
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(TestFolders.ProjectOutput("Dormetia.Orchestrator", "Dormetia.Orchestrator.dll"));
            psi.ArgumentList.Add(file);
            psi.ArgumentList.Add(message);
            foreach (var (k, v) in world.Environment) psi.Environment[k] = v;
            psi.Environment["DORMETIA_AGENT_RUNTIME"] = AgentWorld.RuntimeDll;
            _process = Process.Start(psi)!;
            // Standard error is read and discarded, so the child's error output is drained instead
            // of filling the pipe.
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// JsonSerializer's default output is not indented, so one WriteLine carries exactly one
        /// command.
        /// </summary>
        public void Send(object command) => _process.StandardInput.WriteLine(JsonSerializer.Serialize(command));

        /// <summary>Reads orchestrator events (agents' relayed events are kept too) up to the first the predicate accepts.</summary>
        public JsonNode Until(Func<JsonNode, bool> predicate)
        {
            // Reading runs on a pool thread so that the wait below can time out. Each parsed line
            // is added to Events before the predicate sees it, so the matching event is recorded
            // as well.
            var found = Task.Run(() =>
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    // Every output line must be a complete JSON value. A line that is not makes
                    // Parse throw, and the exception surfaces through Wait.
                    var evt = JsonNode.Parse(line);
                    Events.Add(evt);
                    if (predicate(evt)) return evt;
                }
                // If the stream ends without a match, null is returned, and the NotNull check
                // turns that into a failure.
                return null;
            });
            // On timeout the failure message lists the type of every event read so far.
            Assert.True(found.Wait(TimeSpan.FromSeconds(180)), "timed out; events: " + string.Join("\n", Events.Select(e => (string)e["type"])));
            Assert.NotNull(found.Result);
            return found.Result;
        }

        public JsonNode Completed() => Until(e => (string)e["type"] == "workflow_completed");

        /// <summary>
        /// Turns the recorded step events into a compact trail. For example, step_started then
        /// step_completed for draft gives "+draft", "-draft". All other event types are dropped.
        /// </summary>
        public IEnumerable<string> StepTrail() => Events.Where(e => (string)e["type"] is "step_started" or "step_completed")
            .Select(e => ((string)e["type"] == "step_started" ? "+" : "-") + (string)e["stepId"]);

        public void Dispose()
        {
            // Kill(true) also ends the process's children. InvalidOperationException is thrown
            // when the process has already exited, which is the normal case after
            // workflow_completed.
            try { _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    /// <summary>
    /// Writes one agent definition per id with an inline prompt. Only the id critic gets the
    /// anthropic provider and all others get generic, so the two debate agents differ in provider.
    /// </summary>
    private static AgentWorld World(params string[] agents)
    {
        var world = new AgentWorld();
        foreach (var id in agents)
            world.WriteAgent(id, new { agentId = id, systemPrompt = new { type = "inline", text = "You are " + id }, llm = new { providerId = id == "critic" ? "anthropic" : "generic" } });
        return world;
    }

    /// <summary>
    /// Used as an agent instruction. The trailing JSON object carries stepComplete and passed, and
    /// the first test's gate reads draft.payload.passed from it.
    /// </summary>
    private const string Done = "Fertig.\n{\"stepComplete\": true, \"passed\": true}";

    [Fact]
    public void Agent_checkpoint_and_condition_steps_run_to_completion()
    {
        using var world = World("writer");
        using var run = new Run(world, new
        {
            workflowId = "wf1", displayName = "Demo", intent = "Ein Modell entwerfen",
            steps = new object[]
            {
                new { id = "draft", type = "agent", agent = "writer", instruction = Done },
                new { id = "review", type = "checkpoint", description = "Entwurf prüfen", showArtifactsFrom = new[] { "draft" } },
                new { id = "gate", type = "condition", check = "draft.success && draft.payload.passed == true", onTrue = "finish", onFalse = "draft" },
                new { id = "skipped", type = "agent", agent = "writer", instruction = Done },
                new { id = "finish", type = "extract", agent = "writer", instruction = "Zusammenfassung" }
            }
        }, "Kunden und Aufträge");

        // The checkpoint event names its step and carries an artifact built from the step listed
        // in showArtifactsFrom; here that artifact contains the user's message.
        var checkpoint = run.Until(e => (string)e["type"] == "checkpoint");
        Assert.Equal("review", (string)checkpoint["id"]);
        Assert.Contains("Kunden und Aufträge", (string)checkpoint["artifact"]);
        run.Send(new { type = "feedback", checkpointId = "review", decision = "approve" });
        var completed = run.Completed();
        Assert.True((bool)completed["success"], completed.ToJsonString());
        // The trail goes from gate straight to finish, so the condition took onTrue and the step
        // "skipped" never started.
        Assert.Equal(new[] { "+draft", "-draft", "+review", "-review", "+gate", "-gate", "+finish", "-finish" }, run.StepTrail());
        Assert.Contains(run.Events, e => (string)e["type"] == "display" && (string)e["stepId"] == "finish" && ((string)e["content"]).Contains("Zusammenfassung"));
        Assert.Contains(run.Events, e => (string)e["type"] == "orchestrator_progress" && ((string)e["message"]).Contains("jumping to 'finish'"));
    }

    [Fact]
    public void Rejected_checkpoint_goes_back_and_a_debate_runs_between_two_agents()
    {
        using var world = World("writer", "critic");
        using var run = new Run(world, new
        {
            workflowId = "wf2", displayName = "Debatte",
            steps = new object[]
            {
                new { id = "draft", type = "agent", agent = "writer", instruction = Done },
                new { id = "review", type = "checkpoint", description = "ok?", rejectGoTo = "draft" },
                new { id = "discuss", type = "debate", agents = new[] { "writer", "critic" }, rounds = 2, inputFrom = "draft" }
            }
        }, "Thema");

        run.Until(e => (string)e["type"] == "checkpoint");
        // Because rejectGoTo is set, rejecting rewinds the run to draft. clearedStepIds holds only
        // draft, not the checkpoint itself.
        run.Send(new { type = "feedback", checkpointId = "review", decision = "reject", message = "Bitte überarbeiten" });
        var rewound = run.Until(e => (string)e["type"] == "workflow_rewound");
        Assert.Equal("draft", (string)rewound["targetStepId"]);
        Assert.Equal(new[] { "draft" }, rewound["clearedStepIds"].AsArray().Select(n => (string)n));
        // The draft reruns and the same checkpoint is raised again, this time to be approved.
        run.Until(e => (string)e["type"] == "checkpoint");
        run.Send(new { type = "feedback", checkpointId = "review", decision = "approve" });
        Assert.True((bool)run.Completed()["success"]);
        // The rejection message reaches the rerun draft's output.
        Assert.Contains(run.Events, e => (string)e["type"] == "display" && (string)e["stepId"] == "draft" && ((string)e["content"]).Contains("Bitte überarbeiten"));
        // Debate turns arrive as step_started events with stepType debate-turn. The first round
        // runs writer, then critic, in the order given in agents.
        var turns = run.Events.Where(e => (string)e["type"] == "step_started" && (string)e["stepType"] == "debate-turn").Select(e => (string)e["agent"]).ToList();
        Assert.Equal(new[] { "writer", "critic" }, turns.Take(2));
        Assert.Contains(run.Events, e => (string)e["type"] == "display" && (string)e["agent"] == "critic" && ((string)e["content"]).Contains("Critical Analysis"));
    }

    [Fact]
    public void Chat_step_takes_input_and_can_be_rewound_and_aborted()
    {
        using var world = World("writer");
        using var run = new Run(world, new
        {
            workflowId = "wf3", displayName = "Chat",
            steps = new object[]
            {
                new { id = "intro", type = "agent", agent = "writer", instruction = Done },
                new { id = "talk", type = "agent", mode = "chat", agent = "writer", instruction = "Worüber sprechen wir?" }
            }
        }, "Hallo");

        // The chat-mode step waits for input. rewindableStepIds lists every step started so far,
        // including the waiting chat step itself.
        var waiting = run.Until(e => (string)e["type"] == "waiting_for_input");
        Assert.Equal(new[] { "intro", "talk" }, waiting["rewindableStepIds"].AsArray().Select(n => (string)n));
        run.Send(new { type = "chat", message = "Über Schlüssel" });
        run.Until(e => (string)e["type"] == "display" && ((string)e["content"]).Contains("Über Schlüssel"));
        run.Until(e => (string)e["type"] == "waiting_for_input");
        // A rewind sent while the chat waits targets the earlier intro step, and only intro is
        // reported as cleared.
        run.Send(new { type = "rewind", stepId = "intro", message = "Nochmal" });
        var rewound = run.Until(e => (string)e["type"] == "workflow_rewound");
        Assert.Equal(new[] { "intro" }, rewound["clearedStepIds"].AsArray().Select(n => (string)n));
        run.Until(e => (string)e["type"] == "waiting_for_input");
        // Abort completes the workflow instead of killing the process, so Completed still receives
        // a final event, with success false.
        run.Send(new { type = "abort" });
        var completed = run.Completed();
        Assert.False((bool)completed["success"]);
        Assert.Equal("Workflow cancelled.", (string)completed["errorMessage"]);
    }

    [Fact]
    public void Rewind_during_a_running_agent_extract_or_debate_step_reruns_it_with_the_message()
    {
        using var world = World();
        // Both agents may run bash, limited to sleep and echo. Their timeout is above the
        // 60-second sleep, so each step is still running when the rewind arrives.
        foreach (var id in new[] { "sleeper", "sleeper2" })
            world.WriteAgent(id, new { agentId = id, systemPrompt = new { type = "inline", text = "You are " + id }, llm = new { providerId = "generic" }, bash = new { enabled = true, shell = "bash", allowedCommands = new[] { "sleep", "echo" }, timeoutSeconds = 120 } });
        const string sleep = "bash_execute {\"command\": \"sleep 60\"}";
        using var run = new Run(world, new
        {
            workflowId = "wf4", displayName = "Rewind",
            steps = new object[]
            {
                new { id = "s0", type = "agent", agent = "sleeper", instruction = sleep },
                new { id = "s1", type = "extract", agent = "sleeper", instruction = sleep },
                new { id = "s2", type = "debate", agents = new[] { "sleeper", "sleeper2" }, rounds = 1, instruction = sleep }
            }
        }, "Los");

        // The rewind's message comes first in the step's instruction, so its command replaces the sleep.
        foreach (var step in new[] { "s0", "s1", "s2" })
        {
            // A tool_call event for the step shows the sleep has started; the rewind is sent at
            // that moment.
            run.Until(e => (string)e["type"] == "tool_call" && (string)e["stepId"] == step);
            run.Send(new { type = "rewind", stepId = step, message = $"bash_execute {{\"command\": \"echo again-{step}\"}}" });
            Assert.Equal(step, (string)run.Until(e => (string)e["type"] == "workflow_rewound")["targetStepId"]);
            // A display that contains again-<step> shows that the rerun executed the rewind
            // message's echo instead of sleeping again.
            run.Until(e => (string)e["type"] == "display" && (string)e["stepId"] == step && ((string)e["content"]).Contains($"again-{step}"));
        }
        Assert.True((bool)run.Completed()["success"]);
    }

    [Fact]
    public void Conditions_compare_paths_and_literals()
    {
        // Step a succeeded with a payload of mixed types. Step b failed with only an error message
        // and no payload.
        var results = new Dictionary<string, StepResult>
        {
            ["a"] = new() { StepId = "a", Success = true, Display = "Text", Payload = JsonDocument.Parse("{\"score\": 7, \"ok\": false, \"name\": \"Anna\", \"inner\": {\"flag\": true}}").RootElement },
            ["b"] = new() { StepId = "b", Success = false, ErrorMessage = "kaputt" }
        };
        Assert.True(ConditionEvaluator.Evaluate("a.success", results));
        Assert.False(ConditionEvaluator.Evaluate("b.success", results));
        Assert.True(ConditionEvaluator.Evaluate("a.payload.score >= 7 && a.payload.score < 8", results));
        // String comparison ignores case here: 'anna' matches "Anna".
        Assert.True(ConditionEvaluator.Evaluate("a.payload.name == 'anna'", results));
        Assert.True(ConditionEvaluator.Evaluate("!a.payload.ok || b.success", results));
        // b.error is non-null because b has an ErrorMessage.
        Assert.True(ConditionEvaluator.Evaluate("a.payload.inner.flag && (b.error != null)", results));
        // An unknown step id and a missing payload property both evaluate to false instead of
        // throwing.
        Assert.False(ConditionEvaluator.Evaluate("missing.success", results));
        Assert.False(ConditionEvaluator.Evaluate("a.payload.nothing", results));
        // In contrast, an unknown step field, an unbalanced parenthesis and blank input all throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ConditionEvaluator.Evaluate("a.colour", results));
        Assert.Throws<InvalidOperationException>(() => ConditionEvaluator.Evaluate("(a.success", results));
        Assert.Throws<InvalidOperationException>(() => ConditionEvaluator.Evaluate(" ", results));
    }
}
