// Stand-in for the LLM APIs the agent runtime calls (OpenAI-compatible chat completions, also on
// Azure's deployment path; OpenAI Responses; Anthropic Messages), which cannot be reached here.
// Every answer is computed from the request: when the last message carries tool results, the
// answer is text holding them; when the last user message names one of the offered tools, the
// answer calls that tool with the first JSON object of the message as arguments; otherwise the
// answer is the user's text. Usage is counted from the sizes of request and answer.
// Start: dotnet run --project stubs/LlmStandIn -- --urls http://127.0.0.1:<port>
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var counter = 0;

app.MapPost("/v1/chat/completions", (JsonObject body) => ChatCompletions(body));
app.MapPost("/openai/deployments/{deployment}/chat/completions", (string deployment, JsonObject body) => ChatCompletions(body, deployment));
app.MapPost("/v1/responses", (JsonObject body) => Responses(body));
app.MapPost("/v1/messages", (JsonObject body) => Messages(body));
app.Run();

IResult ChatCompletions(JsonObject body, string? deployment = null)
{
    var turns = (body["messages"] as JsonArray ?? []).Select(m => m!.AsObject()).ToList();
    var last = turns.LastOrDefault();
    var tools = (body["tools"] as JsonArray ?? []).Select(t => (string)t!["function"]!["name"]!).ToList();
    var decision = Decide(
        last is not null && (string?)last["role"] == "tool" ? turns.AsEnumerable().Reverse().TakeWhile(m => (string?)m["role"] == "tool").Select(m => (string?)m["content"] ?? "").Reverse().ToList() : null,
        turns.LastOrDefault(m => (string?)m["role"] == "user")?["content"]?.ToString() ?? "", tools);
    var message = new JsonObject { ["role"] = "assistant", ["content"] = decision.Text };
    if (decision.Tool != null)
    {
        message["tool_calls"] = new JsonArray(new JsonObject
        {
            ["id"] = decision.CallId, ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = decision.Tool, ["arguments"] = decision.Arguments.ToJsonString() }
        });
    }
    var (input, output) = Usage(body, decision);
    return Results.Json(new JsonObject
    {
        ["id"] = "chatcmpl-" + decision.CallId, ["object"] = "chat.completion", ["model"] = deployment ?? (string?)body["model"],
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = decision.Tool != null ? "tool_calls" : "stop" }),
        ["usage"] = new JsonObject { ["prompt_tokens"] = input, ["completion_tokens"] = output, ["total_tokens"] = input + output }
    });
}

IResult Responses(JsonObject body)
{
    // The real Responses API also accepts a plain string as "input". Here such a string is not a
    // JsonArray, so it reads as no items and the answer echoes an empty text.
    var items = (body["input"] as JsonArray ?? []).Select(i => i!.AsObject()).ToList();
    var tools = (body["tools"] as JsonArray ?? []).Select(t => (string)t!["name"]!).ToList();
    var results = items.Count > 0 && (string?)items[^1]["type"] == "function_call_output"
        ? items.AsEnumerable().Reverse().TakeWhile(i => (string?)i["type"] == "function_call_output").Select(i => (string?)i["output"] ?? "").Reverse().ToList()
        : null;
    var decision = Decide(results, items.LastOrDefault(i => (string?)i["role"] == "user")?["content"]?.ToString() ?? "", tools);
    var output = decision.Tool != null
        ? new JsonArray(new JsonObject { ["type"] = "function_call", ["call_id"] = decision.CallId, ["name"] = decision.Tool, ["arguments"] = decision.Arguments.ToJsonString() })
        : new JsonArray(new JsonObject
        {
            ["type"] = "message", ["role"] = "assistant",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = decision.Text })
        });
    var (input, outputTokens) = Usage(body, decision);
    return Results.Json(new JsonObject
    {
        ["id"] = "resp_" + decision.CallId, ["object"] = "response", ["model"] = (string?)body["model"], ["output"] = output,
        ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = outputTokens }
    });
}

IResult Messages(JsonObject body)
{
    var turns = (body["messages"] as JsonArray ?? []).Select(m => m!.AsObject()).ToList();
    var tools = (body["tools"] as JsonArray ?? []).Select(t => (string)t!["name"]!).ToList();
    List<JsonObject> Blocks(JsonObject? turn) => turn?["content"] is JsonArray blocks ? blocks.Select(b => b!.AsObject()).ToList()
        : turn?["content"] is JsonValue text ? [new JsonObject { ["type"] = "text", ["text"] = (string?)text }] : [];
    var lastBlocks = Blocks(turns.LastOrDefault());
    var results = lastBlocks.Count > 0 && lastBlocks.All(b => (string?)b["type"] == "tool_result")
        ? lastBlocks.Select(b => b["content"]?.ToString() ?? "").ToList()
        : null;
    var userText = string.Join("\n", lastBlocks.Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"]));
    var decision = Decide(results, userText, tools);
    var content = decision.Tool != null
        ? new JsonArray(new JsonObject { ["type"] = "tool_use", ["id"] = decision.CallId, ["name"] = decision.Tool, ["input"] = decision.Arguments })
        : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = decision.Text });
    var (input, output) = Usage(body, decision);
    return Results.Json(new JsonObject
    {
        ["id"] = "msg_" + decision.CallId, ["type"] = "message", ["role"] = "assistant", ["model"] = (string?)body["model"], ["content"] = content,
        ["stop_reason"] = decision.Tool != null ? "tool_use" : "end_turn",
        ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = output }
    });
}

Decision Decide(List<string>? toolResults, string userText, List<string> tools)
{
    // Ids come from one counter shared by all endpoints, so they run call_1, call_2 and so on,
    // unlike the opaque ids of the real APIs. Interlocked keeps concurrent requests from getting
    // the same number.
    var callId = "call_" + Interlocked.Increment(ref counter);
    if (toolResults != null)
        return new Decision("Tool results:\n" + string.Join("\n", toolResults), null, new JsonObject(), callId);

    var tool = tools.Where(t => Regex.IsMatch(userText, $@"(?<![\w]){Regex.Escape(t)}(?![\w])")).OrderByDescending(t => t.Length).FirstOrDefault();
    if (tool != null)
    {
        var start = userText.IndexOf('{');
        var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(start >= 0 ? userText[start..] : ""));
        var arguments = start >= 0 ? JsonNode.Parse(ref reader)!.AsObject() : new JsonObject();
        return new Decision(string.Empty, tool, arguments, callId);
    }
    return new Decision(userText, null, new JsonObject(), callId);
}

// Token counts are a quarter of the character length of the request JSON and of the answer text
// plus arguments, at least 1 each; the real APIs count tokens with the model's tokenizer.
static (int Input, int Output) Usage(JsonObject body, Decision decision) =>
    (Math.Max(1, body.ToJsonString().Length / 4), Math.Max(1, (decision.Text.Length + decision.Arguments.ToJsonString().Length) / 4));

record Decision(string Text, string? Tool, JsonObject Arguments, string CallId);
