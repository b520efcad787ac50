/*
 * Gives agents two read-only tools: a semantic search over knowledge entries and a lookup of one
 * project's postmortem. search_knowledge maps its optional arguments onto a KnowledgeFilter, asks
 * the store for the topK best matches and numbers them with their scores. get_project_postmortem
 * prints the sections of a stored postmortem. Store failures are logged and returned as text
 * rather than thrown.
 */
using System.ComponentModel;
using Dormetia.KnowledgeStore.Extensions;
using Dormetia.KnowledgeStore.Models;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.KnowledgeStore.Mcp.Tools;

[McpServerToolType]
public class KnowledgeSearchTool
{
    private readonly IKnowledgeStore _store;
    private readonly ILogger<KnowledgeSearchTool> _logger;

    public KnowledgeSearchTool(IKnowledgeStore store, ILogger<KnowledgeSearchTool> logger)
    {
        _store = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Semantic search over the Dormetia Knowledge Store. " +
        "Returns the most relevant rules, anti-patterns, and decisions for a given query. " +
        "Use this before starting any task to retrieve applicable knowledge from past projects. " +
        "All filters are optional — omit them to search across all entries.")]
    public async Task<string> search_knowledge(
        [Description("Natural language query, e.g. 'What rules apply when creating a blueprint for Databricks?'")]
        string query,

        [Description("Optional: filter by agent IDs, e.g. ['analyst', 'architect']")]
        string[]? appliesToAgents = null,

        [Description("Optional: filter by entry type — Rule, AntiPattern, Decision, or Postmortem")]
        string? type = null,

        [Description("Optional: filter by project type, e.g. 'DataLakehouse', 'S4Transformation'")]
        string? projectType = null,

        [Description("Optional: filter by source technology, e.g. 'SqlServer', 'SAP_ECC'")]
        string? sourceType = null,

        [Description("Optional: filter by target technology, e.g. 'Databricks', 'S4HANA'")]
        string? targetType = null,

        [Description("If true, return only human-validated entries. Default: true.")]
        bool validatedOnly = true,

        [Description("Maximum number of results to return. Default: 5.")]
        int topK = 5)
    {
        // As in list_knowledge, an unparseable type becomes null and is left out of the filter
        // instead of producing an error.
        KnowledgeEntryType? entryType = type != null
            && Enum.TryParse<KnowledgeEntryType>(type, ignoreCase: true, out var parsed)
            ? parsed
            : null;

        // validatedOnly=true sets ValidatedByHuman to true, but false maps to null rather than
        // false. list_knowledge's pendingOnly, by contrast, can pass false.
        var filter = new KnowledgeFilter
        {
            AppliesToAgents = appliesToAgents,
            Type = entryType,
            ProjectType = projectType,
            SourceType = sourceType,
            TargetType = targetType,
            ValidatedByHuman = validatedOnly ? true : null
        };

        try
        {
            var results = (await _store.SearchAsync(query, filter, topK)).ToList();

            if (results.Count == 0)
                return "No relevant knowledge found for this query and filter combination.";

            // Results are numbered from 1 in the order the store returns them. The score prints
            // with three decimals (0.87654 shows 0.877), and the internal Id stands in when SlugId
            // is null.
            var formatted = results.Select((r, i) =>
                $"[{i + 1}] Score={r.Score:F3} | {r.Entry.Type} | {r.Entry.SlugId ?? r.Entry.Id}\n" +
                $"    Applies to: {string.Join(", ", r.Entry.AppliesToAgents)}\n" +
                $"    {r.Entry.Content}");

            // Results are separated by a blank line, and each shows the entry's full content
            // rather than the 120-character snippet used by list_knowledge.
            return string.Join("\n\n", formatted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "search_knowledge failed for query={Query}", query);
            return $"Error searching knowledge store: {ex.Message}";
        }
    }

    [McpServerTool]
    [Description(
        "Retrieve the distilled lessons-learned postmortem for a completed project. " +
        "Use this when starting a project similar to a past one to learn from its experience.")]
    public async Task<string> get_project_postmortem(
        [Description("The project ID to retrieve the postmortem for, e.g. 'crm-migration-001'")]
        string projectId)
    {
        try
        {
            var pm = await _store.GetPostmortemAsync(projectId);

            // A missing postmortem is reported as a normal text answer, not as an exception.
            if (pm == null)
                return $"No postmortem found for project '{projectId}'.";

            // These fields print without placeholders, so a null ProjectSubType leaves a gap such
            // as 'DataLakehouse / '.
            return $"Project: {pm.ProjectName} ({pm.ProjectId})\n" +
                   $"Type: {pm.ProjectType} / {pm.ProjectSubType}\n" +
                   $"Source: {pm.SourceType} → Target: {pm.TargetType}\n" +
                   $"Validated: {(pm.ValidatedByHuman ? "Yes" : "Pending human review")}\n\n" +
                   $"Summary:\n{pm.Summary}\n\n" +
                   $"What Worked Well:\n{pm.WhatWorkedWell}\n\n" +
                   $"What Required Iteration:\n{pm.WhatRequiredIteration}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "get_project_postmortem failed for project={ProjectId}", projectId);
            return $"Error retrieving postmortem for project '{projectId}': {ex.Message}";
        }
    }
}
