/*
 * Loads the provider entries of a JSON file into a lookup by id that ignores case, and hands back
 * one entry per id on request.
 */
using System.Text.Json;

namespace Dormetia.Agent.Runtime.Config;

/// <summary>
/// One entry of llm-providers.json.
/// </summary>
public sealed class LlmProvider
{
    public string Id { get; set; } = string.Empty;
    /// <summary>Generic, OpenAi, AzureOpenAi or Anthropic.</summary>
    public string Type { get; set; } = "Generic";
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string DefaultModel { get; set; } = string.Empty;
    public bool UseResponsesApi { get; set; }
    public string? AzureApiVersion { get; set; }
}

/// <summary>
/// The LLM providers of llm-providers.json ({"providers": [...]}).
/// </summary>
public sealed class LlmProviderLibrary
{
    private readonly Dictionary<string, LlmProvider> _providers;

    public LlmProviderLibrary(IEnumerable<LlmProvider> providers)
    {
        // ToDictionary throws on duplicate ids, and with the ignore-case comparer "Main" and
        // "main" also count as duplicates.
        _providers = providers.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
    }

    public static LlmProviderLibrary Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // The root must have a providers property, or GetProperty throws; a null deserialization
        // result gives an empty library.
        return new LlmProviderLibrary(doc.RootElement.GetProperty("providers").Deserialize<List<LlmProvider>>(AgentConfigLoader.JsonOptions) ?? []);
    }

    public LlmProvider Resolve(string providerId)
    {
        // A null id is looked up as the empty string, and an unknown id throws instead of
        // returning null.
        if (!_providers.TryGetValue(providerId ?? string.Empty, out var provider))
            throw new InvalidOperationException($"LLM provider '{providerId}' is not defined.");
        return provider;
    }
}
