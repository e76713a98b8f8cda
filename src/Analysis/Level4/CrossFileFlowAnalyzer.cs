using Microsoft.CodeAnalysis;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level4;

// Synthesises a single cross-file edge list from the Level-3 payload nodes and
// the database-flow output. Each edge is annotated with the projects that
// declare its source and target symbols, where those can be resolved.
public static class CrossFileFlowAnalyzer
{
    public static List<CrossFileFlowEdge> Analyze(
        AstPayload payload,
        List<DatabaseOperationEntry> databaseFlow,
        SymbolIndex index)
    {
        var edges = new List<CrossFileFlowEdge>();
        // Keyed on source, target and relationship only, so the first location seen wins and later
        // hits with the same triple are dropped.
        var seen = new HashSet<(string Source, string Target, string Rel)>();

        // ── Call edges from Level 3 (endpoint / controller → service / repo) ──
        // Only invocations targeting a service or repository are surfaced as
        // edges (the other InvocationNode fields stay attached to the
        // Endpoint / Controller AST entries).
        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                // Matches the owner key EntryPointDiscovery builds for controller actions, so
                // these edges join back to the data-flow entries.
                var actionSymbol = $"{controller.FullyQualifiedName}.{action.Name}";
                foreach (var inv in action.Invocations)
                {
                    if (inv.TargetKind is "service" or "repository")
                    {
                        // A null DeclaringType is dropped inside Append rather than here.
                        Append(
                            actionSymbol,
                            inv.DeclaringType,
                            "calls",
                            inv.LineNumber is int l ? $"{action.FilePath}:{l}" : action.FilePath,
                            EvidenceInfo.Symbol("high"),
                            edges,
                            seen,
                            index);
                    }
                }
            }
        }

        foreach (var endpoint in payload.Endpoints)
        {
            // Matches the Minimal-API owner key shape "<Verb> <Route>", e.g. "GET /orders".
            var endpointSymbol = $"{endpoint.HttpMethod} {endpoint.Route}";
            foreach (var inv in endpoint.Invocations)
            {
                if (inv.TargetKind is "service" or "repository")
                {
                    Append(
                        endpointSymbol,
                        inv.DeclaringType,
                        "calls",
                        inv.LineNumber is int l ? $"{endpoint.FilePath}:{l}" : endpoint.FilePath,
                        EvidenceInfo.Symbol("high"),
                        edges,
                        seen,
                        index);
                }
            }
        }

        // ── Constructor-injection edges: controller → its dependency interfaces ──
        foreach (var controller in payload.Controllers)
        {
            foreach (var param in controller.ConstructorDependencies)
            {
                // Concrete-class dependencies are not surfaced as injection edges; only
                // interface-typed parameters with a resolved type are.
                if (param.IsInterface && param.Type is not null)
                {
                    Append(
                        controller.FullyQualifiedName,
                        param.Type,
                        "injects",
                        controller.FilePath,
                        EvidenceInfo.Symbol("high"),
                        edges,
                        seen,
                        index);
                }
            }
        }

        // ── Service / Repository interface → its implementations ──
        foreach (var node in payload.Services.Concat(payload.Repositories))
        {
            // Nodes without an interface have no source symbol for an implements edge, so they add
            // nothing.
            if (node.InterfaceName is null) continue;
            foreach (var impl in node.Implementations)
            {
                Append(
                    node.InterfaceName,
                    impl,
                    "implements",
                    node.FilePath,
                    EvidenceInfo.Symbol("high"),
                    edges,
                    seen,
                    index);
            }
        }

        // ── DB-flow persists-via edges (repo / service → DbContext type) ──
        foreach (var db in databaseFlow)
        {
            // Both ends are required; an entry missing either would have no edge to draw.
            if (db.DeclaringType is null || db.DbContextType is null) continue;
            Append(
                db.DeclaringType,
                db.DbContextType,
                "persists-via",
                db.FilePath is not null && db.LineNumber is int l ? $"{db.FilePath}:{l}" : db.FilePath,
                EvidenceInfo.Symbol("high"),
                edges,
                seen,
                index);
        }

        // Edge order follows insertion: calls, injects, implements, persists-via.
        return edges;
    }

    /// <summary>
    /// Returns null when no type matches or its tree belongs to no known compilation, leaving the
    /// project field empty.
    /// </summary>
    private static string? ProjectNameOf(string displayName, SymbolIndex index)
    {
        // displayName may be e.g. "MyApp.Services.FooService" or an interface
        // name. Find the named-type symbol whenever possible to resolve its
        // declaring project.
        var leaf = displayName.Split('<')[0];
        // Linear scan over every type per lookup; an exact match wins, else the part before '<'
        // is matched, so "Repo<T>" and "Repo<int>" both resolve to the same type.
        var sym = index.AllTypes.FirstOrDefault(t => t.ToDisplayString() == displayName)
            ?? index.AllTypes.FirstOrDefault(t => t.ToDisplayString().Split('<')[0] == leaf);

        if (sym is null) return null;
        // Uses only the first declaration, so a partial type spread over projects resolves to
        // whichever part comes first.
        var tree = sym.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree;
        return SymbolIndex.ProjectLabelFor(index.FindCompilationContaining(tree));
    }

    private static void Append(
        string source,
        string? target,
        string relationship,
        string? sourceLocation,
        EvidenceInfo evidence,
        List<CrossFileFlowEdge> edges,
        HashSet<(string, string, string)> seen,
        SymbolIndex index)
    {
        // Source is non-nullable but still checked.
        if (source is null || target is null) return;
        // HashSet.Add returns false for a repeat triple, which is what prevents duplicate edges.
        if (!seen.Add((source, target, relationship))) return;

        edges.Add(new CrossFileFlowEdge
        {
            SourceSymbol = source,
            TargetSymbol = target,
            RelationshipType = relationship,
            SourceProject = ProjectNameOf(source, index),
            TargetProject = ProjectNameOf(target, index),
            SourceLocation = sourceLocation,
            Evidence = evidence,
        });
    }
}
