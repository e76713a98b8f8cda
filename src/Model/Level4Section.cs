using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// Level 4 — semantic and cross-project flow: a method-level call graph, cross-project
/// flow edges, per-method data/control flow, validation and database flow, and a named
/// pipeline (middleware/filters) section.
/// </summary>
public sealed class Level4Section
{
    /// <summary>
    /// Every section member starts as an empty object or list, so all keys appear in the JSON even
    /// when a pass finds nothing.
    /// </summary>
    [JsonPropertyName("callGraph")] public CallGraph CallGraph { get; set; } = new();
    [JsonPropertyName("crossFileFlows")] public List<CrossFileFlowEdge> CrossFileFlows { get; set; } = new();
    /// <summary>
    /// Roslyn DataFlowAnalysis per method body: flows in/out, variables declared inside,
    /// read/written inside.
    /// </summary>
    [JsonPropertyName("dataFlows")] public List<MethodDataFlow> DataFlows { get; set; } = new();
    /// <summary>
    /// Per-method control flow facts: early return count, loop detection,
    /// switch-expression detection.
    /// </summary>
    [JsonPropertyName("controlFlow")] public List<MethodControlFlow> ControlFlow { get; set; } = new();
    /// <summary>
    /// Validation flow entries.
    /// </summary>
    [JsonPropertyName("validationFlow")] public List<ValidationFlowEntry> ValidationFlow { get; set; } = new();
    /// <summary>
    /// Database-operation flow: database calls whose receiver resolves to an EF Core
    /// <c>DbContext</c> descendant, with the containing method and its source location.
    /// </summary>
    [JsonPropertyName("databaseFlow")] public List<DatabaseOperationEntry> DatabaseFlow { get; set; } = new();
    /// <summary>
    /// Always present; its middleware and filter lists are empty when nothing was detected.
    /// </summary>
    [JsonPropertyName("pipeline")] public PipelineSection Pipeline { get; set; } = new();
}

/// <summary>The call graph: nodes and caller → callee edges.</summary>
public sealed class CallGraph
{
    [JsonPropertyName("nodes")] public List<CallGraphNode> Nodes { get; set; } = new();
    [JsonPropertyName("edges")] public List<CallGraphEdge> Edges { get; set; } = new();
}

/// <summary>
/// A call-graph node: a method with its declaring type, source location, and the owning
/// project/assembly where known. <see cref="IsEntryPoint"/> marks the walk's root.
/// </summary>
public sealed class CallGraphNode
{
    /// <summary>
    /// Edges refer to nodes through this Id, so it must match the Caller and Callee values of
    /// CallGraphEdge.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Expected to be assigned at construction; null! only silences the nullable warning.
    /// </summary>
    [JsonPropertyName("declaringType")] public string DeclaringType { get; set; } = null!;
    [JsonPropertyName("methodName")] public string MethodName { get; set; } = null!;
    [JsonPropertyName("fullyQualifiedSymbol")] public string FullyQualifiedSymbol { get; set; } = null!;
    [JsonPropertyName("sourceFile")] public string? SourceFile { get; set; }
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    /// <summary>
    /// Target project and assembly stay null when the owner is not known.
    /// </summary>
    [JsonPropertyName("targetProject")] public string? TargetProject { get; set; }
    [JsonPropertyName("targetAssembly")] public string? TargetAssembly { get; set; }
    /// <summary>
    /// Marks the root of the walk; false for every node the walk reached from it.
    /// </summary>
    [JsonPropertyName("isEntryPoint")] public bool IsEntryPoint { get; set; }
}

