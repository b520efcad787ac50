using Dormetia.DocumentStore.Parsers;
using Dormetia.DocumentStore.Store;
using Dormetia.KnowledgeStore;

namespace Dormetia.DocumentStore;

/// <summary>
/// Factory for constructing a fully configured document store.
/// </summary>
public static class DocumentStoreFactory
{
    /// <summary>
    /// Creates a document store backed by local files with the provided options.
    /// </summary>
    /// <param name="options">Document store configuration.</param>
    /// <returns>A configured document store instance.</returns>
    public static IDocumentStore Create(DocumentStoreOptions options)
    {
        // The first parser whose CanParse accepts the extension wins, so order matters only if two
        // parsers ever claim the same extension.
        var parsers = new IDocumentParser[]
        {
            new MarkdownDocumentParser(),
            new CsvDocumentParser(),
            new DocxDocumentParser(),
            new PdfDocumentParser()
        };

        // Stays null unless credentials are complete, which makes the store fall back to
        // keyword-only search rather than fail at construction.
        IEmbeddingProvider? embedder = null;
        if (options.IsEmbeddingConfigured)
        {
            embedder = KnowledgeStoreFactory.CreateEmbeddingProvider(
                options.ToKnowledgeStoreOptions());
        }

        // The store receives the same parser array for its whole lifetime.
        return new FileSystemDocumentStore(options, parsers, embedder);
    }
}
