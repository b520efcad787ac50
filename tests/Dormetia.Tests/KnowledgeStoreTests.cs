/*
 * Exercises the knowledge store, with each test opening a store from the factory on a LiteDB file
 * in a fresh temporary folder. One test runs a single store through text search and its filters,
 * human review, listing with paging, lookup and deletion. Others check that postmortems are kept
 * one per project, and that the factory rejects incomplete or default embedding settings.
 */
using Dormetia.KnowledgeStore;
using Dormetia.KnowledgeStore.Models;
using Xunit;

namespace Dormetia.Tests;

public class KnowledgeStoreTests
{
    /// <summary>
    /// TestFolders.New returns a new folder on every call, so no test sees entries written by
    /// another.
    /// </summary>
    private static IKnowledgeStore NewStore() =>
        KnowledgeStoreFactory.Create(new KnowledgeStoreOptions { LiteDbFilePath = Path.Combine(TestFolders.New(), "db", "knowledge.db") });

    [Fact]
    public async Task Entries_are_searched_filtered_reviewed_and_deleted()
    {
        var store = NewStore();
        var rule = await store.AddEntryAsync(new KnowledgeEntry { SlugId = "bk-rule", Type = KnowledgeEntryType.Rule, Content = "Every hub needs a business key", SourceType = "SqlServer", AppliesToAgents = ["modeler"], ValidatedByHuman = true });
        var draft = await store.AddEntryAsync(new KnowledgeEntry { Type = KnowledgeEntryType.Decision, Content = "Use a business key per satellite", SourceType = "Oracle" });
        await store.AddEntryAsync(new KnowledgeEntry { Type = KnowledgeEntryType.AntiPattern, Content = "Nothing relevant here" });

        // The rule matches all three query words and the draft matches two, so the rule ranks
        // first with score 1. The third entry matches none of the words and is left out.
        var hits = (await store.SearchAsync("business key hub")).ToList();
        Assert.Equal(new[] { rule, draft }, hits.Select(h => h.Entry.Id));
        Assert.Equal(1f, hits[0].Score);
        // The filter value is lower case while the draft stores "Oracle", so the test expects
        // source matching to ignore case.
        var filtered = await store.SearchAsync("business key", new KnowledgeFilter { SourceType = "oracle" });
        Assert.Equal(draft, Assert.Single(filtered).Entry.Id);
        // The draft has no agent list and is still excluded, so an entry passes an agent filter
        // only if it names that agent.
        Assert.Empty(await store.SearchAsync("business", new KnowledgeFilter { AppliesToAgents = ["reviewer"] }));
        Assert.Empty(await store.SearchAsync("   "));

        // Only the rule was created with ValidatedByHuman set, so the draft and the third entry
        // are pending.
        Assert.Equal(2, (await store.ListPendingReviewAsync()).Count());
        await store.ApproveEntryAsync(draft);
        Assert.True((await store.GetEntryByIdAsync(draft))!.ValidatedByHuman);
        var pending = Assert.Single(await store.ListPendingReviewAsync());
        await store.RejectEntryAsync(pending.Id);
        // A rejected entry is gone from the store, which is why approving it afterwards throws.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => store.ApproveEntryAsync(pending.Id));

        Assert.Equal(2, (await store.ListEntriesAsync()).Count());
        Assert.Single(await store.ListEntriesAsync(skip: 1));
        // The lookup accepts the slug as well as the generated id.
        Assert.Equal(rule, (await store.GetEntryByIdAsync("bk-rule"))!.Id);
        Assert.True(await store.DeleteEntryAsync("bk-rule"));
        Assert.False(await store.DeleteEntryAsync("bk-rule"));
        // This store has no embedding settings, and the test expects zero entries to be reindexed.
        Assert.Equal(0, await store.ReindexMissingEmbeddingsAsync());
    }

    [Fact]
    public async Task Postmortem_is_one_per_project()
    {
        var store = NewStore();
        await store.SavePostmortemAsync(new ProjectPostmortem { ProjectId = "p1", ProjectName = "Erst", Summary = "a" });
        // Saving with the same ProjectId replaces the earlier postmortem instead of adding a
        // second one.
        await store.SavePostmortemAsync(new ProjectPostmortem { ProjectId = "p1", ProjectName = "Zweit", Summary = "b" });
        Assert.Equal("Zweit", (await store.GetPostmortemAsync("p1"))!.ProjectName);
        Assert.Null(await store.GetPostmortemAsync("p2"));
    }

    [Fact]
    public void Factory_checks_embedding_settings()
    {
        // An API key alone leaves the embedding settings unconfigured. Default options pick a
        // provider type the factory does not support.
        var options = new KnowledgeStoreOptions { EmbeddingProvider = EmbeddingProviderType.AzureOpenAi, AzureOpenAiApiKey = "k" };
        Assert.False(options.IsEmbeddingConfigured);
        Assert.Throws<InvalidOperationException>(() => KnowledgeStoreFactory.CreateEmbeddingProvider(options));
        Assert.Throws<NotSupportedException>(() => KnowledgeStoreFactory.CreateEmbeddingProvider(new KnowledgeStoreOptions()));
    }
}
