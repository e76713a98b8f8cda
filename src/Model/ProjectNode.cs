using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// The analysed project: its name and file, target frameworks, project references, the
/// namespaces that declare source types, and the SDK it builds with.
/// </summary>
public sealed class ProjectNode
{
    [JsonPropertyName("name")] public string Name { get; set; } = null!;
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("targetFrameworks")] public List<string> TargetFrameworks { get; set; } = new();
    [JsonPropertyName("projectReferences")] public List<string> ProjectReferences { get; set; } = new();
    [JsonPropertyName("sourceFileCount")] public int SourceFileCount { get; set; }
    [JsonPropertyName("namespaces")] public List<string> Namespaces { get; set; } = new();
    [JsonPropertyName("outputType")] public string? OutputType { get; set; }
    [JsonPropertyName("sdk")] public string? Sdk { get; set; }
}
