/*
 * Reads DORMETIA_SOLUTION_NAME and DORMETIA_SOLUTION_PATH once at construction and uses the name
 * to limit which solutions can be reached. When a name is set, a per-solution check throws unless
 * the requested name matches it ignoring case, global operations always throw, and lists are
 * narrowed to the matching items. With no name set, every check passes and lists come back
 * unchanged.
 */
namespace Dormetia.Mcp;

/// <summary>
/// Enforces solution-level isolation for per-solution MCP server instances.
/// When DORMETIA_SOLUTION_NAME is set, the MCP server can ONLY access
/// that specific solution — no cross-solution queries or scans.
/// </summary>
public sealed class SolutionScope
{
    /// <summary>The solution this server instance is pinned to. Null = all solutions allowed.</summary>
    public string? PinnedName { get; }
    /// <summary>
    /// Read from the environment but not consulted by any check in this class.
    /// </summary>
    public string? PinnedPath { get; }
    /// <summary>
    /// An empty variable counts as unpinned, the same as an unset one.
    /// </summary>
    public bool IsPinned => !string.IsNullOrEmpty(PinnedName);

    public SolutionScope()
    {
        PinnedName = System.Environment.GetEnvironmentVariable("DORMETIA_SOLUTION_NAME");
        PinnedPath = System.Environment.GetEnvironmentVariable("DORMETIA_SOLUTION_PATH");
    }

    /// <summary>
    /// Throws if the caller is trying to access a solution other than the pinned one.
    /// </summary>
    public void AssertAllowed(string solutionName)
    {
        if (!IsPinned)
            return;

        // The comparison is ordinal and ignores case, so "Foo" matches "FOO", while a null
        // solutionName never matches a pinned name.
        if (!string.Equals(PinnedName, solutionName, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException(
                $"Solution '{solutionName}' is not accessible in this context. " +
                $"This MCP server instance is scoped to '{PinnedName}'.");
        }
    }

    /// <summary>
    /// Throws if a global operation (like scan-all) is attempted in a pinned context.
    /// </summary>
    public void AssertGlobalAllowed(string operationName)
    {
        if (IsPinned)
        {
            throw new System.InvalidOperationException(
                $"'{operationName}' is not allowed when the MCP server is scoped to solution '{PinnedName}'.");
        }
    }

    /// <summary>
    /// Filters a list of solution-scoped items to only include the pinned solution.
    /// </summary>
    public IReadOnlyList<T> Filter<T>(IReadOnlyList<T> items, Func<T, string> nameSelector)
    {
        if (!IsPinned)
            return items;

        // When pinned, a new list is built and the selector runs once per item; when unpinned, the
        // same list instance passed in is returned.
        return items.Where(i => string.Equals(nameSelector(i), PinnedName, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
