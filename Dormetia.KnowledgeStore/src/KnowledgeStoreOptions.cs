/*
 * Holds every setting the factory reads: the backend choice, the embedding provider choice with
 * its per-provider credentials, and the LiteDB file path. IsEmbeddingConfigured decides whether
 * the factory builds an embedder at all.
 */
namespace Dormetia.KnowledgeStore;

/// <summary>
/// Configuration for the Knowledge Store storage backend.
/// </summary>
public class KnowledgeStoreOptions
{
    /// <summary>Storage backend. Defaults to LiteDb.</summary>
    public KnowledgeBackend Backend { get; set; } = KnowledgeBackend.LiteDb;

    // ── Embedding ──────────────────────────────────────────────────────────

    public EmbeddingProviderType EmbeddingProvider { get; set; } = EmbeddingProviderType.None;

    // OpenAI
    public string? OpenAiApiKey         { get; set; }
    public string? OpenAiEmbeddingModel { get; set; }

    // Azure OpenAI
    public string? AzureOpenAiResourceName   { get; set; }
    public string? AzureOpenAiDeploymentName { get; set; }
    public string? AzureOpenAiApiKey         { get; set; }
    public string? AzureOpenAiApiVersion     { get; set; }

    /// <summary>
    /// True only when the selected provider's required values are non-blank: the key for OpenAI,
    /// and the key, resource and deployment for Azure. Model and API version are optional because
    /// the factory supplies defaults, and None gives false.
    /// </summary>
    public bool IsEmbeddingConfigured => EmbeddingProvider switch
    {
        EmbeddingProviderType.OpenAi      => !string.IsNullOrWhiteSpace(OpenAiApiKey),
        EmbeddingProviderType.AzureOpenAi => !string.IsNullOrWhiteSpace(AzureOpenAiApiKey) &&
                                             !string.IsNullOrWhiteSpace(AzureOpenAiResourceName) &&
                                             !string.IsNullOrWhiteSpace(AzureOpenAiDeploymentName),
        _ => false
    };

    // ── LiteDB ─────────────────────────────────────────────────────────────

    /// <summary>Path to the LiteDB .db file. Defaults to ./knowledge.db</summary>
    public string LiteDbFilePath { get; set; } = "./knowledge.db";


}
