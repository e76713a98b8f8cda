using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>A bound handler parameter and where its value comes from.</summary>
public sealed class ParameterNode
{
    [JsonPropertyName("name")] public string Name { get; set; } = null!;
    [JsonPropertyName("type")] public string Type { get; set; } = null!;
    /// <summary>explicit-attribute | inferred-default</summary>
    [JsonPropertyName("source")] public string Source { get; set; } = null!;
    [JsonPropertyName("isOptional")] public bool IsOptional { get; set; }
    [JsonPropertyName("defaultValue")] public string? DefaultValue { get; set; }
}

/// <summary>A route template parameter, typed when a handler parameter matches it.</summary>
public sealed class RouteParameterNode
{
    [JsonPropertyName("name")] public string Name { get; set; } = null!;
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("constraint")] public string? Constraint { get; set; }
}

/// <summary>A response a handler can give: its status code, payload type and how it was found.</summary>
public sealed class ResponseTypeNode
{
    [JsonPropertyName("statusCode")] public int? StatusCode { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    /// <summary>ProducesResponseType | branch-inference | authorization-inference</summary>
    [JsonPropertyName("source")] public string Source { get; set; } = null!;
}

/// <summary>A public property of a model type.</summary>
public sealed class ModelPropertyNode
{
    [JsonPropertyName("name")] public string Name { get; set; } = null!;
    [JsonPropertyName("type")] public string Type { get; set; } = null!;
    [JsonPropertyName("isNullable")] public bool IsNullable { get; set; }
}
