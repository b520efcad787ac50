/*
 * Sends only the new input of a Responses API turn. Tool messages become function_call_output
 * items and the others become role and content items; the system prompt goes as instructions, and
 * the previous response id continues the server's conversation. The answer's output items are read
 * back: the output_text parts of message items are joined, and function_call items become tool
 * calls. The answer's id is returned as ResponseId for the next call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// OpenAI's Responses API (/v1/responses): the server keeps the conversation, a call continues it
/// through previous_response_id and sends only what is new.
/// </summary>
public sealed class OpenAiResponsesLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string? _apiKey;
    private readonly string _model;
    private readonly int? _maxTokens;

    public OpenAiResponsesLlmClient(string baseUrl, string? apiKey, string model, int timeoutSeconds, int? maxTokens = null)
    {
        _http = LlmHttp.CreateClient(timeoutSeconds);
        _url = baseUrl.TrimEnd('/') + "/v1/responses";
        _apiKey = apiKey;
        _model = model;
        _maxTokens = maxTokens;
    }

    public async Task<LlmResponse> CompleteAsync(string systemPrompt, PreparedRequest request,
        IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default)
    {
        var input = new JsonArray();
        foreach (var m in request.Messages)
        {
            // A message's ToolCalls are not written into input; call_id ties a result to the
            // function_call it answers.
            if (m.Role == "tool")
                input.Add(new JsonObject { ["type"] = "function_call_output", ["call_id"] = m.ToolCallId, ["output"] = m.Content ?? string.Empty });
            else
                input.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content ?? string.Empty });
        }

        var body = new JsonObject { ["model"] = _model, ["input"] = input };
        if (!string.IsNullOrEmpty(systemPrompt))
            body["instructions"] = systemPrompt;
        if (request.PreviousResponseId != null)
            body["previous_response_id"] = request.PreviousResponseId;
        if (tools.Count > 0)
        {
            // Function tools here are flat objects with name and parameters at the top level, not
            // nested under function as in chat completions.
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function", ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = LlmHttp.Schema(t.InputSchema)
            }).ToArray());
        }
        if (_maxTokens is int max)
            body["max_output_tokens"] = max;

        // Only a Bearer header is built, and with no key no header is added.
        var headers = string.IsNullOrEmpty(_apiKey) ? [] : new List<KeyValuePair<string, string>> { new("Authorization", "Bearer " + _apiKey) };
        var answer = await LlmHttp.PostAsync(_http, _url, body, headers, ct);

        var text = new System.Text.StringBuilder();
        var toolCalls = new List<ToolCall>();
        foreach (var item in answer.GetProperty("output").EnumerateArray())
        {
            switch (LlmHttp.Str(item, "type"))
            {
                case "message":
                    // Content parts of other types are skipped, and items of other types fall
                    // through the switch unread.
                    foreach (var part in item.GetProperty("content").EnumerateArray().Where(p => LlmHttp.Str(p, "type") == "output_text"))
                        text.Append(LlmHttp.Str(part, "text"));
                    break;
                case "function_call":
                    // call_id, not the item's own id, becomes the ToolCall id, matching the
                    // call_id sent back in function_call_output.
                    toolCalls.Add(new ToolCall { Id = LlmHttp.Str(item, "call_id"), ToolName = LlmHttp.Str(item, "name"), Arguments = item.GetProperty("arguments").Clone() });
                    break;
            }
        }

        // ResponseId is empty when the answer has no id, and missing usage counts are 0.
        return new LlmResponse
        {
            Content = text.ToString(),
            ToolCalls = toolCalls.Count > 0 ? toolCalls : null,
            ModelUsed = LlmHttp.Str(answer, "model"),
            ResponseId = LlmHttp.Str(answer, "id"),
            InputTokens = LlmHttp.Int(answer, "usage", "input_tokens"),
            OutputTokens = LlmHttp.Int(answer, "usage", "output_tokens"),
            CacheReadTokens = LlmHttp.Int(answer, "usage", "input_tokens_details", "cached_tokens")
        };
    }
}
