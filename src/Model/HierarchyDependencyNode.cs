using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// A declared dependency (constructor parameter) on a service class, classified
/// presentationally as a service/repository/domain dependency and cross-checked
/// against any statically determined DI registration implementations.
/// </summary>
public sealed class HierarchyDependencyNode
{
    [JsonPropertyName("type")] public string Type { get; set; } = null!;
    /// <summary>
    /// Defaults to "service" when no other classification applies.
    /// </summary>
    [JsonPropertyName("classification")] public string Classification { get; set; } = "service";
    [JsonPropertyName("domainEntityType")] public string? DomainEntityType { get; set; }
    /// <summary>
    /// Empty when no DI registration matched this dependency type.
    /// </summary>
    [JsonPropertyName("implementations")] public List<string> Implementations { get; set; } = new();
}
