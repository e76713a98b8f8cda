using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

/// <summary>
/// Level 5: End-to-End Flow (high-level synthesis).
///
/// For each entry-point owner, walks the call graph forwards from every method belonging to
/// that owner and assembles the nodes+edges+projects+files it touched. The resulting flow is
/// then promoted to an EndToEndFlow with a synthetic flow id (flow:&lt;owner&gt;) and
/// high-level relationship types.
/// </summary>
public static class EndToEndFlowBuilder
{
    /// <summary>
    /// Builds an end-to-end flow for every entry owner and emits it as an EndToEndFlow entry.
    /// </summary>
    /// <param name="callGraph">Current call graph.</param>
    /// <param name="entryIdsByOwner">Entry method ids grouped by their synthetic owner.</param>
    /// <param name="externalCalls">External HTTP calls for relationship tagging.</param>
    /// <param name="eventFlow">Event publishes/subscribes for relationship tagging.</param>
    public static List<EndToEndFlow> Build(
        CallGraph callGraph,
        Dictionary<string, List<string>> entryIdsByOwner,
        List<ExternalServiceCallEntry> externalCalls,
        List<EventFlowEntry> eventFlow)
    {
        // Grouping edges by caller once makes each traversal step a dictionary lookup instead of a
        // scan of all edges.
        var edgesByCaller = callGraph.Edges
            .GroupBy(e => e.Caller, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var nodesById = callGraph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);

        // These sets hold the methods that the calls and events invoke (TargetSymbol), which are
        // the ids of those callees' nodes, so a flow is tagged when it reaches such a node.
        var externalCallTargets = new HashSet<string>(externalCalls
            .Where(c => c.TargetSymbol is not null)
            .Select(c => c.TargetSymbol!), StringComparer.Ordinal);

        var eventTargets = new HashSet<string>(eventFlow
            .Where(e => e.TargetSymbol is not null)
            .Select(e => e.TargetSymbol!), StringComparer.Ordinal);

        var result = new List<EndToEndFlow>();

        foreach (var (owner, entryIds) in entryIdsByOwner)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var flowNodes = new List<CallGraphNode>();
            var flowEdges = new List<CallGraphEdge>();
            // Entry ids are marked visited before the walk so that recursion back into an entry
            // never enqueues it twice.
            var queue = new Queue<string>(entryIds);
            foreach (var entryId in entryIds)
            {
                visited.Add(entryId);
            }

            while (queue.Count > 0)
            {
                var nodeId = queue.Dequeue();
                // Ids absent from the node list, such as external callees, still have their
                // outgoing edges followed but add no node.
                if (nodesById.TryGetValue(nodeId, out var node))
                {
                    flowNodes.Add(node);
                }

                if (edgesByCaller.TryGetValue(nodeId, out var outgoing))
                {
                    foreach (var edge in outgoing)
                    {
                        // Every outgoing edge is recorded even when its callee was already
                        // visited, so cycles keep all their edges while nodes stay unique.
                        flowEdges.Add(edge);
                        if (visited.Add(edge.Callee))
                        {
                            queue.Enqueue(edge.Callee);
                        }
                    }
                }
            }

            // An owner whose entries resolve to no known node produces no flow.
            if (flowNodes.Count == 0) continue;

            // Relationship types start as the distinct invocation kinds of the traversed edges,
            // then gain the two synthetic tags.
            var relationshipTypes = new List<string>(flowEdges.Select(e => e.InvocationKind).Distinct(StringComparer.Ordinal));
            if (flowNodes.Any(n => externalCallTargets.Contains(n.Id))) relationshipTypes.Add("external-http");
            if (flowNodes.Any(n => eventTargets.Contains(n.Id))) relationshipTypes.Add("publishes-event");
            result.Add(new EndToEndFlow
            {
                FlowId = $"flow:{owner}",
                EntryPoint = owner,
                Nodes = flowNodes,
                Edges = flowEdges,
                Projects = flowNodes.Select(n => n.TargetProject).Where(p => p is not null).Select(p => p!).Distinct(StringComparer.Ordinal).ToList(),
                Files = flowNodes.Select(n => n.SourceFile).Where(f => f is not null).Select(f => f!).Distinct(StringComparer.Ordinal).ToList(),
                Methods = flowNodes.Select(n => n.Id).Distinct(StringComparer.Ordinal).ToList(),
                RelationshipTypes = relationshipTypes.Distinct(StringComparer.Ordinal).ToList(),
                Evidence = EvidenceInfo.Symbol("high"),
            });
        }

        return result;
    }
}
