using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// Level 5 — behavioral execution model: end-to-end flows, per-method path analysis,
/// exception propagation, auth flow, DTO mapping flow, external service calls, event flow,
/// configuration dependencies, and the symbol dependency graph.
/// </summary>
public sealed class Level5Section
{
    /// <summary>
    /// One entry per entry point whose flow was built.
    /// </summary>
    [JsonPropertyName("endToEndFlows")] public List<EndToEndFlow> EndToEndFlows { get; set; } = new();
    /// <summary>
    /// Branch-level path analysis: the structurally distinct paths through each anchor
    /// method body.
    /// </summary>
    [JsonPropertyName("advancedPaths")] public List<MethodPathAnalysis> AdvancedPaths { get; set; } = new();
    /// <summary>
    /// Exception propagation: thrown types, catch handlers, and the called methods that
    /// can throw.
    /// </summary>
    [JsonPropertyName("exceptionFlow")] public List<ExceptionPropagationEntry> ExceptionFlow { get; set; } = new();
    /// <summary>Authentication/authorization flow entries.</summary>
    [JsonPropertyName("authFlow")] public List<AuthFlowEntry> AuthFlow { get; set; } = new();
    /// <summary>DTO mapping flow entries.</summary>
    [JsonPropertyName("dtoMappings")] public List<DtoMappingEntry> DtoMappings { get; set; } = new();
    /// <summary>External service call entries.</summary>
    [JsonPropertyName("externalServiceCalls")] public List<ExternalServiceCallEntry> ExternalServiceCalls { get; set; } = new();
    /// <summary>Event flow entries.</summary>
    [JsonPropertyName("eventFlow")] public List<EventFlowEntry> EventFlow { get; set; } = new();
    /// <summary>Configuration dependency entries.</summary>
    [JsonPropertyName("configDependencies")] public List<ConfigDependencyEntry> ConfigDependencies { get; set; } = new();
    [JsonPropertyName("symbolDependencyGraph")] public SymbolDependencyGraph SymbolDependencyGraph { get; set; } = new();
}

/// <summary>
/// An end-to-end symbol graph for one entry point: every node reached and every edge
/// between them, plus which projects/files/methods/relationship types the flow touches.
/// </summary>
public sealed class EndToEndFlow
{
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    [JsonPropertyName("flowId")] public string FlowId { get; set; } = string.Empty;
    /// <summary>The entry-point symbol id when resolved, otherwise null.</summary>
    [JsonPropertyName("entryPoint")] public string? EntryPoint { get; set; }
    /// <summary>
    /// Reuses the call-graph node and edge types, so flow ids must match the Id scheme used by
    /// CallGraphNode.
    /// </summary>
    [JsonPropertyName("nodes")] public List<CallGraphNode> Nodes { get; set; } = new();
    [JsonPropertyName("edges")] public List<CallGraphEdge> Edges { get; set; } = new();
    /// <summary>
    /// These summary lists should agree with the projects, files and methods that the Nodes above
    /// carry.
    /// </summary>
    [JsonPropertyName("projects")] public List<string> Projects { get; set; } = new();
    [JsonPropertyName("files")] public List<string> Files { get; set; } = new();
    [JsonPropertyName("methods")] public List<string> Methods { get; set; } = new();
    [JsonPropertyName("relationshipTypes")] public List<string> RelationshipTypes { get; set; } = new();
    /// <summary>Where this flow's grounding came from + how confident we are.</summary>
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

/// <summary>
/// The branch-level path set for one anchor method.
/// </summary>
public sealed class MethodPathAnalysis
{
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    /// <summary>
    /// Empty when no distinct paths were recorded for the method.
    /// </summary>
    [JsonPropertyName("paths")] public List<PathEntry> Paths { get; set; } = new();
}

/// <summary>
/// Per-method exception-propagation facts: exceptions thrown and caught directly, plus
/// the called methods that can throw.
/// </summary>
public sealed class ExceptionPropagationEntry
{
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    /// <summary>
    /// Holds exception type names only, with no location for each throw.
    /// </summary>
    [JsonPropertyName("throwsDirectly")] public List<string> ThrowsDirectly { get; set; } = new();
    [JsonPropertyName("catchesDirectly")] public List<string> CatchesDirectly { get; set; } = new();
    /// <summary>
    /// Each entry carries its own evidence, since a callee's throws may be resolved or only
    /// inferred.
    /// </summary>
    [JsonPropertyName("calledMethodsThatCanThrow")] public List<ExceptionSource> CalledMethodsThatCanThrow { get; set; } = new();
}

/// <summary>One called method able to throw, with its exception types and the
/// <see cref="Evidence"/> behind that fact.</summary>
public sealed class ExceptionSource
{
    [JsonPropertyName("method")] public string Method { get; set; } = null!;
    [JsonPropertyName("exceptionTypes")] public List<string> ExceptionTypes { get; set; } = new();
    /// <summary>
    /// Defaults to high-confidence symbol evidence; builders with weaker grounding must overwrite
    /// it.
    /// </summary>
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}
