/*
 * One retrospective per project, keyed by ProjectId in LiteDB, so saving again for the same
 * project replaces the earlier record. It holds narrative text, classification fields, review
 * state and the ids of entries derived from it.
 */
using LiteDB;

namespace Dormetia.KnowledgeStore.Models;

public class ProjectPostmortem
{
    [BsonId]
    public string ProjectId        { get; set; } = string.Empty;  // PK — enforces 1 per project
    public string ProjectName      { get; set; } = string.Empty;
    public string? ProjectType     { get; set; }
    public string? ProjectSubType  { get; set; }
    public string? SourceType      { get; set; }
    public string? TargetType      { get; set; }
    public string Summary          { get; set; } = string.Empty;
    public string WhatWorkedWell   { get; set; } = string.Empty;
    public string WhatRequiredIteration { get; set; } = string.Empty;
    public List<string> DerivedRuleIds { get; set; } = [];
    public List<string> DerivedDecisionIds { get; set; } = [];
    public bool ValidatedByHuman   { get; set; }
    public DateTime CreatedAt      { get; set; } = DateTime.UtcNow;
    public DateTime? ApprovedAt    { get; set; }
}
