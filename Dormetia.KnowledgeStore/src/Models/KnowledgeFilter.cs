/*
 * Optional criteria for searching and listing. A null field is ignored, string fields match
 * case-insensitively, and agents match when any listed agent appears on the entry.
 */
namespace Dormetia.KnowledgeStore.Models;

public class KnowledgeFilter
{
    public string[]?            AppliesToAgents  { get; set; }
    public KnowledgeEntryType?  Type             { get; set; }
    public string?              ProjectType      { get; set; }
    public string?              ProjectSubType   { get; set; }
    public string?              SourceType       { get; set; }
    public string?              TargetType       { get; set; }
    public bool?                ValidatedByHuman { get; set; }
}
