/*
 * Stores each agent session on disk as its own directory holding a JSON metadata file, an
 * append-only JSON Lines message log and a provider-state JSON file. CreateSessionAsync makes the
 * directory and metadata that later calls rely on. Appending messages and touching last-active
 * each read the metadata, change one field through a record copy, and rewrite the whole file.
 * Listing scans every subdirectory of the base path, keeps those whose metadata names the
 * requested solution ignoring case, and sorts them most recently active first. One shared options
 * instance keeps naming and null handling the same across all three files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dormetia.Agent.Runtime.LLM;

namespace Dormetia.Agent.Runtime.Persistence;

/// <summary>
/// File-based session store — persists each session as a directory under a base path.
/// Structure: &lt;basePath&gt;/&lt;sessionId&gt;/{session.json, messages.jsonl, provider-state.json}
/// </summary>
public sealed class FileSessionStore : ISessionStore
{
    /// <summary>
    /// Unindented output keeps each serialized message on a single line, which the line-per-message
    /// log depends on; null properties are omitted on write and come back as defaults on read.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    private readonly string _basePath;

    public FileSessionStore(string basePath)
    {
        // The path is neither checked nor created here; ListSessionsAsync treats a missing base
        // directory as having no sessions.
        _basePath = basePath;
    }

    // ---- Session lifecycle ----

    public async Task CreateSessionAsync(string sessionId, string solutionName, CancellationToken ct = default)
    {
        var dir = SessionDir(sessionId);
        // CreateDirectory also creates missing parents and does nothing for an existing directory,
        // so reusing a session id keeps its message log but overwrites session.json with a fresh
        // record whose count is zero.
        Directory.CreateDirectory(dir);

        var meta = new SessionMeta
        {
            SessionId    = sessionId,
            SolutionName = solutionName,
            CreatedAt    = DateTime.UtcNow,
            LastActiveAt = DateTime.UtcNow,
            MessageCount = 0
        };
        await WriteJsonAsync(MetaPath(sessionId), meta, ct);
    }

    // ---- Messages ----

    public async Task<IReadOnlyList<LlmMessage>> LoadMessagesAsync(string sessionId, CancellationToken ct = default)
    {
        var path = MessagesPath(sessionId);
        if (!File.Exists(path))
            return Array.Empty<LlmMessage>();

        // The whole log is read into memory; blank lines are skipped and lines that deserialize to
        // null are dropped, while a malformed line makes Deserialize throw.
        var lines = await File.ReadAllLinesAsync(path, ct);
        var messages = new List<LlmMessage>(lines.Length);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var msg = JsonSerializer.Deserialize<LlmMessage>(line, _options);
            if (msg is not null) messages.Add(msg);
        }
        return messages;
    }

    public async Task AppendMessagesAsync(
        string sessionId,
        IReadOnlyList<LlmMessage> messages,
        CancellationToken ct = default)
    {
        // An empty batch returns before touching either the log or the metadata.
        if (messages.Count == 0) return;

        var path = MessagesPath(sessionId);
        var lines = messages.Select(m => JsonSerializer.Serialize(m, _options));
        // AppendAllLinesAsync creates the log if it is absent and ends every message with a
        // newline.
        await File.AppendAllLinesAsync(path, lines, ct);

        // Update message count in meta
        var meta = await LoadMetaAsync(sessionId, ct);
        if (meta is not null)
        {
            // The count grows by the batch size, e.g. 4 stored plus 3 appended gives 7; if
            // session.json is missing, the messages are still appended but no count is kept.
            meta = meta with { MessageCount = meta.MessageCount + messages.Count };
            await WriteJsonAsync(MetaPath(sessionId), meta, ct);
        }
    }

    public async Task UpdateLastActiveAsync(string sessionId, CancellationToken ct = default)
    {
        var meta = await LoadMetaAsync(sessionId, ct);
        // An unknown session is a silent no-op rather than an error.
        if (meta is null) return;

        meta = meta with { LastActiveAt = DateTime.UtcNow };
        await WriteJsonAsync(MetaPath(sessionId), meta, ct);
    }

    public async Task<IReadOnlyList<SessionInfo>> ListSessionsAsync(string solutionName, CancellationToken ct = default)
    {
        if (!Directory.Exists(_basePath))
            return Array.Empty<SessionInfo>();

        var sessions = new List<SessionInfo>();
        // The directory name is not used; SessionId is taken from the metadata, and directories
        // without a readable session.json are skipped.
        foreach (var dir in Directory.GetDirectories(_basePath))
        {
            var metaPath = Path.Combine(dir, "session.json");
            if (!File.Exists(metaPath)) continue;

            var meta = await LoadMetaFromPathAsync(metaPath, ct);
            if (meta is null) continue;
            if (!string.Equals(meta.SolutionName, solutionName, StringComparison.OrdinalIgnoreCase)) continue;

            sessions.Add(new SessionInfo
            {
                SessionId    = meta.SessionId,
                SolutionName = meta.SolutionName,
                CreatedAt    = meta.CreatedAt,
                LastActiveAt = meta.LastActiveAt,
                MessageCount = meta.MessageCount,
                DisplayName  = meta.DisplayName
            });
        }

        // Newest activity first, ordered by the LastActiveAt stored in metadata.
        return sessions.OrderByDescending(s => s.LastActiveAt).ToList();
    }

    // ---- Provider state ----

    public async Task<T?> LoadProviderStateAsync<T>(string sessionId, CancellationToken ct = default)
    {
        var path = ProviderStatePath(sessionId);
        // With no saved state, callers get default(T): null for reference types, the zero value
        // for structs.
        if (!File.Exists(path)) return default;

        var json = await File.ReadAllTextAsync(path, ct);
        return JsonSerializer.Deserialize<T>(json, _options);
    }

    public async Task SaveProviderStateAsync<T>(string sessionId, T state, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(state, _options);
        // The file is replaced whole on each save, and the session directory must already exist.
        await File.WriteAllTextAsync(ProviderStatePath(sessionId), json, ct);
    }

    // ---- Path helpers ----

    private string SessionDir(string sessionId) => Path.Combine(_basePath, sessionId);
    private string MetaPath(string sessionId) => Path.Combine(SessionDir(sessionId), "session.json");
    private string MessagesPath(string sessionId) => Path.Combine(SessionDir(sessionId), "messages.jsonl");
    private string ProviderStatePath(string sessionId) => Path.Combine(SessionDir(sessionId), "provider-state.json");

    // ---- File I/O helpers ----

    private async Task<SessionMeta?> LoadMetaAsync(string sessionId, CancellationToken ct)
    {
        var path = MetaPath(sessionId);
        if (!File.Exists(path)) return null;
        return await LoadMetaFromPathAsync(path, ct);
    }

    private async Task<SessionMeta?> LoadMetaFromPathAsync(string path, CancellationToken ct)
    {
        var json = await File.ReadAllTextAsync(path, ct);
        return JsonSerializer.Deserialize<SessionMeta>(json, _options);
    }

    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, _options);
        await File.WriteAllTextAsync(path, json, ct);
    }

    // ---- Internal meta record ----

    private sealed record SessionMeta
    {
        public required string SessionId { get; init; }
        public required string SolutionName { get; init; }
        public required DateTime CreatedAt { get; init; }
        public required DateTime LastActiveAt { get; init; }
        public required int MessageCount { get; init; }
        /// <summary>
        /// Optional, and never set by this class, so a null value is left out of session.json.
        /// </summary>
        public string? DisplayName { get; init; }
    }
}
