using System.Text.Json;
using Dormetia.DocumentStore.Models;

namespace Dormetia.DocumentStore.Store;

/// <summary>
/// Stores documents as files on disk under a configurable root path.
/// Layout: {root}/raw/{docId}.{ext}, {root}/parsed/{docId}/content.json,
/// {root}/embeddings/{docId}.json (when embeddings are enabled),
/// {root}/manifest.json
/// </summary>
public sealed class FileSystemDocumentStore : IDocumentStore
{
    /// <summary>
    /// Case-insensitive reads let manifest and content files load even if property casing differs
    /// from the model.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly DocumentStoreOptions _options;
    private readonly IReadOnlyList<IDocumentParser> _parsers;
    private readonly KnowledgeStore.IEmbeddingProvider? _embedder;

    private string RawDir => Path.Combine(_options.RootPath, "raw");
    private string ParsedDir => Path.Combine(_options.RootPath, "parsed");
    private string EmbedDir => Path.Combine(_options.RootPath, "embeddings");
    private string ManifestFile => Path.Combine(_options.RootPath, "manifest.json");

    /// <summary>
    /// Initializes the document store and required folders.
    /// </summary>
    /// <param name="options">Document store options.</param>
    /// <param name="parsers">Ordered list of parsers to use for document types.</param>
    /// <param name="embedder">
    /// Optional embedding provider. When null, documents are stored without
    /// embeddings and only keyword search is available.
    /// </param>
    public FileSystemDocumentStore(
        DocumentStoreOptions options,
        IReadOnlyList<IDocumentParser> parsers,
        KnowledgeStore.IEmbeddingProvider? embedder = null)
    {
        _options = options;
        _parsers = parsers;
        _embedder = embedder;

        Directory.CreateDirectory(RawDir);
        Directory.CreateDirectory(ParsedDir);
        Directory.CreateDirectory(EmbedDir);

        // Seeding an empty list keeps later readers from seeing a missing manifest; an existing
        // manifest is never overwritten.
        if (!File.Exists(ManifestFile))
            File.WriteAllText(ManifestFile, JsonSerializer.Serialize(
                new List<DocumentMetadata>(), JsonOpts));
    }

