using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// The swagger-level anchors of one operation: id, route, HTTP method, request body type,
/// response types and route/query parameters.
/// </summary>
public sealed class SwaggerAnchors
{
    /// <summary>
    /// Every scalar anchor is nullable because an operation may lack any of them.
    /// </summary>
    [JsonPropertyName("operationId")] public string? OperationId { get; set; }
    [JsonPropertyName("route")] public string? Route { get; set; }
    [JsonPropertyName("httpMethod")] public string? HttpMethod { get; set; }
    [JsonPropertyName("requestBodyType")] public string? RequestBodyType { get; set; }
    /// <summary>
    /// Both the response and parameter lists default to empty, so an operation with none of them
    /// still serializes as [].
    /// </summary>
    [JsonPropertyName("responseTypes")] public List<ResponseTypeNode> ResponseTypes { get; set; } = new();
    [JsonPropertyName("routeParameters")] public List<RouteParameterNode> RouteParameters { get; set; } = new();
    [JsonPropertyName("queryParameters")] public List<ParameterNode> QueryParameters { get; set; } = new();
}
