using Microsoft.CodeAnalysis;
using System.Collections.Generic;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

/// <summary>
/// Level 5 symbol dependency graph builder. Reconstructs an agent-readable
/// directed graph of how C# symbols relate to each other across the
/// loaded solution — types, methods, and project boundaries — so the
/// consuming agent can query code relationships without having to
/// re-derive the same edges every time. Edges are produced from
/// relationships Roslyn&apos;s symbol model already encodes:
///
/// * <c>calls</c> — every invocation edge the Level 4 call-graph analysis
///   emitted is mirrored here, keeping its evidence.
/// * <c>inherits</c> — derived type to base class.
/// * <c>implements</c> — type to each directly declared interface.
/// * <c>belongs-to-project</c> — every type node gets an edge to the
///   project that declares it, so the agent can group neighborhood
///   queries by project boundary.
/// * <c>injects</c> — controller-constructor dependency parameters, when
///   the Level 3 controller analysis already extracted them.
///
/// Nodes and edges are each deduplicated with a HashSet so no node id
/// or (from, to, relationship) edge appears twice.
/// </summary>
public static class SymbolDependencyGraphBuilder
{
    /// <summary>
    /// Produces a deduplicated symbol graph from the supplied call graph,
    /// AST payload and symbol index.
    /// </summary>
    public static SymbolDependencyGraph Build(
        AstPayload payload,
        CallGraph callGraph,
        SymbolIndex index)
    {
        var graph = new SymbolDependencyGraph();
        var nodeIds = new HashSet<string>(StringComparer.Ordinal);
        // Edge keys include the relationship, so the same pair can hold both a calls and an
        // injects edge.
        var edgeKeys = new HashSet<(string, string, string)>();

        void AddNode(string id, string kind, string? name, string? project)
        {
            if (!nodeIds.Add(id))
            {
                return;
            }
            graph.Nodes.Add(new SymbolGraphNode { Id = id, Kind = kind, Name = name, Project = project });
        }

        void AddEdge(string? from, string? to, string relationship, EvidenceInfo? evidence)
        {
            if (from is null || to is null)
            {
                return;
            }
            var key = (from, to, relationship);
            if (!edgeKeys.Add(key))
            {
                return;
            }
            graph.Edges.Add(new SymbolGraphEdge
            {
                From = from,
                To = to,
                RelationshipType = relationship,
                Evidence = evidence,
            });
        }

        // Type nodes and inheritance / implementation edges come directly
        // from the symbol index. Every type in the index gets a node, and
        // a `belongs-to-project` edge when its project is known.
        foreach (var type in index.AllTypes)
        {
            var displayName = type.ToDisplayString();
            // A type with no source declaration passes a null tree, and a null project label
            // yields the placeholder project node id below.
            var project = SymbolIndex.ProjectLabelFor(
                index.FindCompilationContaining(type.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree));
            AddNode(displayName, kind: "type", name: type.Name, project: project);
            // When the project is null the placeholder node is added but the edge is dropped,
            // since AddEdge ignores a null target.
            AddNode(project ?? "(unknown project)", kind: "project", name: project, project: project);
            AddEdge(displayName, project, "belongs-to-project", EvidenceInfo.Compilation("high"));
            // Bases and interfaces may have no node of their own when they are not in the index,
            // so these edges can point at ids absent from Nodes.
            if (type.BaseType is not null && type.BaseType.SpecialType != SpecialType.System_Object)
            {
                AddEdge(displayName, type.BaseType.ToDisplayString(), "inherits", EvidenceInfo.Symbol("high"));
            }
            foreach (var iface in type.Interfaces)
            {
                AddEdge(displayName, iface.ToDisplayString(), "implements", EvidenceInfo.Symbol("high"));
            }
        }

        // Method nodes come from the call graph nodes. Don't invent
        // method nodes for entry-point types not reached through the
        // graph — those types will already appear via the type pass.
        foreach (var node in callGraph.Nodes)
        {
            // Call-graph ids and type display strings share one id space; the first added wins, so
            // type nodes take precedence over same-named method nodes.
            AddNode(node.Id, kind: "method", name: node.MethodName, project: node.TargetProject);
        }

        // Every edge the Level 4 call-graph build emitted becomes a
        // `calls` edge between method nodes, carrying the same evidence.
        foreach (var edge in callGraph.Edges)
        {
            // Call edges whose callee never got a node because of the 5000 ceiling are still
            // copied here.
            AddEdge(edge.Caller, edge.Callee, "calls", edge.Evidence);
        }

        foreach (var controller in payload.Controllers)
        {
            foreach (var dep in controller.ConstructorDependencies)
            {
                if (dep.Type is not null)
                {
                    // The controller name is added as an edge source only; it matches a type node
                    // when it equals the type's display string.
                    AddEdge(controller.FullyQualifiedName, dep.Type, "injects", EvidenceInfo.Symbol("high"));
                }
            }
        }

        return graph;
    }
}
