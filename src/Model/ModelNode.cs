using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// Represents a request/response/entity model type found in the codebase,
/// including its properties and where it is bound/returned/persisted.
/// </summary>
public sealed class ModelNode
{
    /// <summary>
    /// Name and FullyQualifiedName start as null! and are expected to be set by whoever builds the
    /// node; serializing before that writes JSON null.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = null!;
    [JsonPropertyName("fullyQualifiedName")] public string FullyQualifiedName { get; set; } = null!;
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;
    [JsonPropertyName("filePath")] public string? FilePath { get; set; }
    [JsonPropertyName("properties")] public List<ModelPropertyNode> Properties { get; set; } = new();
    /// <summary>
    /// These lists start empty, so a model with no usages serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("usedAsBodyIn")] public List<string> UsedAsBodyIn { get; set; } = new();
    [JsonPropertyName("usedAsResponseIn")] public List<string> UsedAsResponseIn { get; set; } = new();
    [JsonPropertyName("usedAsRepositoryEntityIn")] public List<string> UsedAsRepositoryEntityIn { get; set; } = new();
}
