using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// A dependency classified as a service or a repository, with its implementations, public
/// methods and, for a generic repository, its domain entity type.
/// </summary>
public sealed class ServiceNode
{
    [JsonPropertyName("interfaceName")] public string? InterfaceName { get; set; }
    [JsonPropertyName("implementations")] public List<string> Implementations { get; set; } = new();
    /// <summary>service | repository</summary>
    [JsonPropertyName("classification")] public string Classification { get; set; } = "service";
    [JsonPropertyName("classificationEvidence")] public string? ClassificationEvidence { get; set; }
    [JsonPropertyName("filePath")] public string? FilePath { get; set; }
    [JsonPropertyName("methods")] public List<string> Methods { get; set; } = new();
    [JsonPropertyName("domainEntityType")] public string? DomainEntityType { get; set; }
}

/// <summary>One constructor parameter and the implementations found for its type.</summary>
public sealed class DependencyParameter
{
    [JsonPropertyName("parameterName")] public string ParameterName { get; set; } = null!;
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("isInterface")] public bool IsInterface { get; set; }
    [JsonPropertyName("resolvedImplementations")] public List<string> ResolvedImplementations { get; set; } = new();
}
