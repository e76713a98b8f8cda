/*
 * Defines the shapes that MVC controllers take in the payload's controllers list: a ControllerNode
 * owns its ActionNode list, and each action carries its own binding, response and body-analysis
 * lists. Each property is written under its JsonPropertyName. The list properties start empty, so
 * an unfilled list is written as [] rather than null. Strings initialised with null! are declared
 * non-nullable but hold null until whoever builds the node sets them.
 */
using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// An MVC controller: how it was recognised, its route prefix, authorization, constructor
/// dependencies and actions.
/// </summary>
public sealed class ControllerNode
{
    [JsonPropertyName("name")] public string Name { get; set; } = null!;
    [JsonPropertyName("fullyQualifiedName")] public string FullyQualifiedName { get; set; } = null!;
    [JsonPropertyName("namespace")] public string? Namespace { get; set; }
    [JsonPropertyName("filePath")] public string? FilePath { get; set; }
    [JsonPropertyName("baseType")] public string? BaseType { get; set; }
    /// <summary>
    /// The sample controller in the tests reports "base-type+attribute", so one value can join
    /// several recognition routes with a plus sign.
    /// </summary>
    [JsonPropertyName("discoveredVia")] public string DiscoveredVia { get; set; } = null!;
    [JsonPropertyName("isApiController")] public bool IsApiController { get; set; }
    /// <summary>
    /// Always an object here, unlike EndpointNode.Authorization, which may be null.
    /// </summary>
    [JsonPropertyName("authorization")] public AuthorizationInfo Authorization { get; set; } = new();
    [JsonPropertyName("routePrefix")] public string? RoutePrefix { get; set; }
    /// <summary>
    /// One entry per constructor parameter; the sample controller has six.
    /// </summary>
    [JsonPropertyName("constructorDependencies")] public List<DependencyParameter> ConstructorDependencies { get; set; } = new();
    [JsonPropertyName("actions")] public List<ActionNode> Actions { get; set; } = new();
}

/// <summary>
/// One controller action: verbs and route, parameter binding, responses, and what its body
/// calls, branches on and throws.
/// </summary>
public sealed class ActionNode
{
    /// <summary>
    /// The method name alone, such as "Get"; the tests look actions up by this name.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = null!;
    [JsonPropertyName("filePath")] public string FilePath { get; set; } = null!;
    [JsonPropertyName("lineNumber")] public int LineNumber { get; set; }
    /// <summary>
    /// A list because an action can answer more than one verb; an endpoint has a single HttpMethod
    /// string instead.
    /// </summary>
    [JsonPropertyName("httpMethods")] public List<string> HttpMethods { get; set; } = new();
    /// <summary>
    /// Nullable because route combination yields null when neither the controller nor the action
    /// supplies a template.
    /// </summary>
    [JsonPropertyName("route")] public string? Route { get; set; }
    [JsonPropertyName("returnType")] public string ReturnType { get; set; } = null!;
    [JsonPropertyName("authorization")] public AuthorizationInfo Authorization { get; set; } = new();
    [JsonPropertyName("routeParameters")] public List<RouteParameterNode> RouteParameters { get; set; } = new();
    [JsonPropertyName("queryParameters")] public List<ParameterNode> QueryParameters { get; set; } = new();
    [JsonPropertyName("headerParameters")] public List<ParameterNode> HeaderParameters { get; set; } = new();
    [JsonPropertyName("otherParameters")] public List<ParameterNode> OtherParameters { get; set; } = new();
    /// <summary>
    /// At most one body per action; further complex parameters go to OtherParameters.
    /// </summary>
    [JsonPropertyName("bodyParameter")] public ParameterNode? BodyParameter { get; set; }
    [JsonPropertyName("responseTypes")] public List<ResponseTypeNode> ResponseTypes { get; set; } = new();
    [JsonPropertyName("invocations")] public List<InvocationNode> Invocations { get; set; } = new();
    [JsonPropertyName("branches")] public List<BranchNode> Branches { get; set; } = new();
    [JsonPropertyName("exceptions")] public List<ExceptionNode> Exceptions { get; set; } = new();
    /// <summary>
    /// Each entry ties a branch to the service call it guards, as in the sample's "_books.GetAsync"
    /// guard.
    /// </summary>
    [JsonPropertyName("serviceBranches")] public List<ServiceBranch> ServiceBranches { get; set; } = new();
    [JsonPropertyName("discoveredServices")] public List<ServiceNode> DiscoveredServices { get; set; } = new();
    [JsonPropertyName("discoveredRepositories")] public List<ServiceNode> DiscoveredRepositories { get; set; } = new();
}
