/*
 * Defines the JSON shapes of the level 5 results: auth flows with the claim accessors seen in
 * action bodies, DTO mappings, classified paths, outbound HTTP calls, MediatR messages,
 * configuration reads and a symbol dependency graph. Property names are fixed by JsonPropertyName
 * and lists start empty. Properties initialised to null! are non-nullable but stay null until the
 * producer assigns them. Evidence defaults to symbol-level high for HTTP calls, events and
 * configuration, and to syntax-level medium for DTO mappings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

// ─── Auth flow (action × claims × services) ───────────────────────────────

public sealed class AuthFlowEntry
{
    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    /// <summary>
    /// Starts as a fresh AuthorizationInfo, so the property is not null unless a caller sets it to
    /// null.
    /// </summary>
    [JsonPropertyName("authorization")]
    public AuthorizationInfo Authorization { get; set; } = new();

    [JsonPropertyName("claimsAccess")]
    public List<ClaimsAccessEntry> ClaimsAccess { get; set; } = [];
}

public sealed class ClaimsAccessEntry
{
    /// <summary>User-claim accessor API observed in the action body.</summary>
    [JsonPropertyName("memberName")]
    public string? MemberName { get; set; }

    /// <summary>
    /// Nullable so an accessor can be recorded without a source position.
    /// </summary>
    [JsonPropertyName("lineNumber")]
    public int? LineNumber { get; set; }

    /// <summary>
    /// Stays "unknown" when no kind is assigned; DtoMappingEntry.Kind uses the same default.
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

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "unknown";

    /// <summary>
    /// Starts empty, so a mapping with no property assignments serialises as an empty array unless
    /// the list is replaced.
    /// </summary>
    [JsonPropertyName("propertyMappings")]
    public List<PropertyMappingEntry> PropertyMappings { get; set; } = [];

    [JsonPropertyName("evidence")]
    public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Syntax("medium");
}

/// <summary>
/// One assignment within a mapping: the target property name and the source expression as a string.
/// </summary>
public sealed class PropertyMappingEntry
{
    [JsonPropertyName("targetProperty")]
    public string? TargetProperty { get; set; }

    [JsonPropertyName("sourceExpression")]
    public string? SourceExpression { get; set; }
}

// ─── Advanced paths ───────────────────────────────────────────────────────

public sealed class PathEntry
{
    /// <summary>success | not-found | validation-failure | authorization-failure | exception | early-return</summary>
    [JsonPropertyName("pathType")]
    public string PathType { get; set; } = null!;

    /// <summary>detected | inferred</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = null!;

    /// <summary>
    /// Location fields are nullable, so a path entry may carry no source position.
    /// </summary>
    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    [JsonPropertyName("lineNumber")]
    public int? LineNumber { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
}

// ─── External service calls ───────────────────────────────────────────────

public sealed class ExternalServiceCallEntry
{
    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    /// <summary>HttpClient | IHttpClientFactory</summary>
    [JsonPropertyName("clientType")]
    public string ClientType { get; set; } = null!;

    /// <summary>The called method's display string, which is also its call-graph node id.</summary>
    [JsonPropertyName("targetSymbol")]
    public string? TargetSymbol { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("httpMethod")]
    public string? HttpMethod { get; set; }

    /// <summary>
    /// Unlike the other entry types the location here is required: FilePath is non-nullable and
    /// LineNumber is a plain int that defaults to 0 when unset.
    /// </summary>
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = null!;

    [JsonPropertyName("lineNumber")]
    public int LineNumber { get; set; }

    [JsonPropertyName("evidence")]
    public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

// ─── Event flow (MediatR) ─────────────────────────────────────────────────

public sealed class EventFlowEntry
{
    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    /// <summary>send | publish | handler-declaration</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = null!;

    [JsonPropertyName("messageType")]
    public string? MessageType { get; set; }

    [JsonPropertyName("targetSymbol")]
    public string? TargetSymbol { get; set; }

    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    [JsonPropertyName("lineNumber")]
    public int? LineNumber { get; set; }

    [JsonPropertyName("evidence")]
    public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

// ─── Configuration dependencies ───────────────────────────────────────────

public sealed class ConfigDependencyEntry
{
    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    /// <summary>iconfiguration-indexer | iconfiguration-getsection | environment-variable | ioptions-injection</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = null!;

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("optionsType")]
    public string? OptionsType { get; set; }

    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    [JsonPropertyName("lineNumber")]
    public int? LineNumber { get; set; }

    [JsonPropertyName("evidence")]
    public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

// ─── Symbol / service dependency graph ────────────────────────────────────

public sealed class SymbolDependencyGraph
{
    /// <summary>
    /// Nodes and edges are kept in two flat lists, and edges hold string From and To values rather
    /// than node object references.
    /// </summary>
    [JsonPropertyName("nodes")]
    public List<SymbolGraphNode> Nodes { get; set; } = [];

    [JsonPropertyName("edges")]
    public List<SymbolGraphEdge> Edges { get; set; } = [];
}

public sealed class SymbolGraphNode
{
    /// <summary>
    /// Id has no default and must be assigned before serialization; Name and Project are optional.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = null!;

    /// <summary>type | method | project</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = null!;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("project")]
    public string? Project { get; set; }
}

public sealed class SymbolGraphEdge
{
    [JsonPropertyName("from")]
    public string From { get; set; } = null!;

    [JsonPropertyName("to")]
    public string To { get; set; } = null!;

    [JsonPropertyName("relationshipType")]
    public string RelationshipType { get; set; } = null!;

    /// <summary>
    /// Evidence is nullable here, whereas the entry types above start with a default EvidenceInfo.
    /// </summary>
    [JsonPropertyName("evidence")]
    public EvidenceInfo? Evidence { get; set; }
}
