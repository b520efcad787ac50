namespace Dormetia.KnowledgeStore;

/// <summary>
/// Converts text into a vector embedding for similarity search.
/// Implementations: OpenAI, Azure OpenAI.
/// </summary>
public interface IEmbeddingProvider
{
    /// <summary>
    /// Vectors from one provider and model must share a length to be compared.
    /// </summary>
    Task<float[]> EmbedAsync(string text);
    int Dimensions { get; }
}
