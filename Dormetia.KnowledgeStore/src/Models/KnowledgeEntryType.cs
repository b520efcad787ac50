/*
 * Categories of knowledge entry; the store can filter on this value.
 */
namespace Dormetia.KnowledgeStore.Models;

public enum KnowledgeEntryType
{
    Rule,
    AntiPattern,
    Decision,
    Postmortem
}
