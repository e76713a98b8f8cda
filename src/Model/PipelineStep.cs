using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// Base shape of a pipeline element, kept `kind`-discriminated so new shapes can be
/// added as new values without breaking the wire contract.
/// </summary>
public class PipelineStep
{
    /// <summary>
    /// The discriminator value; defaults to "unknown" so an unset step still serializes with a
    /// kind.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "unknown";
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    [JsonPropertyName("conditionText")] public string? ConditionText { get; set; }
    /// <summary>
    /// Null when no response outcome was tied to this step.
    /// </summary>
    [JsonPropertyName("resultingResponse")] public ResponseTypeNode? ResultingResponse { get; set; }
}

/// <summary>
/// An explicit guard/branch found in the anchor body. Condition text is captured
/// verbatim as syntax, without any semantic interpretation.
/// </summary>
public sealed class BranchNode : PipelineStep
{
}

/// <summary>
/// A service-shaped invocation that is directly guarded by an `if`.
/// </summary>
public sealed class ServiceBranch : PipelineStep
{
    /// <summary>
    /// Expected to be assigned when the branch is built; null! only silences the nullable warning.
    /// </summary>
    [JsonPropertyName("guardedInvocation")] public InvocationNode GuardedInvocation { get; set; } = null!;
}

/// <summary>
/// An explicit `throw` statement with the exception type statically resolvable from
/// the object-creation expression (e.g. `throw new FooException(...)` -> "FooException").
/// </summary>
public sealed class ExceptionNode
{
    /// <summary>
    /// ExceptionNode does not derive from PipelineStep, so it cannot sit in a Steps list even
    /// though it shares the kind and lineNumber shape.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "unknown";
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    [JsonPropertyName("exceptionType")] public string? ExceptionType { get; set; }
}
