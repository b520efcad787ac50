/*
 * Builds a chat-completions request from the system prompt and messages, posts it and reads the
 * first choice back. Tool calls go out as function entries whose arguments are JSON text, tool
 * results as tool-role messages tied by tool_call_id, and tools as function definitions with their
 * schema as parameters. Authentication is a Bearer Authorization header or, when useApiKey is set,
 * an api-key header, and it is added only when a key is given.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// An OpenAI-compatible chat-completions endpoint: OpenAI itself, Azure OpenAI (deployment path
/// and api-key header) or any other server speaking the same protocol.
/// </summary>
public sealed class GenericLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string? _apiKey;
    private readonly string _model;
    private readonly bool _useApiKey;
    private readonly int? _maxTokens;

    public GenericLlmClient(string baseUrl, string? apiKey, string model, int timeoutSeconds,
        string chatPath = "v1/chat/completions", bool useApiKey = false, int? maxTokens = null)
    {
        _http = LlmHttp.CreateClient(timeoutSeconds);
        // Trimming both sides joins base and path with exactly one slash, whichever of them
        // carried it.
        _url = baseUrl.TrimEnd('/') + "/" + chatPath.TrimStart('/');
        _apiKey = apiKey;
        _model = model;
        _useApiKey = useApiKey;
        _maxTokens = maxTokens;
    }

    public async Task<LlmResponse> CompleteAsync(string systemPrompt, PreparedRequest request,
        IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default)
    {
        var messages = new JsonArray();
        // An empty prompt adds no system message; otherwise the system message always comes first.
        if (!string.IsNullOrEmpty(systemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = systemPrompt });
        foreach (var m in request.Messages)
        {
            // Null content is sent as an empty string, also on assistant messages that only carry
            // tool calls.
            var message = new JsonObject { ["role"] = m.Role, ["content"] = m.Content ?? string.Empty };
            if (m.ToolCallId != null)
                message["tool_call_id"] = m.ToolCallId;
            if (m.ToolCalls is { Count: > 0 })
            {
                message["tool_calls"] = new JsonArray(m.ToolCalls.Select(tc => (JsonNode)new JsonObject
                {
                    ["id"] = tc.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = tc.ToolName, ["arguments"] = LlmHttp.ArgumentsText(tc.Arguments) }
                }).ToArray());
            }
            messages.Add(message);
        }

        var body = new JsonObject { ["model"] = _model, ["messages"] = messages };
        if (tools.Count > 0)
        {
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = LlmHttp.Schema(t.InputSchema) }
            }).ToArray());
        }
        // max_tokens is sent only when given; otherwise the field is left out.
        if (_maxTokens is int max)
            body["max_tokens"] = max;

        var headers = new List<KeyValuePair<string, string>>();
        if (!string.IsNullOrEmpty(_apiKey))
            headers.Add(_useApiKey ? new("api-key", _apiKey) : new("Authorization", "Bearer " + _apiKey));

        var answer = await LlmHttp.PostAsync(_http, _url, body, headers, ct);
        // Only the first choice is read, and a missing or empty choices array makes this indexing
        // throw.
        var message0 = answer.GetProperty("choices")[0].GetProperty("message");
        // arguments is kept as received; when it is a string, ArgumentsText sends it back
        // unchanged on the next call.
        var toolCalls = message0.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array
            ? calls.EnumerateArray().Select(c => new ToolCall
            {
                Id = LlmHttp.Str(c, "id"),
                ToolName = LlmHttp.Str(c.GetProperty("function"), "name"),
                Arguments = c.GetProperty("function").GetProperty("arguments").Clone()
            }).ToList()
            : null;

        // A null content, as when the model only calls tools, becomes an empty string. Cached
        // prompt tokens come from prompt_tokens_details and count 0 when absent.
        return new LlmResponse
        {
            Content = LlmHttp.Str(message0, "content"),
            ToolCalls = toolCalls,
            ModelUsed = LlmHttp.Str(answer, "model"),
            InputTokens = LlmHttp.Int(answer, "usage", "prompt_tokens"),
            OutputTokens = LlmHttp.Int(answer, "usage", "completion_tokens"),
            CacheReadTokens = LlmHttp.Int(answer, "usage", "prompt_tokens_details", "cached_tokens")
        };
    }
}