/// <summary>
/// A <c>caller → callee</c> call edge keyed by node ids, with <see cref="InvocationKind"/>
/// describing how the call was resolved and, for interface calls,
/// <see cref="ResolvedImplementationSymbols"/> listing the known implementations.
/// </summary>
public sealed class CallGraphEdge
{
    /// <summary>
    /// Caller and Callee default to an empty string, not null, so an unset edge still names an end
    /// that matches no node.
    /// </summary>
    [JsonPropertyName("caller")] public string Caller { get; set; } = string.Empty;
    [JsonPropertyName("callee")] public string Callee { get; set; } = string.Empty;
    /// <summary>direct | interface | static | extension | awaited | unresolved</summary>
    [JsonPropertyName("invocationKind")] public string InvocationKind { get; set; } = "direct";
    /// <summary>
    /// Filled for interface calls with the known implementations; otherwise left empty.
    /// </summary>
    [JsonPropertyName("resolvedImplementationSymbols")] public List<string> ResolvedImplementationSymbols { get; set; } = new();
    [JsonPropertyName("interfaceSymbol")] public string? InterfaceSymbol { get; set; }
    /// <summary>
    /// Recorded even though "awaited" is also listed as an invocationKind value.
    /// </summary>
    [JsonPropertyName("isAwaited")] public bool IsAwaited { get; set; }
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    [JsonPropertyName("sourceFile")] public string? SourceFile { get; set; }
    /// <summary>Where this edge came from + how confident we are.</summary>
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

/// <summary>
/// A cross-project flow edge: the two symbol ends plus the owning project for each, and
/// a relationship type, each carrying its own <see cref="Evidence"/> provenance block.
/// </summary>
public sealed class CrossFileFlowEdge
{
    /// <summary>
    /// Both symbol ends are expected to be assigned; projects may stay null when unknown.
    /// </summary>
    [JsonPropertyName("sourceSymbol")] public string SourceSymbol { get; set; } = null!;
    [JsonPropertyName("targetSymbol")] public string TargetSymbol { get; set; } = null!;
    [JsonPropertyName("sourceProject")] public string? SourceProject { get; set; }
    [JsonPropertyName("targetProject")] public string? TargetProject { get; set; }
    /// <summary>
    /// Defaults to "calls" unless the builder sets another relationship.
    /// </summary>
    [JsonPropertyName("relationshipType")] public string RelationshipType { get; set; } = "calls";
    /// <summary>
    /// Free-form text, unlike the separate file and line fields on call-graph edges.
    /// </summary>
    [JsonPropertyName("sourceLocation")] public string? SourceLocation { get; set; }
    /// <summary>Where this edge came from + how confident we are.</summary>
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

/// <summary>
/// Roslyn DataFlowAnalysis facts for one anchor method body: the in/out/read/write/declared
/// variable sets. <see cref="Succeeded"/> is false when the region could not be analyzed.
/// </summary>
public sealed class MethodDataFlow
{
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    [JsonPropertyName("parameters")] public List<string> Parameters { get; set; } = new();
    [JsonPropertyName("variablesDeclared")] public List<string> VariablesDeclared { get; set; } = new();
    [JsonPropertyName("dataFlowsIn")] public List<string> DataFlowsIn { get; set; } = new();
    [JsonPropertyName("dataFlowsOut")] public List<string> DataFlowsOut { get; set; } = new();
    [JsonPropertyName("readInside")] public List<string> ReadInside { get; set; } = new();
    [JsonPropertyName("writtenInside")] public List<string> WrittenInside { get; set; } = new();
    /// <summary>
    /// When false the variable lists are not meaningful and stay empty, since the region could not
    /// be analyzed.
    /// </summary>
    [JsonPropertyName("succeeded")] public bool Succeeded { get; set; } = true;
    /// <summary>Where these flow facts came from + how confident we are.</summary>
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.DataFlow("high");
}

/// <summary>
/// Control-flow facts for one anchor method body: early-return count, loops, and
/// switch expressions with arm counts.
/// </summary>
public sealed class MethodControlFlow
{
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    /// <summary>
    /// Defaults to zero, so a method with no early return and one never analyzed look alike.
    /// </summary>
    [JsonPropertyName("earlyReturnCount")] public int EarlyReturnCount { get; set; }
    [JsonPropertyName("loops")] public List<LoopNode> Loops { get; set; } = new();
    [JsonPropertyName("switchExpressions")] public List<SwitchExpressionNode> SwitchExpressions { get; set; } = new();
}

/// <summary>A syntactic loop statement.</summary>
public sealed class LoopNode
{
    /// <summary>
    /// Stays "unknown" unless the loop statement kind is recorded.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "unknown";
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    /// <summary>
    /// Null for loop forms that have no condition.
    /// </summary>
    [JsonPropertyName("conditionText")] public string? ConditionText { get; set; }
}

/// <summary>A switch-expression node: arm count and whether a discard `_` arm exists.</summary>
public sealed class SwitchExpressionNode
{
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    [JsonPropertyName("armCount")] public int ArmCount { get; set; }
    /// <summary>
    /// True only when a discard `_` arm is present, so false means the switch may not cover every
    /// input.
    /// </summary>
    [JsonPropertyName("hasDiscardArm")] public bool HasDiscardArm { get; set; }
}

/// <summary>
/// One detected EF Core database interaction: the <c>DbContext</c> descendant type the
/// receiver resolves to, the containing method's declaring type + name and source
/// location, and the database-call method name.
/// </summary>
public sealed class DatabaseOperationEntry
{
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    [JsonPropertyName("declaringType")] public string DeclaringType { get; set; } = null!;
    /// <summary>
    /// Names the DbContext descendant the receiver resolved to, not the declared receiver type.
    /// </summary>
    [JsonPropertyName("dbContextType")] public string DbContextType { get; set; } = null!;
    [JsonPropertyName("methodName")] public string MethodName { get; set; } = null!;
    [JsonPropertyName("filePath")] public string? FilePath { get; set; }
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    /// <summary>
    /// Defaults to "query" when the call is not classified as another operation.
    /// </summary>
    [JsonPropertyName("operation")] public string Operation { get; set; } = "query";
    /// <summary>Where this detection came from.</summary>
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

/// <summary>Named pipeline section: middleware registrations and filters.</summary>
public sealed class PipelineSection
{
    [JsonPropertyName("middleware")] public List<PipelineComponent> Middleware { get; set; } = new();
    [JsonPropertyName("filters")] public List<PipelineComponent> Filters { get; set; } = new();
}

/// <summary>
/// A middleware class or registration, or a filter class or filter attribute, with where it
/// applies.
/// </summary>
public sealed class PipelineComponent
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;
    [JsonPropertyName("typeName")] public string? TypeName { get; set; }
    [JsonPropertyName("appliesTo")] public string? AppliesTo { get; set; }
    [JsonPropertyName("filePath")] public string? FilePath { get; set; }
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Symbol("high");
}

/// <summary>
/// One place where input is validated: a guard clause, a validation attribute, a
/// FluentValidation validator, a null check or a <c>ModelState.IsValid</c> read.
/// </summary>
public sealed class ValidationFlowEntry
{
    [JsonPropertyName("owner")] public string Owner { get; set; } = null!;
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;
    [JsonPropertyName("detail")] public string? Detail { get; set; }
    [JsonPropertyName("filePath")] public string? FilePath { get; set; }
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    [JsonPropertyName("evidence")] public EvidenceInfo Evidence { get; set; } = EvidenceInfo.Syntax("medium");
}
