/*
 * Declares the storage contract for agent sessions. A session is created for a solution, its LLM
 * messages are appended and loaded back, and its activity time is touched. Provider state of a
 * caller-chosen type is saved and loaded per session, and ListSessionsAsync summarises a
 * solution's sessions as SessionInfo.
 */
using Dormetia.Agent.Runtime.LLM;

namespace Dormetia.Agent.Runtime.Persistence;

/// <summary>
/// Stores sessions: their messages, their metadata and a provider's own state.
/// </summary>
public interface ISessionStore
{
    Task CreateSessionAsync(string sessionId, string solutionName, CancellationToken ct = default);
    Task<IReadOnlyList<LlmMessage>> LoadMessagesAsync(string sessionId, CancellationToken ct = default);
    Task AppendMessagesAsync(string sessionId, IReadOnlyList<LlmMessage> messages, CancellationToken ct = default);
    Task UpdateLastActiveAsync(string sessionId, CancellationToken ct = default);
    Task<IReadOnlyList<SessionInfo>> ListSessionsAsync(string solutionName, CancellationToken ct = default);
    /// <summary>
    /// The interface ties no type to a session's provider state, so each load names its own T
    /// independently of the type that was saved.
    /// </summary>
    Task<T?> LoadProviderStateAsync<T>(string sessionId, CancellationToken ct = default);
    Task SaveProviderStateAsync<T>(string sessionId, T state, CancellationToken ct = default);
}

/// <summary>
/// A read-only summary returned by ListSessionsAsync. Its strings default to empty rather than
/// null; only DisplayName may be null.
/// </summary>
public sealed class SessionInfo
{
    public string SessionId { get; init; } = string.Empty;
    public string SolutionName { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public DateTime LastActiveAt { get; init; }
    public int MessageCount { get; init; }
    public string? DisplayName { get; init; }
}
