using Dormetia.KnowledgeStore;

namespace Dormetia.DocumentStore;

/// <summary>
/// Configuration for the document store.
/// </summary>
public class DocumentStoreOptions
{
    /// <summary>Root directory for all document storage.</summary>
    public string RootPath { get; set; } = "./documents";

    /// <summary>Maximum allowed file size in megabytes.</summary>
    public int MaxFileSizeMb { get; set; } = 50;

    /// <summary>
    /// Which embedding provider to use for semantic search.
    /// Without a configured provider, documents are
    /// stored without embeddings and only keyword search is available.
    /// </summary>
    public EmbeddingProviderType EmbeddingProvider { get; set; }

    /// <summary>OpenAI API key. Required when EmbeddingProvider = OpenAI.</summary>
    public string? OpenAiApiKey { get; set; }

    /// <summary>OpenAI embedding model.</summary>
    public string? OpenAiEmbeddingModel { get; set; }

    /// <summary>Azure OpenAI resource name (not full URL).</summary>
    public string? AzureOpenAiResourceName { get; set; }

    /// <summary>Azure OpenAI deployment name for the embedding model.</summary>
    public string? AzureOpenAiDeploymentName { get; set; }

    /// <summary>Azure OpenAI API key.</summary>
    public string? AzureOpenAiApiKey { get; set; }

    /// <summary>Azure OpenAI API version.</summary>
    public string? AzureOpenAiApiVersion { get; set; }

    /// <summary>
    /// True when a valid embedding provider has been configured.
    /// False means no provider or missing credentials.
    /// </summary>
    public bool IsEmbeddingConfigured =>
        EmbeddingProvider switch
        {
            EmbeddingProviderType.OpenAi =>
                !string.IsNullOrWhiteSpace(OpenAiApiKey),
            EmbeddingProviderType.AzureOpenAi =>
                !string.IsNullOrWhiteSpace(AzureOpenAiApiKey) &&
                !string.IsNullOrWhiteSpace(AzureOpenAiResourceName) &&
                !string.IsNullOrWhiteSpace(AzureOpenAiDeploymentName),
            _ => false
        };

    /// <summary>
    /// Converts to <see cref="KnowledgeStoreOptions"/> for reuse with
    /// <see cref="KnowledgeStoreFactory.CreateEmbeddingProvider"/>.
    /// </summary>
    internal KnowledgeStoreOptions ToKnowledgeStoreOptions() => new()
    {
        EmbeddingProvider = EmbeddingProvider,
        OpenAiApiKey = OpenAiApiKey,
        OpenAiEmbeddingModel = OpenAiEmbeddingModel,
        AzureOpenAiResourceName = AzureOpenAiResourceName,
        AzureOpenAiDeploymentName = AzureOpenAiDeploymentName,
        AzureOpenAiApiKey = AzureOpenAiApiKey,
        AzureOpenAiApiVersion = AzureOpenAiApiVersion
    };
}
