/*
 * Translates the runtime's message list into a Messages API request, posts it and maps the answer
 * back. Tool messages become tool_result blocks in user turns, and assistant tool calls become
 * tool_use blocks. A message's cache mark goes on its last block, and the system prompt may carry
 * its own mark from the request metadata. The answer's text blocks are joined, its tool_use blocks
 * become tool calls, and token and cache counts are taken from usage.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// Anthropic's Messages API at ANTHROPIC_BASE_URL (default https://api.anthropic.com), with
/// prompt caching where the conversation manager marks it.
/// </summary>
public sealed class AnthropicLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;
    private readonly string _model;
    private readonly int _maxTokens;

    public AnthropicLlmClient(string? apiKey, string model, int timeoutSeconds, int maxTokens)
    {
        _http = LlmHttp.CreateClient(timeoutSeconds);
        _apiKey = apiKey;
        _model = model;
        _maxTokens = maxTokens;
    }

    public async Task<LlmResponse> CompleteAsync(string systemPrompt, PreparedRequest request,
        IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default)
    {
        var messages = new JsonArray();
        foreach (var m in request.Messages)
        {
            var blocks = new JsonArray();
            if (m.Role == "tool")
            {
                // A null tool result is sent as empty content; ToolCallId links it to the tool_use
                // block with the same id.
                blocks.Add(new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = m.ToolCallId, ["content"] = m.Content ?? string.Empty });
            }
            else
            {
                // A message with no content and no tool calls gets an empty block list and no
                // cache mark.
                if (!string.IsNullOrEmpty(m.Content))
                    blocks.Add(new JsonObject { ["type"] = "text", ["text"] = m.Content });
                foreach (var tc in m.ToolCalls ?? [])
                    blocks.Add(new JsonObject { ["type"] = "tool_use", ["id"] = tc.Id, ["name"] = tc.ToolName, ["input"] = JsonNode.Parse(LlmHttp.ArgumentsText(tc.Arguments)) });
            }
            if (m.CacheControl != null && blocks.Count > 0)
                blocks[^1]!["cache_control"] = new JsonObject { ["type"] = m.CacheControl };

            // Tool results are sent as a user turn; consecutive results share one.
            var role = m.Role == "tool" ? "user" : m.Role;
            // Example: an assistant turn with two tool_use blocks, followed by two tool messages,
            // gives one user turn holding both tool_result blocks. A previous user turn with any
            // text block makes the result start a new turn.
            if (m.Role == "tool" && messages.Count > 0 && messages[^1]!["role"]!.GetValue<string>() == "user"
                && messages[^1]!["content"]!.AsArray().All(b => b!["type"]!.GetValue<string>() == "tool_result"))
            {
                // Each block is detached from blocks before it is added, because a JsonNode may
                // belong to only one parent.
                foreach (var b in blocks.ToList()) { blocks.Remove(b); messages[^1]!["content"]!.AsArray().Add(b); }
                continue;
            }
            messages.Add(new JsonObject { ["role"] = role, ["content"] = blocks });
        }

        var system = new JsonObject { ["type"] = "text", ["text"] = systemPrompt ?? string.Empty };
        // The metadata value is written as the cache type string, the same way message marks are.
        if (request.ProviderMetadata?.TryGetValue("system_cache_control", out var cache) == true)
            system["cache_control"] = new JsonObject { ["type"] = cache.ToString() };

        var body = new JsonObject
        {
            ["model"] = _model,
            ["max_tokens"] = _maxTokens,
            ["system"] = new JsonArray(system),
            ["messages"] = messages
        };
        if (tools.Count > 0)
        {
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
            {
                ["name"] = t.Name, ["description"] = t.Description, ["input_schema"] = LlmHttp.Schema(t.InputSchema)
            }).ToArray());
        }

        var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") is { Length: > 0 } configured ? configured : "https://api.anthropic.com";
        var headers = new List<KeyValuePair<string, string>> { new("anthropic-version", "2023-06-01") };
        // The key header is added only when a key is set.
        if (!string.IsNullOrEmpty(_apiKey))
            headers.Add(new("x-api-key", _apiKey));
        var answer = await LlmHttp.PostAsync(_http, baseUrl.TrimEnd('/') + "/v1/messages", body, headers, ct);

        var text = new System.Text.StringBuilder();
        var toolCalls = new List<ToolCall>();
        // Blocks of other types are skipped, and LlmHttp.Int turns missing usage counts into 0.
        foreach (var block in answer.GetProperty("content").EnumerateArray())
        {
            if (LlmHttp.Str(block, "type") == "text")
                text.Append(LlmHttp.Str(block, "text"));
            else if (LlmHttp.Str(block, "type") == "tool_use")
                toolCalls.Add(new ToolCall { Id = LlmHttp.Str(block, "id"), ToolName = LlmHttp.Str(block, "name"), Arguments = block.GetProperty("input").Clone() });
        }

        return new LlmResponse
        {
            Content = text.ToString(),
            ToolCalls = toolCalls.Count > 0 ? toolCalls : null,
            ModelUsed = LlmHttp.Str(answer, "model"),
            InputTokens = LlmHttp.Int(answer, "usage", "input_tokens"),
            OutputTokens = LlmHttp.Int(answer, "usage", "output_tokens"),
            CacheCreationTokens = LlmHttp.Int(answer, "usage", "cache_creation_input_tokens"),
            CacheReadTokens = LlmHttp.Int(answer, "usage", "cache_read_input_tokens")
        };
    }
}
