using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// The whole JSON document written to stdout: the project, its Level 3 sections, the run's
/// metadata, and the Level 4 / Level 5 sections when those levels ran.
/// </summary>
public sealed class AstPayload
{
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = null!;
    [JsonPropertyName("analysisLevel")] public int AnalysisLevel { get; set; }
    [JsonPropertyName("toolVersion")] public string ToolVersion { get; set; } = null!;
    [JsonPropertyName("project")] public ProjectNode Project { get; set; } = new();
    [JsonPropertyName("controllers")] public List<ControllerNode> Controllers { get; set; } = new();
    [JsonPropertyName("endpoints")] public List<EndpointNode> Endpoints { get; set; } = new();
    [JsonPropertyName("services")] public List<ServiceNode> Services { get; set; } = new();
    [JsonPropertyName("repositories")] public List<ServiceNode> Repositories { get; set; } = new();
    [JsonPropertyName("dependencies")] public List<DependencyRegistrationNode> Dependencies { get; set; } = new();
    [JsonPropertyName("models")] public List<ModelNode> Models { get; set; } = new();
    [JsonPropertyName("executionFlows")] public List<ExecutionFlowNode> ExecutionFlows { get; set; } = new();
    [JsonPropertyName("componentHierarchy")] public List<ComponentHierarchyNode> ComponentHierarchy { get; set; } = new();
    [JsonPropertyName("diagnostics")] public List<DiagnosticEntry> Diagnostics { get; set; } = new();
    [JsonPropertyName("analysis")] public AnalysisMetadata Analysis { get; set; } = new();
    /// <summary>
    /// Set only at level 4 and above, and left out of the JSON otherwise.
    /// </summary>
    [JsonPropertyName("level4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Level4Section? Level4 { get; set; }
    [JsonPropertyName("level5"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Level5Section? Level5 { get; set; }
}

/// <summary>What the run did: the level, the passes that finished, and how long they took.</summary>
public sealed class AnalysisMetadata
{
    [JsonPropertyName("level")] public int Level { get; set; }
    [JsonPropertyName("capabilities")] public List<string> Capabilities { get; set; } = new();
    [JsonPropertyName("durationMs")] public long DurationMs { get; set; }
    [JsonPropertyName("unresolvedSymbolCount")] public int UnresolvedSymbolCount { get; set; }
}

/// <summary>A problem met during analysis that did not stop the run.</summary>
public sealed class DiagnosticEntry
{
    /// <summary>info | warning | error</summary>
    [JsonPropertyName("severity")] public string Severity { get; set; } = "info";
    [JsonPropertyName("message")] public string Message { get; set; } = null!;
    [JsonPropertyName("filePath")] public string? FilePath { get; set; }
}
