using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// The derived pipeline for one anchor operation: swagger anchors mapped to code
/// anchors, pipeline steps, and guarded service branches.
/// </summary>
public sealed class ExecutionFlowNode
{
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    /// <summary>
    /// Defaults to "action" when the builder does not set another kind.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "action";
    [JsonPropertyName("swaggerAnchors")] public SwaggerAnchors SwaggerAnchors { get; set; } = new();
    /// <summary>
    /// Holds base PipelineStep references; System.Text.Json serializes them by declared type, so
    /// subclass-only members such as GuardedInvocation are not written here unless polymorphism is
    /// configured.
    /// </summary>
    [JsonPropertyName("steps")] public List<PipelineStep> Steps { get; set; } = new();
    [JsonPropertyName("serviceBranches")] public List<ServiceBranch> ServiceBranches { get; set; } = new();
}
