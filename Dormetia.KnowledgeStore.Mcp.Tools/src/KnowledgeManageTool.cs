/*
 * Exposes three tools that browse, inspect and permanently remove entries in an IKnowledgeStore,
 * each returning readable text. Each tool turns its arguments into one store call and formats the
 * result. Any store exception is caught, logged and returned as the message instead of being
 * thrown. get_knowledge_entry ends with a delete call that fits delete_knowledge_entry's
 * id-confirmation rule.
 */
using System.ComponentModel;
using Dormetia.KnowledgeStore.Extensions;
using Dormetia.KnowledgeStore.Models;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.KnowledgeStore.Mcp.Tools;

[McpServerToolType]
public class KnowledgeManageTool
{
    private readonly IKnowledgeStore _store;
    private readonly ILogger<KnowledgeManageTool> _logger;

    public KnowledgeManageTool(IKnowledgeStore store, ILogger<KnowledgeManageTool> logger)
    {
        _store = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "List Knowledge Store entries with optional filters and pagination. " +
        "Use this to browse what knowledge exists before searching semantically, " +
        "or to review entries pending human validation.")]
    public async Task<string> list_knowledge(
        [Description("Optional: filter by entry type — Rule, AntiPattern, Decision, or Postmortem")]
        string? type = null,

        [Description("If true: only entries pending human review. If false: only validated. Omit to show all.")]
        bool? pendingOnly = null,

        [Description("Optional: filter by a single agent ID, e.g. 'analyst'")]
        string? appliesToAgent = null,

        [Description("Optional: filter by project type, e.g. 'DataLakehouse'")]
        string? projectType = null,

        [Description("Optional: filter by target technology, e.g. 'Databricks'")]
        string? targetType = null,

        [Description("Number of entries to skip for pagination. Default: 0.")]
        int skip = 0,

        [Description("Maximum number of entries to return. Default: 20.")]
        int take = 20)
    {
        // A missing or unparseable type gives null, so a misspelt type is dropped from the filter
        // rather than causing an error; matching ignores case, so 'antipattern' selects
        // AntiPattern.
        KnowledgeEntryType? entryType = type != null
            && Enum.TryParse<KnowledgeEntryType>(type, ignoreCase: true, out var parsed)
            ? parsed
            : null;

        // pendingOnly is inverted into ValidatedByHuman: true becomes false, false becomes true,
        // and null stays null. The single agent id is wrapped in a one-element array to fit the
        // filter's array field.
        var filter = new KnowledgeFilter
        {
            Type = entryType,
            ValidatedByHuman = pendingOnly.HasValue ? !pendingOnly.Value : null,
            AppliesToAgents = appliesToAgent != null ? new[] { appliesToAgent } : null,
            ProjectType = projectType,
            TargetType = targetType
        };

        try
        {
            var entries = (await _store.ListEntriesAsync(filter, skip, take)).ToList();

            // An empty page echoes skip and take, so a caller who pages past the end (for example
            // skip=40 when 30 entries match) can see why nothing came back.
            if (entries.Count == 0)
                return $"No entries found matching the given filters (skip={skip}, take={take}).";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Found {entries.Count} entries (skip={skip}, take={take}):");
            sb.AppendLine();

            foreach (var e in entries)
            {
                var status = e.ValidatedByHuman ? "validated" : "pending review";
                var agents = string.Join(", ", e.AppliesToAgents);
                var slug = e.SlugId ?? "(no slug)";
                // Content longer than 120 characters is cut to its first 120 plus '...', so a
                // 200-character entry shows 123 characters; shorter content is shown whole.
                var snippet = e.Content.Length > 120 ? e.Content[..120] + "..." : e.Content;
                // A missing SlugId, ProjectType or TargetType prints a placeholder, so every entry
                // keeps the same three-line layout.
                sb.AppendLine($"• [{e.Type}] {slug}  |  id={e.Id}  |  {status}");
                sb.AppendLine($"  Agents: {agents}  |  Project: {e.ProjectType ?? "-"}  |  Target: {e.TargetType ?? "-"}");
                sb.AppendLine($"  {snippet}");
                sb.AppendLine();
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "list_knowledge failed");
            return $"Error listing knowledge entries: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description("Retrieve the full details of a single Knowledge Store entry by its internal ID or SlugId.")]
    public async Task<string> get_knowledge_entry(
        [Description("Internal UUID or SlugId (e.g. 'R-2025-001') of the entry")]
        string id)
    {
        try
        {
            var entry = await _store.GetEntryByIdAsync(id);

            if (entry == null)
                return $"Entry '{id}' not found. Use list_knowledge to browse available entries.";

            var status = entry.ValidatedByHuman ? "Human validated" : "Pending human review";
            var agents = string.Join(", ", entry.AppliesToAgents);

            // Confidence prints with two decimals (0.876 shows 0.88). The closing line puts
            // entry.Id, not the lookup value, in both delete arguments, so a copied command passes
            // the match check even when the entry was found by SlugId.
            return $"=== Knowledge Entry ===\n" +
                   $"ID:          {entry.Id}\n" +
                   $"SlugId:      {entry.SlugId ?? "(none)"}\n" +
                   $"Type:        {entry.Type}\n" +
                   $"Status:      {status}\n" +
                   $"Confidence:  {entry.Confidence:F2}\n" +
                   $"Created:     {entry.CreatedAt:yyyy-MM-dd HH:mm} UTC\n" +
                   $"Agents:      {agents}\n" +
                   $"ProjectId:   {entry.ProjectId ?? "-"}\n" +
                   $"ProjectType: {entry.ProjectType ?? "-"} / {entry.ProjectSubType ?? "-"}\n" +
                   $"SourceType:  {entry.SourceType ?? "-"}\n" +
                   $"TargetType:  {entry.TargetType ?? "-"}\n\n" +
                   $"Content:\n{entry.Content}\n\n" +
                   $"Evidence:\n{entry.Evidence ?? "(none)"}\n\n" +
                   $"--- To delete: delete_knowledge_entry(id: \"{entry.Id}\", confirmId: \"{entry.Id}\") ---";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "get_knowledge_entry failed for id={Id}", id);
            return $"Error retrieving knowledge entry '{id}': {ex.Message}";
        }
    }

    [McpServerTool]
    [Description(
        "Permanently delete a Knowledge Store entry by its ID or SlugId. " +
        "Pass the same value in both 'id' AND 'confirmId' to prevent accidental deletion. " +
        "This action is irreversible.")]
    public async Task<string> delete_knowledge_entry(
        [Description("Internal UUID or SlugId of the entry to delete")]
        string id,

        [Description("Confirmation: must be exactly the same value as 'id'")]
        string confirmId)
    {
        // Both values are trimmed and compared ordinally, so ' R-1 ' matches 'R-1' but 'r-1' does
        // not. A mismatch returns before the try block and never reaches the store.
        if (!string.Equals(id.Trim(), confirmId.Trim(), StringComparison.Ordinal))
            return "Deletion cancelled: 'id' and 'confirmId' do not match. " +
                   "Repeat the exact id value in both parameters to confirm deletion.";

        try
        {
            // The store's boolean separates a real deletion from an id that matched nothing; both
            // are reported as normal results, not errors.
            var deleted = await _store.DeleteEntryAsync(id);

            return deleted
                ? $"Entry '{id}' permanently deleted from the Knowledge Store."
                : $"Entry '{id}' not found — nothing was deleted.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "delete_knowledge_entry failed for id={Id}", id);
            return $"Error deleting knowledge entry '{id}': {ex.Message}";
        }
    }
}
