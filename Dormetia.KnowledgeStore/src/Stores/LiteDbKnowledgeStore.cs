/*
 * Stores knowledge entries and postmortems in two collections of one LiteDB file and answers
 * searches over them. With an embedding provider, text is embedded on add, on approval or on
 * reindex, and searches rank entries that have vectors by cosine similarity to the query's vector.
 * Without a provider, searches score entries by the share of query words found in their content.
 * Writes take a single semaphore around the database call, while network embedding calls happen
 * outside it. Searching and listing load the whole entries collection, then filter and sort in
 * memory with PassesFilter.
 */
using LiteDB;
using Dormetia.KnowledgeStore.Embeddings;
using Dormetia.KnowledgeStore.Models;

namespace Dormetia.KnowledgeStore.Stores;

/// <summary>
/// Knowledge store backed by LiteDB — free, file-based, no external dependencies.
///
/// Semantic search uses cosine similarity when an IEmbeddingProvider is supplied.
/// Falls back to keyword search when embedding provider is null.
/// </summary>
public class LiteDbKnowledgeStore : IKnowledgeStore, IDisposable
{
    private readonly LiteDatabase                             _db;
    private readonly ILiteCollection<KnowledgeEntry>          _entries;
    private readonly ILiteCollection<ProjectPostmortem>       _postmortems;
    private readonly IEmbeddingProvider?                      _embedder;
    /// <summary>
    /// Serialises writes within this instance. It is held only around database calls, so slow
    /// embedding requests do not block other writers.
    /// </summary>
    private readonly SemaphoreSlim                            _writeLock = new(1, 1);

    public LiteDbKnowledgeStore(string dbFilePath, IEmbeddingProvider? embedder = null)
    {
        _embedder = embedder;

        // The path is resolved to absolute first so that a bare file name still yields its folder,
        // which is created if absent before LiteDB opens the file.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(dbFilePath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var connString = new ConnectionString
        {
            Filename = dbFilePath,
            Connection = LiteDB.ConnectionType.Shared  // allows multiple readers
        };

        _db          = new LiteDatabase(connString);
        _entries     = _db.GetCollection<KnowledgeEntry>("knowledge_entries");
        _postmortems = _db.GetCollection<ProjectPostmortem>("project_postmortems");

        // index for approval queue and filtering
        _entries.EnsureIndex(x => x.Type);
        _entries.EnsureIndex(x => x.ValidatedByHuman);
        _entries.EnsureIndex(x => x.ProjectType);
        _entries.EnsureIndex(x => x.SourceType);
        _entries.EnsureIndex(x => x.TargetType);
        _postmortems.EnsureIndex(x => x.ProjectId);
    }

    // ------------------------------------------------------------------
    // Search
    // ------------------------------------------------------------------

    public async Task<IEnumerable<KnowledgeSearchResult>> SearchAsync(
        string query, KnowledgeFilter? filter = null, int topK = 5)
    {
        // With no embedder, the query goes to keyword matching, so the same query gives different
        // scores and ranking depending on configuration.
        if (_embedder is null)
            return KeywordSearch(query, filter, topK);

        // The provider is called before the database is touched, and a provider exception
        // propagates to the caller.
        float[] queryVector = await _embedder.EmbedAsync(query);

        // Entries without a vector are excluded, so they stay invisible to semantic search until
        // they are added, approved or reindexed with an embedder.
        List<KnowledgeEntry> candidates = _entries.FindAll()
            .Where(e => e.Embedding is not null && e.Embedding.Length > 0 && PassesFilter(e, filter))
            .ToList();

        if (candidates.Count == 0) return [];

        // Every candidate is scored, then sorted by descending score and cut to topK. The sequence
        // is lazy, so scoring runs when the caller enumerates it. A stored vector whose length
        // differs from the query's makes CosineSimilarity throw.
        return candidates
            .Select(e => new KnowledgeSearchResult
            {
                Entry = e,
                Score = CosineSimilarity(queryVector, e.Embedding!)
            })
            .OrderByDescending(r => r.Score)
            .Take(topK);
    }

    private IEnumerable<KnowledgeSearchResult> KeywordSearch(
        string query, KnowledgeFilter? filter, int topK)
    {
        // Terms are split on spaces only, so "retry, backoff" yields "retry," and "backoff". Each
        // term is then tested as a case-insensitive substring of the content.
        string[] terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return _entries.FindAll()
            .Where(e => PassesFilter(e, filter))
            .Select(e =>
            {
                int hits = terms.Count(t =>
                    e.Content.Contains(t, StringComparison.OrdinalIgnoreCase));
                return new KnowledgeSearchResult
                {
                    Entry = e,
                    Score = terms.Length > 0 ? (float)hits / terms.Length : 0f
                };
            })
            .Where(r => r.Score > 0)
            .OrderByDescending(r => r.Score)
            .Take(topK);
    }

