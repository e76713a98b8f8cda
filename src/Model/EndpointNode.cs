/*
 * Defines the shape of one minimal API registration in the payload's endpoints list. It mirrors
 * ActionNode's binding, response and body-analysis lists so that both kinds of handler can be read
 * the same way. It differs in carrying a single verb, a handler description and a nullable
 * authorization. The tests identify an endpoint by its verb and route together, as in "GET
 * /books/{id:int}".
 */
using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// One minimal API <c>Map*</c> registration: verb, route, handler, binding, authorization and
/// the analysis of the handler's body.
/// </summary>
public sealed class EndpointNode
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;
    /// <summary>
    /// A single verb, such as "GET" or "DELETE", because each Map* call registers one.
    /// </summary>
    [JsonPropertyName("httpMethod")] public string HttpMethod { get; set; } = null!;
    [JsonPropertyName("route")] public string? Route { get; set; }
    [JsonPropertyName("filePath")] public string FilePath { get; set; } = null!;
    [JsonPropertyName("lineNumber")] public int LineNumber { get; set; }
    /// <summary>lambda | method-group:&lt;Type&gt;.&lt;Method&gt; | unknown</summary>
    [JsonPropertyName("handlerDescription")] public string HandlerDescription { get; set; } = null!;
    /// <summary>
    /// Nullable, unlike ActionNode.ReturnType, so an endpoint can be written without a known return
    /// type.
    /// </summary>
    [JsonPropertyName("returnType")] public string? ReturnType { get; set; }
    /// <summary>
    /// This property has no WhenWritingNull condition and Program's serializer options don't skip
    /// nulls, so a null value appears as "authorization": null rather than being left out.
    /// </summary>
    [JsonPropertyName("authorization")] public AuthorizationInfo? Authorization { get; set; }
    [JsonPropertyName("constructorDependencies")] public List<DependencyParameter> ConstructorDependencies { get; set; } = new();
    /// <summary>
    /// Typed from the handler's parameters. For a method-group handler such as
    /// BookEndpoints.Remove, the route parameter gets its "int" type from the method's signature.
    /// </summary>
    [JsonPropertyName("routeParameters")] public List<RouteParameterNode> RouteParameters { get; set; } = new();
    [JsonPropertyName("queryParameters")] public List<ParameterNode> QueryParameters { get; set; } = new();
    [JsonPropertyName("headerParameters")] public List<ParameterNode> HeaderParameters { get; set; } = new();
    [JsonPropertyName("otherParameters")] public List<ParameterNode> OtherParameters { get; set; } = new();
    /// <summary>
    /// For the sample's POST /books, this is the CreateBookRequest parameter, while the injected
    /// repository lands in OtherParameters.
    /// </summary>
    [JsonPropertyName("bodyParameter")] public ParameterNode? BodyParameter { get; set; }
    [JsonPropertyName("responseTypes")] public List<ResponseTypeNode> ResponseTypes { get; set; } = new();
    [JsonPropertyName("invocations")] public List<InvocationNode> Invocations { get; set; } = new();
    [JsonPropertyName("branches")] public List<BranchNode> Branches { get; set; } = new();
    [JsonPropertyName("exceptions")] public List<ExceptionNode> Exceptions { get; set; } = new();
    [JsonPropertyName("serviceBranches")] public List<ServiceBranch> ServiceBranches { get; set; } = new();
    [JsonPropertyName("discoveredServices")] public List<ServiceNode> DiscoveredServices { get; set; } = new();
    [JsonPropertyName("discoveredRepositories")] public List<ServiceNode> DiscoveredRepositories { get; set; } = new();
}
