/*
 * Holds one handler's parameters sorted by binding source: route, query, header, at most one body,
 * and all others.
 */
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

public sealed class ParameterBindingResult
{
    public List<RouteParameterNode> RouteParameters { get; } = [];
    public List<ParameterNode> QueryParameters { get; } = [];
    public List<ParameterNode> HeaderParameters { get; } = [];
    public ParameterNode? BodyParameter { get; set; }
    public List<ParameterNode> OtherParameters { get; } = [];
}
