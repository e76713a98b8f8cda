using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

// ─── Auth flow (action × claims × services) ───────────────────────────────

public sealed class AuthFlowEntry
{
    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    [JsonPropertyName("authorization")]
    public AuthorizationInfo Authorization { get; set; } = new();

    /// <summary>
    /// One entry per claim accessor seen in the action; an action with no claims use yields an
    /// empty list, not null.
    /// </summary>
    [JsonPropertyName("claimsAccess")]
    public List<ClaimsAccessEntry> ClaimsAccess { get; set; } = [];
}

public sealed class ClaimsAccessEntry
{
    /// <summary>User-claim accessor API observed in the action body.</summary>
    [JsonPropertyName("memberName")]
    public string? MemberName { get; set; }

    /// <summary>
    /// Null when no source location is available.
    /// </summary>
    [JsonPropertyName("lineNumber")]
    public int? LineNumber { get; set; }

    /// <summary>
    /// Defaults to "unknown" when the access pattern is not classified.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "unknown";
}

// ─── DTO mappings ─────────────────────────────────────────────────────────

public sealed class DtoMappingEntry
{
    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    [JsonPropertyName("sourceType")]
    public string? SourceType { get; set; }

    [JsonPropertyName("targetType")]
    public string? TargetType { get; set; }

    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    [JsonPropertyName("lineNumber")]
    public int? LineNumber { get; set; }

    /// <summary>
    /// Stays "unknown" unless a pass sets it, so the JSON field is never null.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "unknown";

    /// <summary>
    /// Starts empty rather than null, so consumers can always iterate the list.
    /// </summary>
    [JsonPropertyName("propertyMappings")]
    public List<PropertyMappingEntry> PropertyMappings { get; set; } = [];

    /// <summary>
    /// Defaults to syntax-level evidence with "medium" confidence, so every mapping serializes an
    /// evidence block even when no pass sets one.
    /// </summary>
    [JsonPropertyName("evidence")]
    public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Syntax("medium");
}

public sealed class PropertyMappingEntry
{
    [JsonPropertyName("targetProperty")]
    public string? TargetProperty { get; set; }

    [JsonPropertyName("sourceExpression")]
    public string? SourceExpression { get; set; }
}

// ─── Symbol / service dependency graph ────────────────────────────────────

public sealed class SymbolDependencyGraph
{
    /// <summary>
    /// Nodes and edges are kept as separate flat lists; both start empty so an empty graph
    /// serializes as two empty arrays.
    /// </summary>
    [JsonPropertyName("nodes")]
    public List<SymbolGraphNode> Nodes { get; set; } = [];

    [JsonPropertyName("edges")]
    public List<SymbolGraphEdge> Edges { get; set; } = [];
}
