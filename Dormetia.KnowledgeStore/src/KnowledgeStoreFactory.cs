/*
 * Builds a knowledge store from options. An embedding provider is created only when the options
 * report one as fully configured, and the store is then chosen by backend, with LiteDB as the only
 * case handled. Without a configured provider the store receives null, and the LiteDB store then
 * falls back to keyword search.
 */
namespace Dormetia.KnowledgeStore;

using Dormetia.KnowledgeStore.Stores;
using Dormetia.KnowledgeStore.Embeddings;

/// <summary>
/// Creates an IKnowledgeStore from a KnowledgeStoreOptions snapshot.
/// Configure all providers and backends in one place via KnowledgeStoreOptions.
/// </summary>
public static class KnowledgeStoreFactory
{
    public static IKnowledgeStore Create(KnowledgeStoreOptions options)
    {
        // If EmbeddingProvider is set but a required key or name is blank, IsEmbeddingConfigured
        // is false, so no exception is raised and the store runs without embeddings.
        IEmbeddingProvider? embedder = options.IsEmbeddingConfigured
            ? CreateEmbeddingProvider(options)
            : null;

        return options.Backend switch
        {
            KnowledgeBackend.LiteDb => new LiteDbKnowledgeStore(
                dbFilePath: options.LiteDbFilePath,
                embedder:   embedder),

            _ => throw new NotSupportedException(
                $"Backend '{options.Backend}' not yet implemented.")
        };
    }

    /// <summary>
    /// Public, so a provider can also be built on its own. Unlike Create, it throws
    /// InvalidOperationException when a required setting is null, and NotSupportedException for
    /// None.
    /// </summary>
    public static IEmbeddingProvider CreateEmbeddingProvider(KnowledgeStoreOptions options)
    {
        return options.EmbeddingProvider switch
        {
            EmbeddingProviderType.OpenAi =>
                new OpenAiEmbeddingProvider(
                    apiKey: options.OpenAiApiKey
                        ?? throw new InvalidOperationException("OpenAiApiKey required."),
                    model:  options.OpenAiEmbeddingModel ?? "text-embedding-3-small"),

            EmbeddingProviderType.AzureOpenAi =>
                new AzureOpenAiEmbeddingProvider(
                    resourceName:   options.AzureOpenAiResourceName
                        ?? throw new InvalidOperationException("AzureOpenAiResourceName required."),
                    deploymentName: options.AzureOpenAiDeploymentName
                        ?? throw new InvalidOperationException("AzureOpenAiDeploymentName required."),
                    apiKey:         options.AzureOpenAiApiKey
                        ?? throw new InvalidOperationException("AzureOpenAiApiKey required."),
                    apiVersion:     options.AzureOpenAiApiVersion ?? "2024-02-01"),

            _ => throw new NotSupportedException(
                $"Embedding provider '{options.EmbeddingProvider}' not supported. " +
                "Configure OpenAi or AzureOpenAi.")
        };
    }
}
