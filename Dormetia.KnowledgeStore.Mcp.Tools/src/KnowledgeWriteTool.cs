/*
 * Creates draft knowledge entries and project postmortems, each stored with ValidatedByHuman set
 * to false. add_knowledge_draft checks the type string, builds a KnowledgeEntry from its arguments
 * and returns the id the store assigns. add_postmortem_draft builds a ProjectPostmortem and saves
 * it. Both catch any store exception, log it with the identifying value and return the message as
 * text.
 */
using System.ComponentModel;
using Dormetia.KnowledgeStore.Extensions;
using Dormetia.KnowledgeStore.Models;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Dormetia.KnowledgeStore.Mcp.Tools;

[McpServerToolType]
public class KnowledgeWriteTool
{
    private readonly IKnowledgeStore _store;
    private readonly ILogger<KnowledgeWriteTool> _logger;

    public KnowledgeWriteTool(IKnowledgeStore store, ILogger<KnowledgeWriteTool> logger)
    {
        _store = store;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Add a knowledge entry draft to the Knowledge Store for human review. " +
        "ONLY the Knowledge-Architect agent should call this tool. " +
        "The entry is saved with ValidatedByHuman=false and will appear in the review UI. " +
        "Use type 'Rule' for general insights or best practices. " +
        "If no projectId is available use the topic or workflow name as a short identifier.")]
    public async Task<string> add_knowledge_draft(
        [Description("Entry type: Rule, AntiPattern, Decision, or Postmortem")]
        string type,

        [Description("The full content of the entry, written as an instruction to a future agent")]
        string content,

        [Description("Human-readable ID, e.g. 'R-2025-001'. Must be unique across all entries.")]
        string slugId,

        [Description("Confidence score 0.0-1.0 based on how well the source material supports this entry")]
        float confidence,

        [Description("Source project or topic this entry was derived from. Use the topic or workflow name if no specific project ID is available.")]
        string? projectId = null,

        [Description("Agent IDs this entry applies to, e.g. ['analyst', 'researcher']. Leave empty if it applies to all agents.")]
        string[]? appliesToAgents = null,

        [Description("Reference or quote from the source material that supports this entry. Leave empty if not applicable.")]
        string? evidence = null,

        [Description("Project type, e.g. 'DataLakehouse', 'S4Transformation', 'General'")]
        string? projectType = null,

        [Description("Project sub-type, e.g. 'MedallionArchitecture'")]
        string? projectSubType = null,

        [Description("Source technology, e.g. 'SqlServer', 'SAP_ECC'")]
        string? sourceType = null,

        [Description("Target technology, e.g. 'Databricks', 'S4HANA'")]
        string? targetType = null)
    {
        // Unlike the search and list tools, an unparseable type is rejected here before anything
        // is built or stored. Matching ignores case, and Enum.TryParse also accepts numeric
        // strings such as '0'.
        if (!Enum.TryParse<KnowledgeEntryType>(type, ignoreCase: true, out var entryType))
            return $"Invalid type '{type}'. Must be one of: Rule, AntiPattern, Decision, Postmortem.";

        // ValidatedByHuman is fixed at false whatever the caller intends, so this entry waits for
        // human review. A null agent list becomes an empty array, so AppliesToAgents is never null
        // for the store or for the string.Join calls in the other tools.
        var entry = new KnowledgeEntry
        {
            SlugId = slugId,
            Type = entryType,
            Content = content,
            AppliesToAgents = appliesToAgents ?? Array.Empty<string>(),
            ProjectId = projectId,
            ProjectType = projectType,
            ProjectSubType = projectSubType,
            SourceType = sourceType,
            TargetType = targetType,
            Evidence = evidence,
            Confidence = confidence,
            ValidatedByHuman = false
        };

        try
        {
            // The reply reports both the id returned by the store and the caller's slugId, since
            // get_knowledge_entry accepts either one.
            var id = await _store.AddEntryAsync(entry);

            return $"Draft saved with ID '{id}' (SlugId: {slugId}). " +
                   $"Awaiting human review before it becomes available to agents.";
        }
        catch (Exception ex)
        {
            // The log entry and reply are keyed by slugId because a draft that failed to save has
            // no store id to report.
            _logger.LogError(ex, "add_knowledge_draft failed for SlugId={SlugId}", slugId);
            return $"Error saving knowledge draft '{slugId}': {ex.Message}";
        }
    }

    [McpServerTool]
    [Description(
        "Save a project postmortem draft for human review. " +
        "ONLY the Knowledge-Architect agent should call this tool.")]
    public async Task<string> add_postmortem_draft(
        [Description("Project ID, e.g. 'crm-migration-001'")]
        string projectId,

        [Description("Human-readable project name")]
        string projectName,

        [Description("3-5 sentence summary of the project")]
        string summary,

        [Description("Patterns that worked well and are worth repeating")]
        string whatWorkedWell,

        [Description("What required multiple attempts and why")]
        string whatRequiredIteration,

        [Description("Project type, e.g. 'DataLakehouse'")]
        string? projectType = null,

        [Description("Project sub-type, e.g. 'MedallionArchitecture'")]
        string? projectSubType = null,

        [Description("Source technology")]
        string? sourceType = null,

        [Description("Target technology")]
        string? targetType = null)
    {
        // No argument is checked here, unlike the type check in add_knowledge_draft. The five
        // required strings are stored as given, and ValidatedByHuman is fixed at false.
        var pm = new ProjectPostmortem
        {
            ProjectId = projectId,
            ProjectName = projectName,
            ProjectType = projectType,
            ProjectSubType = projectSubType,
            SourceType = sourceType,
            TargetType = targetType,
            Summary = summary,
            WhatWorkedWell = whatWorkedWell,
            WhatRequiredIteration = whatRequiredIteration,
            ValidatedByHuman = false
        };

        try
        {
            // SavePostmortemAsync yields no id, so the reply names the draft by projectId, the
            // same key get_project_postmortem uses to look it up.
            await _store.SavePostmortemAsync(pm);

            return $"Postmortem draft saved for project '{projectId}'. Awaiting human review.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "add_postmortem_draft failed for project={ProjectId}", projectId);
            return $"Error saving postmortem for project '{projectId}': {ex.Message}";
        }
    }
}