    /// <inheritdoc />
    public async Task<DocumentMetadata> UploadDocumentAsync(
        string fileName,
        string content,
        DocumentFileType fileType,
        bool contentIsBase64 = false)
    {
        var ext = fileType.ToExtension();
        // The id is the uploaded name without its extension, so uploading "report.csv" and
        // "report.pdf" gives both the id "report" and the second upload replaces the first
        // manifest entry.
        var docId = Path.GetFileNameWithoutExtension(fileName);
        // Only the stored file name is sanitized; the unsanitized id still reaches the
        // parsed-directory path, which TryGetParsedDocDir guards.
        var safeFileName = SanitizeFileName(docId) + ext;
        var rawPath = Path.Combine(RawDir, safeFileName);
        var tempPath = rawPath + ".tmp";

        // Write raw file
        if (contentIsBase64 || fileType.IsBinary())
        {
            // Binary types are always decoded from base64, whatever contentIsBase64 says;
            // malformed input throws FormatException before anything is written.
            var bytes = Convert.FromBase64String(content);
            await File.WriteAllBytesAsync(tempPath, bytes);
        }
        else
        {
            await File.WriteAllTextAsync(tempPath, content, System.Text.Encoding.UTF8);
        }

        // The size check runs on a temporary copy, so an oversized upload throws without touching
        // an existing raw file and adds no manifest entry.
        try
        {
            ValidateFileSize(new FileInfo(tempPath));
        }
        catch
        {
            File.Delete(tempPath);
            throw;
        }
        File.Move(tempPath, rawPath, overwrite: true);
        var fileInfo = new FileInfo(rawPath);

        var parser = GetParser(ext);
        return await ParseAndStoreAsync(docId, safeFileName,
            ext.TrimStart('.'), fileInfo.Length, rawPath, parser);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteDocumentAsync(string documentId)
    {
        var found = false;
        // The lookup and all deletions run inside the manifest lock, so a concurrent upsert of the
        // same id cannot interleave with the removal.
        await MutateManifestAsync(metas =>
        {
            var meta = metas.FirstOrDefault(m => m.DocumentId == documentId);
            if (meta is null) return;

            found = true;

            // Remove raw file
            var rawFile = Path.Combine(RawDir, meta.FileName);
            if (File.Exists(rawFile)) File.Delete(rawFile);

            // Remove parsed directory
            if (TryGetParsedDocDir(documentId, out var parsedDir) && Directory.Exists(parsedDir))
                Directory.Delete(parsedDir, recursive: true);

            // Remove embedding
            var embedFile = Path.Combine(EmbedDir, documentId + ".json");
            if (File.Exists(embedFile)) File.Delete(embedFile);

            // RemoveAll rather than Remove clears any duplicate entries for the id as well.
            metas.RemoveAll(m => m.DocumentId == documentId);
        });

        return found;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DocumentMetadata>> ListDocumentsAsync()
        => await LoadManifestAsync();

    /// <inheritdoc />
    public async Task<ParsedDocumentContent?> ReadDocumentAsync(string documentId)
    {
        // Ids that would resolve outside the parsed folder, such as "..\\x", return null instead
        // of being read.
        if (!TryGetParsedDocDir(documentId, out var parsedDocDir)) return null;
        var contentFile = Path.Combine(parsedDocDir, "content.json");
        if (!File.Exists(contentFile)) return null;

        var json = await File.ReadAllTextAsync(contentFile);
        return JsonSerializer.Deserialize<ParsedDocumentContent>(json, JsonOpts);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DocumentSearchResult>> SearchDocumentsAsync(
        string query, int topK = 5)
    {
        if (string.IsNullOrWhiteSpace(query))
            return [];

        var metas = await LoadManifestAsync();
        if (metas.Count == 0)
            return [];

        // ── Keyword search ──────────────────────────────────────────────────
        if (_embedder is null)
        {
            var keywordResults = new List<DocumentSearchResult>();
            foreach (var meta in metas)
            {
                var score = await KeywordScoreAsync(meta, query);
                // 0.2 is the shared cut-off for both keyword and cosine scores, so both scales are
                // filtered alike.
                if (score >= 0.2)
                    keywordResults.Add(ToResult(meta, score));
            }

            return keywordResults
                .OrderByDescending(r => r.Score)
                .Take(topK);
        }

        // ── Semantic search ─────────────────────────────────────────────────
        var queryVec = await _embedder.EmbedAsync(query);
        var results = new List<DocumentSearchResult>();

        foreach (var meta in metas)
        {
            var embedding = await LoadEmbeddingAsync(meta.DocumentId);

            // Documents that failed to embed, or were stored before an embedder was configured,
            // still take part through keyword scoring.
            if (embedding is null)
            {
                // No embedding stored — fall back to keyword score for this doc
                var fallbackScore = await KeywordScoreAsync(meta, query);
                if (fallbackScore >= 0.2)
                    results.Add(ToResult(meta, fallbackScore));
                continue;
            }

            // A stored vector from a different model with another length scores 0 and is dropped
            // by the threshold.
            var score = CosineSimilarity(queryVec, embedding);
            if (score >= 0.2)
                results.Add(ToResult(meta, score));
        }

        return results.OrderByDescending(r => r.Score).Take(topK);
    }

    private async Task<DocumentMetadata> ParseAndStoreAsync(
        string docId, string fileName, string fileType, long fileSizeBytes,
        string rawPath, IDocumentParser parser)
    {
        var meta = new DocumentMetadata
        {
            DocumentId = docId,
            FileName = fileName,
            FileType = fileType,
            FileSizeBytes = fileSizeBytes,
            UploadedAt = DateTime.UtcNow
        };

        // Any parse, persist or embed failure is recorded on the metadata instead of propagating,
        // so the upload still returns and is listed.
        try
        {
            var content = await parser.ParseAsync(rawPath);
            content.DocumentId = docId;

            meta.ParseSucceeded = true;
            meta.TableCount = content.Tables.Count;
            // RowCount reflects only the first table; zero when there are no tables.
            meta.RowCount = content.Tables.FirstOrDefault()?.Rows.Count ?? 0;

            // Persist parsed content
            if (!TryGetParsedDocDir(docId, out var parsedDocDir))
                throw new ArgumentException($"Invalid document id '{docId}'.");
            Directory.CreateDirectory(parsedDocDir);
            await File.WriteAllTextAsync(
                Path.Combine(parsedDocDir, "content.json"),
                JsonSerializer.Serialize(content, JsonOpts));

            // ── Generate and persist embedding (best-effort) ───────────────
            await EmbedDocumentAsync(docId, content.RawText);
        }
        catch (Exception ex)
        {
            meta.ParseSucceeded = false;
            meta.ParseError = ex.Message;

            // Drop content and embedding left by an earlier upload of the same id.
            if (TryGetParsedDocDir(docId, out var staleDir) &&
                File.Exists(Path.Combine(staleDir, "content.json")))
                File.Delete(Path.Combine(staleDir, "content.json"));
            var staleEmbed = Path.Combine(EmbedDir, docId + ".json");
            if (File.Exists(staleEmbed)) File.Delete(staleEmbed);
        }

        // The manifest is updated last, so a listed document already has its parsed content
        // written when parsing succeeded.
        await UpsertMetaAsync(meta);
        return meta;
    }

    /// <summary>
    /// Generates an embedding for the raw text content and persists it.
    /// Silently skips if no embedder is configured or if embedding fails,
    /// so the document is still usable for keyword search.
    /// </summary>
    private async Task EmbedDocumentAsync(string documentId, string rawText)
    {
        if (_embedder is null || string.IsNullOrWhiteSpace(rawText))
            return;

        try
        {
            // Truncate to 32 000 characters. Longer documents are embedded
            // on their first portion which captures the main topic.
            var text = rawText.Length > 32_000
                ? rawText[..32_000]
                : rawText;

            var vector = await _embedder.EmbedAsync(text);

            await File.WriteAllTextAsync(
                Path.Combine(EmbedDir, documentId + ".json"),
                JsonSerializer.Serialize(vector, JsonOpts));
        }
        catch
        {
            // Embedding is best-effort — failure does not block document save.
        }
    }

    /// <summary>
    /// Loads the embedding vector for a document, or null if not available.
    /// </summary>
    private async Task<float[]?> LoadEmbeddingAsync(string documentId)
    {
        var path = Path.Combine(EmbedDir, documentId + ".json");
        if (!File.Exists(path)) return null;
        var json = await File.ReadAllTextAsync(path);
        return JsonSerializer.Deserialize<float[]>(json, JsonOpts);
    }

    /// <summary>
    /// Cosine similarity between two equal-length float vectors.
    /// Returns 0 if the lengths differ or either vector has zero magnitude.
    /// </summary>
    private static float CosineSimilarity(float[] a, float[] b)
    {
        if (a.Length != b.Length) return 0f;
        double dot = 0, magA = 0, magB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            magA += a[i] * a[i];
            magB += b[i] * b[i];
        }
        // Guards division by zero for all-zero vectors.
        if (magA == 0 || magB == 0) return 0f;
        return (float)(dot / (Math.Sqrt(magA) * Math.Sqrt(magB)));
    }

    /// <summary>
    /// Opens the manifest with an exclusive write lock and atomically
    /// reads-modifies-writes it via the provided <paramref name="mutate"/> action.
    /// Retries up to 20 times on IOException (transient lock contention).
    /// </summary>
    private async Task MutateManifestAsync(Action<List<DocumentMetadata>> mutate)
    {
        const int maxRetries = 20;
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                // FileShare.None makes this the cross-process write lock; LoadManifestAsync
                // readers also retry while it is held.
                await using var fs = new FileStream(
                    ManifestFile,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,   // exclusive — no other process may touch it
                    bufferSize: 4096,
                    useAsync: true);

                // Read
                using var sr = new StreamReader(fs, System.Text.Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true, bufferSize: -1,
                    leaveOpen: true);
                var json = await sr.ReadToEndAsync();

                var metas = string.IsNullOrWhiteSpace(json)
                    ? new List<DocumentMetadata>()
                    : JsonSerializer.Deserialize<List<DocumentMetadata>>(json, JsonOpts) ?? [];

                // Mutate
                mutate(metas);

                // Write back
                fs.Seek(0, SeekOrigin.Begin);
                // Truncating before writing stops a shorter manifest from keeping trailing bytes
                // of the longer old one.
                fs.SetLength(0);
                var bytes = System.Text.Encoding.UTF8.GetBytes(
                    JsonSerializer.Serialize(metas, JsonOpts));
                await fs.WriteAsync(bytes);
                await fs.FlushAsync();

                return; // success
            }
            catch (IOException) when (attempt < maxRetries - 1)
            {
                // Another process holds the lock — back off briefly and retry
                await Task.Delay(30 * (attempt + 1));
            }
        }

        throw new IOException(
            $"Could not acquire exclusive lock on manifest after {maxRetries} retries: {ManifestFile}");
    }

