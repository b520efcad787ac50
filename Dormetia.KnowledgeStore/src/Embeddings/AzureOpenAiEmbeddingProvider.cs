/*
 * Turns one text into an embedding vector by POSTing it as JSON to an Azure OpenAI deployment's
 * embeddings endpoint, then reading the first vector from the response's data array. The
 * constructor builds the full request URL and a client carrying the key header once, so each
 * EmbedAsync call only serializes and posts.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Dormetia.KnowledgeStore.Embeddings;

/// <summary>
/// IEmbeddingProvider backed by Azure OpenAI text-embedding-ada-002 or text-embedding-3.
/// </summary>
public class AzureOpenAiEmbeddingProvider : IEmbeddingProvider
{
    private readonly HttpClient _http;
    private readonly string     _endpoint;

    public int Dimensions => 1536;

    public AzureOpenAiEmbeddingProvider(
        string resourceName,
        string deploymentName,
        string apiKey,
        string apiVersion = "2024-02-01")
    {
        _endpoint = $"https://{resourceName}.openai.azure.com/openai/deployments/{deploymentName}/embeddings?api-version={apiVersion}";
        _http = new HttpClient();
        _http.DefaultRequestHeaders.Add("api-key", apiKey);
    }

    public async Task<float[]> EmbedAsync(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        string json = JsonSerializer.Serialize(new { input = text });
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        HttpResponseMessage response = await _http.PostAsync(_endpoint, content);
        // A failing status becomes an HttpRequestException that carries the numeric and named
        // status plus the raw response body, so the caller sees the service's own error text.
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(
                $"Azure OpenAI {(int)response.StatusCode} {response.StatusCode}\n" +
                $"Response: {body}",
                null,
                response.StatusCode);
        }
        using JsonDocument doc = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync());
        // Only the first item of data is read, because exactly one input string is sent per
        // request.
        return doc.RootElement
                  .GetProperty("data")[0]
                  .GetProperty("embedding")
                  .Deserialize<float[]>()!;
    }
}
