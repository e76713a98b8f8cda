using System.Collections.Generic;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Aggregate output of analyses on a method body: invocations, branches,
/// service branches, exception nodes, inferred responses and discovered
/// services / repositories. Mutable so walkers can add to it without copying.
/// </summary>
public sealed class MethodAnalysisResult
{
    /// <summary>
    /// Lists are get-only, so walkers add to them and never replace them.
    /// </summary>
    public List<InvocationNode> Invocations { get; } = [];
    public List<BranchNode> Branches { get; } = [];

    /// <summary>
    /// Service calls nested inside a condition.
    /// </summary>
    public List<ServiceBranch> ServiceBranches { get; } = [];

    public List<ExceptionNode> Exceptions { get; } = [];

    public List<ResponseTypeNode> InferredResponses { get; } = [];
    public List<ServiceNode> DiscoveredServices { get; } = [];
    public List<ServiceNode> DiscoveredRepositories { get; } = [];
}
