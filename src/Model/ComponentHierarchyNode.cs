using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// One action or endpoint with the component that hosts it and the classified services and
/// repositories it depends on.
/// </summary>
public sealed class ComponentHierarchyNode
{
    [JsonPropertyName("owner")] public string Owner { get; set; } = null!;
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;
    [JsonPropertyName("route")] public string? Route { get; set; }
    [JsonPropertyName("httpMethod")] public string? HttpMethod { get; set; }
    [JsonPropertyName("component")] public string? Component { get; set; }
    [JsonPropertyName("dependencies")] public List<HierarchyDependencyNode> Dependencies { get; set; } = new();
}
