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
/// The LLM providers of llm-providers.json ({"providers": [...]}); an ApiKey of the form
/// "env:NAME" is read from that environment variable.
/// </summary>
public sealed class LlmProviderLibrary
{
    private readonly Dictionary<string, LlmProvider> _providers;

    public LlmProviderLibrary(IEnumerable<LlmProvider> providers)
    {
        _providers = providers.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
    }

    public static LlmProviderLibrary Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var list = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("providers");
        return new LlmProviderLibrary(list.Deserialize<List<LlmProvider>>(AgentConfigLoader.JsonOptions) ?? []);
    }

    public LlmProvider Resolve(string providerId)
    {
        if (!_providers.TryGetValue(providerId ?? string.Empty, out var provider))
            throw new InvalidOperationException($"LLM provider '{providerId}' is not defined.");
        if (provider.ApiKey is { } key && key.StartsWith("env:", StringComparison.Ordinal))
            provider.ApiKey = Environment.GetEnvironmentVariable(key[4..]);
        return provider;
    }
}