    private async Task<List<DocumentMetadata>> LoadManifestAsync()
    {
        if (!File.Exists(ManifestFile)) return [];

        // Open with shared read — allows other readers simultaneously,
        // but waits if a writer holds exclusive access.
        const int maxRetries = 10;
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                await using var fs = new FileStream(
                    ManifestFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 4096,
                    useAsync: true);

                using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
                var json = await sr.ReadToEndAsync();
                return JsonSerializer.Deserialize<List<DocumentMetadata>>(json, JsonOpts) ?? [];
            }
            catch (IOException) when (attempt < maxRetries - 1)
            {
                await Task.Delay(20 * (attempt + 1));
            }
        }

        // Reached only if the last attempt fails without an IOException being rethrown, so readers
        // see an empty list rather than an error.
        return [];
    }

    private async Task UpsertMetaAsync(DocumentMetadata meta)
    {
        await MutateManifestAsync(metas =>
        {
            var idx = metas.FindIndex(m => m.DocumentId == meta.DocumentId);
            if (idx >= 0) metas[idx] = meta;
            else metas.Add(meta);
        });
    }

    /// <summary>
    /// Keyword scoring: how many query terms appear in the document's
    /// metadata (filename, document ID, file type) and parsed content.
    /// Returns 0.0 if no terms match.
    /// </summary>
    private async Task<double> KeywordScoreAsync(DocumentMetadata meta, string query)
    {
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length == 0) return 0;

        var metaTarget = $"{meta.FileName} {meta.DocumentId} {meta.FileType}";
        var metaHits = terms.Count(t => metaTarget.Contains(t, StringComparison.OrdinalIgnoreCase));

        // Also search the parsed document content if available
        var content = await ReadDocumentAsync(meta.DocumentId);
        var contentHits = 0;
        if (content is not null && !string.IsNullOrWhiteSpace(content.RawText))
        {
            contentHits = terms.Count(t =>
                content.RawText.Contains(t, StringComparison.OrdinalIgnoreCase));
        }

        // Metadata hits count double. With 2 terms, 1 metadata hit and 2 content hits: (2 + 2) /
        // (4 + 2) = 0.67; the maximum 6/6 gives 1.0.
        var maxScore = terms.Length * 2.0;
        var rawScore = (metaHits * 2.0 + contentHits);
        // The divisor is 3 per term, so a single content-only hit among 2 terms gives 1/6 ≈ 0.17,
        // under the 0.2 cut-off.
        return Math.Min(rawScore / (maxScore + terms.Length), 1.0);
    }

    private IDocumentParser GetParser(string ext)
        => _parsers.FirstOrDefault(p => p.CanParse(ext))
           ?? throw new NotSupportedException(
               $"No parser available for extension '{ext}'.");

    private void ValidateFileSize(FileInfo fi)
    {
        // The cast to long keeps large MB settings from overflowing int during multiplication.
        var maxBytes = (long)_options.MaxFileSizeMb * 1024 * 1024;
        if (fi.Length > maxBytes)
            throw new InvalidOperationException(
                $"File exceeds {_options.MaxFileSizeMb} MB limit.");
    }

    private bool TryGetParsedDocDir(string documentId, out string dir)
    {
        var baseDir = Path.GetFullPath(ParsedDir);
        // A trailing separator stops a sibling like "parsedX" from passing the prefix check.
        if (!Path.EndsInDirectorySeparator(baseDir))
            baseDir += Path.DirectorySeparatorChar;
        dir = Path.GetFullPath(Path.Combine(baseDir, documentId));
        // Requiring a longer path rejects an empty id or "." that would resolve to the parsed
        // folder itself.
        return dir.Length > baseDir.Length &&
               dir.StartsWith(baseDir, StringComparison.Ordinal);
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c =>
            invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static DocumentSearchResult ToResult(DocumentMetadata m, double score) => new()
    {
        DocumentId = m.DocumentId,
        FileName = m.FileName,
        FileType = m.FileType,
        FileSizeBytes = m.FileSizeBytes,
        UploadedAt = m.UploadedAt,
        ParseSucceeded = m.ParseSucceeded,
        PageCount = m.PageCount,
        RowCount = m.RowCount,
        TableCount = m.TableCount,
        Score = score
    };
}
