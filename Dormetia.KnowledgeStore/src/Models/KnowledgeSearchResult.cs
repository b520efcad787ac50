namespace Dormetia.KnowledgeStore.Models;

public class KnowledgeSearchResult
{
    /// <summary>
    /// Always set by the store; the null! default only satisfies the compiler.
    /// </summary>
    public KnowledgeEntry Entry { get; set; } = null!;
    /// <summary>Similarity score — 1.0 = perfect match, 0.0 = no match.</summary>
    public float Score { get; set; }
}
