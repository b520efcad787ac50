/*
 * Loads a workflow definition and reads the optional first message and autonomy mode from the
 * arguments. It then runs the workflow engine, while a background task turns JSON lines from
 * standard input into engine calls.
 */
using System.Text.Json;
using Dormetia.Core.Paths;
using Dormetia.Orchestrator.Engine;
using Dormetia.Orchestrator.Events;
using Dormetia.Orchestrator.Models;
using Dormetia.Orchestrator.Process;

// The orchestrator: Dormetia.Orchestrator <workflow.json | workflowId> ["first message"]
// [--autonomy auto|manual]. Events go to stdout as JSON lines; stdin takes JSON lines:
// {"type":"chat","message":...}, {"type":"feedback","checkpointId":...,"decision":"approve|reject",
// "message":...}, {"type":"rewind","stepId":...,"message":...}, {"type":"abort"}.
if (args.Length == 0)
{
    // Exit code 2 marks a usage error; a completed run ends with 0.
    Console.Error.WriteLine("Usage: Dormetia.Orchestrator <workflow.json | workflowId> [message] [--autonomy auto|manual]");
    return 2;
}

// An existing path is used as is; otherwise the argument is a workflow id, so "review" becomes
// review.json in the workflows directory.
var workflowPath = File.Exists(args[0]) ? args[0] : Path.Combine(DormetiaPaths.WorkflowsDir, args[0] + ".json");
// Property names match case-insensitively, and a file holding only null throws
// InvalidDataException.
var workflow = JsonSerializer.Deserialize<WorkflowDefinition>(File.ReadAllText(workflowPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidDataException($"Workflow '{workflowPath}' is empty.");
var autonomyIndex = Array.IndexOf(args, "--autonomy");
// A missing flag, or a trailing --autonomy with no value after it, falls back to "auto".
var autonomy = autonomyIndex >= 0 && autonomyIndex + 1 < args.Length ? args[autonomyIndex + 1] : "auto";
// For example, "wf --autonomy manual" gives no message, while "wf hi --autonomy manual" gives
// "hi".
var message = args.Length > 1 && autonomyIndex != 1 ? args[1] : null;

await using var agents = new AgentProcessManager();
var engine = new WorkflowEngine(workflow, autonomy, agents, new EventStream(), message);
using var cts = new CancellationTokenSource();

// The reader task is not awaited; it runs alongside ExecuteAsync until stdin closes.
_ = Task.Run(async () =>
{
    string? line;
    while ((line = await Console.In.ReadLineAsync()) != null)
    {
        if (string.IsNullOrWhiteSpace(line)) continue;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            string? Text(string name) => root.TryGetProperty(name, out var v) ? v.GetString() : null;
            switch (Text("type"))
            {
                case "chat": engine.Chat(Text("message") ?? string.Empty); break;
                case "feedback":
                    // Only "reject", in any letter case, rejects; any other or missing decision
                    // approves.
                    engine.Feedback(Text("checkpointId") ?? string.Empty,
                        string.Equals(Text("decision"), "reject", StringComparison.OrdinalIgnoreCase) ? CheckpointDecision.Reject : CheckpointDecision.Approve,
                        Text("message"));
                    break;
                case "rewind": engine.RequestRewind(Text("stepId") ?? string.Empty, Text("message")); break;
                // Abort both tells the engine and cancels the token that ExecuteAsync received.
                case "abort": engine.RequestAbort(); cts.Cancel(); break;
                default: Console.Error.WriteLine($"Unknown command: {line}"); break;
            }
        }
        catch (JsonException ex)
        {
            // A line that is not valid JSON is reported on stderr, and reading continues with the
            // next line.
            Console.Error.WriteLine($"Invalid command: {ex.Message}");
        }
    }
});

await engine.ExecuteAsync(cts.Token);
return 0;
