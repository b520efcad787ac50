/*
 * Contract for storing, searching and curating knowledge entries and one postmortem per project.
 * Entries are added, listed, looked up or deleted by id or slug, and moved through an
 * approve/reject review queue, and missing embeddings can be regenerated.
 */
using Dormetia.KnowledgeStore.Models;

namespace Dormetia.KnowledgeStore;

public interface IKnowledgeStore
{
    Task<IEnumerable<KnowledgeSearchResult>> SearchAsync(string query, KnowledgeFilter? filter = null, int topK = 5);
    Task<string> AddEntryAsync(KnowledgeEntry entry);
    Task<ProjectPostmortem?> GetPostmortemAsync(string projectId);
    Task SavePostmortemAsync(ProjectPostmortem postmortem);
    Task<IEnumerable<KnowledgeEntry>> ListPendingReviewAsync();
    Task ApproveEntryAsync(string entryId);
    Task RejectEntryAsync(string entryId);
    Task<IEnumerable<KnowledgeEntry>> ListEntriesAsync(KnowledgeFilter? filter = null, int skip = 0, int take = 20);
    Task<KnowledgeEntry?> GetEntryByIdAsync(string idOrSlug);
    Task<bool> DeleteEntryAsync(string idOrSlug);
    Task<int> ReindexMissingEmbeddingsAsync();
}
