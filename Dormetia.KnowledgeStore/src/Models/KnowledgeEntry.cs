/*
 * One stored knowledge item, persisted in LiteDB with Id as its document key. It holds text
 * content, classification fields matched by the store's filter, review state and an optional
 * embedding vector.
 */
using LiteDB;

namespace Dormetia.KnowledgeStore.Models;

public class KnowledgeEntry
{
    [BsonId]
    public string    Id               { get; set; } = Guid.NewGuid().ToString();
    public string?   SlugId           { get; set; } // human-readable ID
    public KnowledgeEntryType Type    { get; set; }
    public string    Content          { get; set; } = string.Empty;
    public string?   ProjectType      { get; set; }
    public string?   ProjectSubType   { get; set; }
    public string?   SourceType       { get; set; }
    public string?   TargetType       { get; set; }
    /// <summary>
    /// Defaults to an empty array, which any non-empty agent filter never matches.
    /// </summary>
    public string[]  AppliesToAgents  { get; set; } = [];
    public string?   ProjectId        { get; set; }
    public float     Confidence       { get; set; } = 1.0f;
    public string?   Evidence         { get; set; }
    public bool      ValidatedByHuman { get; set; }
    public DateTime  CreatedAt        { get; set; } = DateTime.UtcNow;
    public float[]?  Embedding        { get; set; }
}
