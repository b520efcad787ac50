/*
 * Turns one text into an embedding vector by POSTing the text and model name as JSON to the OpenAI
 * embeddings endpoint with a bearer token, then reading the first vector in the response's data
 * array. The client and its Authorization header are set up once in the constructor and reused for
 * every call.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Dormetia.KnowledgeStore.Embeddings;

/// <summary>
/// IEmbeddingProvider backed by OpenAI text-embedding-3-small.
/// </summary>
public class OpenAiEmbeddingProvider : IEmbeddingProvider
{
    private const string DefaultModel = "text-embedding-3-small";
    private const string Endpoint     = "https://api.openai.com/v1/embeddings";

    private readonly HttpClient _http;
    private readonly string     _model;

    public int Dimensions => 1536;

    public OpenAiEmbeddingProvider(string apiKey, string model = DefaultModel)
    {
        _model = model;
        _http  = new HttpClient();
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
    }

    public async Task<float[]> EmbedAsync(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        string json = JsonSerializer.Serialize(new { input = text, model = _model });
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        HttpResponseMessage response = await _http.PostAsync(Endpoint, content);
        // Unlike the Azure provider, a failing status throws here without the response body in the
        // message.
        response.EnsureSuccessStatusCode();
        using JsonDocument doc = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync());
        return doc.RootElement
                  .GetProperty("data")[0]
                  .GetProperty("embedding")
                  .Deserialize<float[]>()!;
    }
}
