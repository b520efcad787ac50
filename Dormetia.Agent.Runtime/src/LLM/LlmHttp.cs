/*
 * Holds the transport and JSON helpers that the model clients share. They build a client, post a
 * JSON body with extra headers, parse the answer, and read strings, integers, schemas and tool
 * arguments from JSON without throwing on missing parts.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// The HTTP call the model clients share: POST a JSON body, read a JSON answer.
/// </summary>
internal static class LlmHttp
{
    public static HttpClient CreateClient(int timeoutSeconds) =>
        new() { Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 120) };

    public static async Task<JsonElement> PostAsync(HttpClient http, string url, JsonObject body,
        IEnumerable<KeyValuePair<string, string>> headers, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        foreach (var (name, value) in headers)
        {
            // Authorization is parsed into scheme and parameter, so "Bearer k" becomes scheme
            // Bearer; other names are added without format checks.
            if (name == "Authorization")
                request.Headers.Authorization = AuthenticationHeaderValue.Parse(value);
            else
                request.Headers.TryAddWithoutValidation(name, value);
        }

        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"LLM call to {url} failed with {(int)response.StatusCode}: {text}");
        // Clone detaches the root from the parsed document, so callers can keep it.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Tool arguments as JSON text, whether given as an object or as a string.</summary>
    public static string ArgumentsText(JsonElement arguments) =>
        arguments.ValueKind switch
        {
            JsonValueKind.String => arguments.GetString() ?? "{}",
            JsonValueKind.Undefined or JsonValueKind.Null => "{}",
            _ => arguments.GetRawText()
        };

    public static JsonNode? Schema(JsonElement schema) =>
        schema.ValueKind == JsonValueKind.Undefined ? new JsonObject { ["type"] = "object" } : JsonNode.Parse(schema.GetRawText());

    public static int Int(JsonElement element, params string[] path)
    {
        foreach (var name in path)
        {
            // Example: the path usage, input_tokens on an answer without usage returns 0, and so
            // does a path that reaches a non-object on the way.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
                return 0;
        }
        return element.ValueKind == JsonValueKind.Number ? element.GetInt32() : 0;
    }

    public static string Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : string.Empty;
}