    // ------------------------------------------------------------------
    // Write
    // ------------------------------------------------------------------

    public async Task<string> AddEntryAsync(KnowledgeEntry entry)
    {
        // Embedding happens before the lock is taken, and any vector already on the entry is
        // replaced.
        if (_embedder is not null)
            entry.Embedding = await _embedder.EmbedAsync(entry.Content);

        await _writeLock.WaitAsync();
        try
        {
            // CreatedAt is always reset to now, so upserting an existing Id moves that entry to
            // the top of ListEntriesAsync's newest-first order.
            entry.CreatedAt = DateTime.UtcNow;
            if (string.IsNullOrWhiteSpace(entry.Id))
                entry.Id = Guid.NewGuid().ToString();

            // Because this is an upsert, an entry whose Id already exists is overwritten whole
            // rather than rejected.
            _entries.Upsert(entry);
            return entry.Id;
        }
        finally { _writeLock.Release(); }
    }

    public async Task SavePostmortemAsync(ProjectPostmortem postmortem)
    {
        await _writeLock.WaitAsync();
        try
        {
            // Resaving a postmortem resets its CreatedAt; ApprovedAt is left as the caller set it.
            postmortem.CreatedAt = DateTime.UtcNow;
            _postmortems.Upsert(postmortem);
        }
        finally { _writeLock.Release(); }
    }

    // ------------------------------------------------------------------
    // Read
    // ------------------------------------------------------------------

    public Task<ProjectPostmortem?> GetPostmortemAsync(string projectId)
        => Task.FromResult(_postmortems.FindOne(p => p.ProjectId == projectId));

    // ------------------------------------------------------------------
    // Approval queue
    // ------------------------------------------------------------------

    public Task<IEnumerable<KnowledgeEntry>> ListPendingReviewAsync()
        => Task.FromResult<IEnumerable<KnowledgeEntry>>(
            _entries.Find(e => !e.ValidatedByHuman, limit: int.MaxValue)
                    .OrderBy(e => e.CreatedAt));

