/*
 * Lists the storage backends and embedding providers the factory selects between.
 */
namespace Dormetia.KnowledgeStore;

public enum KnowledgeBackend
{
    LiteDb,
}

public enum EmbeddingProviderType
{
    None,
    OpenAi,
    AzureOpenAi,
}