    /// <summary>
    /// The entry is read and then written under two separate lock holds, so the embedding request
    /// runs while the lock is free. An unknown id throws KeyNotFoundException before anything
    /// changes.
    /// </summary>
    public async Task ApproveEntryAsync(string entryId)
    {
        await _writeLock.WaitAsync();
        KnowledgeEntry entry;
        try
        {
            entry = _entries.FindById(entryId)
                ?? throw new KeyNotFoundException($"Entry '{entryId}' not found.");
        }
        finally { _writeLock.Release(); }

        entry.ValidatedByHuman = true;

        // Generate embedding at approval time if it is missing.
        if (_embedder is not null && (entry.Embedding is null || entry.Embedding.Length == 0))
            entry.Embedding = await _embedder.EmbedAsync(entry.Content);

        await _writeLock.WaitAsync();
        try   { _entries.Update(entry); }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Rejection deletes the entry outright, and an unknown id is ignored without error.
    /// </summary>
    public async Task RejectEntryAsync(string entryId)
    {
        await _writeLock.WaitAsync();
        try   { _entries.Delete(entryId); }
        finally { _writeLock.Release(); }
    }

    // ------------------------------------------------------------------
    // Entry management
    // ------------------------------------------------------------------

    public Task<IEnumerable<KnowledgeEntry>> ListEntriesAsync(
        KnowledgeFilter? filter = null, int skip = 0, int take = 20)
        => Task.FromResult<IEnumerable<KnowledgeEntry>>(
            _entries.FindAll()
                .Where(e => PassesFilter(e, filter))
                .OrderByDescending(e => e.CreatedAt)
                .Skip(skip)
                .Take(take));

    /// <summary>
    /// The Id lookup comes first, so a slug equal to another entry's Id resolves to that entry. If
    /// several entries share a slug, FindOne returns one of them.
    /// </summary>
    public Task<KnowledgeEntry?> GetEntryByIdAsync(string idOrSlug)
    {
        // Try GUID lookup first, then fall back to SlugId scan
        KnowledgeEntry? entry = _entries.FindById(idOrSlug);
        entry ??= _entries.FindOne(e => e.SlugId == idOrSlug);
        return Task.FromResult(entry);
    }

    /// <summary>
    /// Uses the same id-then-slug order as GetEntryByIdAsync, inside one lock hold. Only one entry
    /// is removed even if a slug is shared, and false is returned when neither lookup matches.
    /// </summary>
    public async Task<bool> DeleteEntryAsync(string idOrSlug)
    {
        await _writeLock.WaitAsync();
        try
        {
            // Try GUID delete first
            if (_entries.Delete(idOrSlug)) return true;
            // Fall back to SlugId lookup
            KnowledgeEntry? entry = _entries.FindOne(e => e.SlugId == idOrSlug);
            if (entry is null) return false;
            _entries.Delete(entry.Id);
            return true;
        }
        finally { _writeLock.Release(); }
    }

    public async Task<int> ReindexMissingEmbeddingsAsync()
    {
        // Without an embedder, nothing is embedded and 0 is reported.
        if (_embedder is null) return 0;

        // The list is materialised first so that the collection is not being enumerated while
        // updates run. Each entry is then embedded and saved one at a time.
        List<KnowledgeEntry> missing = _entries.FindAll()
            .Where(e => e.Embedding is null || e.Embedding.Length == 0)
            .ToList();

        foreach (KnowledgeEntry entry in missing)
        {
            // A provider failure stops the loop and throws. Entries already updated stay saved,
            // and the rest remain without vectors.
            entry.Embedding = await _embedder.EmbedAsync(entry.Content);
            await _writeLock.WaitAsync();
            try   { _entries.Update(entry); }
            finally { _writeLock.Release(); }
        }

        // Returns the number found missing, which equals the number updated when no call fails.
        return missing.Count;
    }

    // ------------------------------------------------------------------
    // Filtering
    // ------------------------------------------------------------------

    private static bool PassesFilter(KnowledgeEntry e, KnowledgeFilter? f)
    {
        // A null filter accepts everything. Each non-null criterion must hold, so criteria combine
        // with AND.
        if (f is null) return true;
        if (f.Type is not null && e.Type != f.Type) return false;
        if (f.ValidatedByHuman is not null && e.ValidatedByHuman != f.ValidatedByHuman) return false;
        // A set filter value fails against a null entry field, since string.Equals with one null
        // argument is false.
        if (f.ProjectType is not null &&
            !string.Equals(e.ProjectType, f.ProjectType, StringComparison.OrdinalIgnoreCase)) return false;
        if (f.ProjectSubType is not null &&
            !string.Equals(e.ProjectSubType, f.ProjectSubType, StringComparison.OrdinalIgnoreCase)) return false;
        if (f.SourceType is not null &&
            !string.Equals(e.SourceType, f.SourceType, StringComparison.OrdinalIgnoreCase)) return false;
        if (f.TargetType is not null &&
            !string.Equals(e.TargetType, f.TargetType, StringComparison.OrdinalIgnoreCase)) return false;
        // A null or empty agent list is ignored. Otherwise one shared agent name suffices,
        // compared case-insensitively: a filter of [Planner, Coder] matches an entry tagged
        // [coder].
        if (f.AppliesToAgents?.Length > 0 &&
            !f.AppliesToAgents.Any(a =>
                e.AppliesToAgents.Contains(a, StringComparer.OrdinalIgnoreCase))) return false;
        return true;
    }

    // ------------------------------------------------------------------
    // Math
    // ------------------------------------------------------------------

    private static float CosineSimilarity(float[] a, float[] b)
    {
        // Equal lengths hold only when every stored vector and the query come from providers with
        // the same output size.
        if (a.Length != b.Length)
            throw new ArgumentException("Embedding dimension mismatch.");
        double dot = 0, magA = 0, magB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            // Each product is computed in float and then summed in double.
            dot  += a[i] * b[i];
            magA += a[i] * a[i];
            magB += b[i] * b[i];
        }
        // A zero vector has no direction, so its similarity is defined as 0 rather than dividing
        // by zero.
        if (magA == 0 || magB == 0) return 0f;
        // The result lies in [-1, 1]. For a=(1,0) and b=(1,1), a dot product of 1 divided by 1×√2
        // gives about 0.707.
        return (float)(dot / (Math.Sqrt(magA) * Math.Sqrt(magB)));
    }

    // ------------------------------------------------------------------
    // Dispose
    // ------------------------------------------------------------------

    public void Dispose()
    {
        // Closes the LiteDB file, then releases the write semaphore.
        _db.Dispose();
        _writeLock.Dispose();
    }
}
