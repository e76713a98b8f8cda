using Microsoft.CodeAnalysis;
using RoslynAstCli.Logging;
using RoslynAstCli.Model;
using CodeSyntax = Microsoft.CodeAnalysis.CSharp.Syntax;

namespace RoslynAstCli.Analysis.Level4;

/// <summary>
/// Level 4 call graph builder. Walks outward from every detected entry
/// point using <see cref="SyntaxBodyHelper"/> for method bodies and
/// <see cref="Microsoft.CodeAnalysis.SemanticModel"/> symbol lookups for
/// per-invocation resolution, bounded by these safety limits:
///
/// 1. A max-depth bound supplied by the caller.
/// 2. A visited-set keyed by the method symbol — "visited before, skip"
///    is the abort condition when a call cycle is detected.
/// 3. A unique-node ceiling of <c>5000</c> — the hard upper bound on the
///    number of methods the call graph will hold. Building a full call
///    graph by walking every reachable method can easily explode on a
///    mid-sized real-world repository, because symbol resolution keeps
///    walking into further types. The ceiling keeps the output size
///    usable. When it fires, the builder stops adding new nodes and
///    records a warning rather than aborting the whole command.
/// 4. A <c>nodeCeilingHit</c> flag so the loops over invocations can
///    early-exit as soon as the ceiling fires, instead of continuing
///    to enumerate invocations over the remaining bodies.
///
/// Emits both <c>method-to-method</c> edges (the common case) and a
/// <c>method-to-interface</c> edge for interface-typed invocations with
/// the explicit "no implementation found" <see cref="EvidenceInfo"/>
/// variant when no class in the compilation implements the interface.
/// </summary>
public static class CallGraphBuilder
{
    /// <summary>
    /// At 5000 the builder stops adding nodes; edges may still name ids that never got a node, so
    /// consumers must tolerate dangling callee ids.
    /// </summary>
    private const int MaxNodes = 5000;

    /// <summary>
    /// Returns the built call graph, the per-owner entry node id list
    /// used to check "this entry's reachable method set contains X", and
    /// a dictionary mapping each visited method's display string to its
    /// <see cref="IMethodSymbol"/> so downstream analyzers (such as the
    /// Level 5 external-service-call detection) can resolve each visited
    /// method's body without re-walking the graph from scratch.
    /// </summary>
    public static (CallGraph, Dictionary<string, List<string>>, IReadOnlyDictionary<string, IMethodSymbol>) Build(
        Compilation entryCompilation,
        SymbolIndex index,
        int maxDepth,
        List<DiagnosticEntry> diagnostics)
    {
        var entryPoints = EntryPointDiscovery.DiscoverAll(entryCompilation, index);
        var nodesById = new Dictionary<string, CallGraphNode>(StringComparer.Ordinal);
        var edges = new List<CallGraphEdge>();
        var visited = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
        var entryIdsByOwner = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Sticky flag set the first time the node ceiling is reached.
        // It drives the truncation warning emitted after the walk.
        var nodeCeilingHit = false;

        // Adds a node (if not already present) for a method symbol and
        // returns its id. Once the ceiling has been reached no new node
        // is added, but the id is still returned.
        string EnsureNode(IMethodSymbol method, bool isEntryPoint)
        {
            // The display string is the node id, so overloads differing only in parameters stay
            // distinct, but symbols from different compilations that print the same collapse into
            // one node.
            var id = MethodId(method);
            if (nodesById.TryGetValue(id, out var existing))
            {
                if (isEntryPoint)
                {
                    // An entry point first reached as a callee keeps its node and only has the
                    // flag raised, so entry status never depends on walk order.
                    existing.IsEntryPoint = true;
                }
                return id;
            }
            // Hard ceiling on unique-node count.
            if (nodeCeilingHit || nodesById.Count >= MaxNodes)
            {
                // Returning the id without a node lets the caller still record the edge; the
                // sticky flag then makes every later new symbol skip the count check.
                nodeCeilingHit = true;
                return id;
            }
            var declRef = method.DeclaringSyntaxReferences.FirstOrDefault();
            var sourceFile = declRef?.SyntaxTree.FilePath;
            // Roslyn lines are zero-based, so one is added; a method with no source declaration
            // gets null file and line.
            var lineNumber = declRef?.GetSyntax().GetLocation().GetLineSpan().StartLinePosition.Line + 1;
            var sourceCompilation = index.FindCompilationContaining(method);
            nodesById[id] = new CallGraphNode
            {
                Id = id,
                DeclaringType = method.ContainingType?.ToDisplayString(),
                MethodName = method.Name,
                FullyQualifiedSymbol = id,
                SourceFile = sourceFile,
                LineNumber = lineNumber,
                TargetProject = SymbolIndex.ProjectLabelFor(sourceCompilation),
                TargetAssembly = method.ContainingAssembly?.Name,
                IsEntryPoint = isEntryPoint,
            };
            return id;
        }

        void Walk(IMethodSymbol method, int depth)
        {
            // Once the ceiling has been reached we stop doing any further
            // work in this callee's body. `depth` and the visited set
            // alone do not bound this because a pathologically wide graph
            // can sit inside the depth budget and still reach the ceiling.
            if (depth >= maxDepth) return;
            // Checked before the visited-set add so a method skipped here is not marked visited
            // and so stays out of the reachable-method map handed to Level 5.
            if (nodeCeilingHit || nodesById.Count >= MaxNodes) return;
            // Visited is shared across all entry walks, so a method reached from a second entry at
            // a shallower depth is not re-walked; its subtree depth is whatever the first visit
            // allowed.
            if (!visited.Add(method)) return; // cycle / re-visit guard

            var declRef = method.DeclaringSyntaxReferences.FirstOrDefault();
            // Metadata-only methods have no syntax, so they can appear as callee nodes but are
            // never walked or added beyond the visited set.
            if (declRef is null) return;
            var body = SyntaxBodyHelper.ExtractBody(declRef.GetSyntax());
            if (body is null) return;

            var sourceCompilation = index.FindCompilationContaining(method);
            if (sourceCompilation is null) return;
            var semanticModel = sourceCompilation.GetSemanticModel(declRef.SyntaxTree, ignoreAccessibility: false);

            // Called after the body checks, so a method whose body or compilation is missing still
            // ends up in visited but gets no caller node from this line.
            var callerId = EnsureNode(method, isEntryPoint: false);
            foreach (var invocation in body.DescendantNodes().OfType<CodeSyntax.InvocationExpressionSyntax>())
            {
                // Mid-body early-exit: the ceiling can be reached while
                // we're still inside the same method we started walking,
                // so check before each symbol resolution too.
                if (nodesById.Count >= MaxNodes)
                {
                    nodeCeilingHit = true;
                    return;
                }

                var symbolInfo = semanticModel.GetSymbolInfo(invocation);
                // Unresolved or ambiguous invocations (Symbol null, candidates only) and delegate
                // or local-function calls that don't resolve to a method are skipped, not recorded
                // as edges.
                if (symbolInfo.Symbol is not IMethodSymbol invoked) continue;

                // Only a direct parent await counts; `await x.FooAsync().ConfigureAwait(false)`
                // has the await on the outer call, so the inner invocation reports false.
                var isAwaited = invocation.Parent is CodeSyntax.AwaitExpressionSyntax;
                var line = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
                // File is the caller's declaring tree; for partial methods split across files only
                // the first declaration's tree is walked.
                var file = declRef.SyntaxTree.FilePath;

                if (invoked.ContainingType?.TypeKind == TypeKind.Interface)
                {
                    // Interface dispatch: try to resolve concrete
                    // implementations present in the loaded compilations.
                    // If none are present we still emit one edge pointing
                    // at the interface method itself, with the explicit
                    // "no candidates" evidence variant.
                    var interfaceName = invoked.ContainingType!.ToDisplayString();
                    var implementations = ResolveInterfaceImplementations(invoked, index);
                    // With no source implementation, the edge targets the interface method itself
                    // and the walk stops there because an interface member has no body to follow.
                    if (implementations.Count == 0)
                    {
                        var calleeId = EnsureNode(invoked, isEntryPoint: false);
                        edges.Add(new CallGraphEdge
                        {
                            Caller = callerId,
                            Callee = calleeId,
                            InvocationKind = "interface-dispatch",
                            IsAwaited = isAwaited,
                            LineNumber = line,
                            SourceFile = file,
                            InterfaceSymbol = interfaceName,
                            Evidence = EvidenceInfo.Unresolved("no-implementation-found-in-compilation"),
                        });
                    }
                    else
                    {
                        // Every edge from one call site carries the full candidate list, so with
                        // three implementations the same list appears on three edges.
                        var implementationIds = implementations.Select(MethodId).ToList();
                        foreach (var impl in implementations)
                        {
                            var calleeId = EnsureNode(impl, isEntryPoint: false);
                            edges.Add(new CallGraphEdge
                            {
                                Caller = callerId,
                                Callee = calleeId,
                                InvocationKind = "interface-dispatch",
                                IsAwaited = isAwaited,
                                LineNumber = line,
                                SourceFile = file,
                                InterfaceSymbol = interfaceName,
                                ResolvedImplementationSymbols = implementationIds,
                                Evidence = implementations.Count == 1
                                    ? EvidenceInfo.Symbol("high")
                                    : EvidenceInfo.Symbol("medium"),
                            });
                            // Each candidate is walked at depth plus one, so a call with N
                            // implementations can fan out N subtrees within the same depth budget.
                            Walk(impl, depth + 1);
                        }
                    }
                }
                else
                {
                    // Abstract class members and overrides count as virtual dispatch, but only the
                    // statically bound symbol is walked; other overrides are not followed.
                    var invokeKind = (invoked.IsVirtual || invoked.IsAbstract || invoked.IsOverride)
                        ? "virtual-dispatch"
                        : "direct";
                    var calleeId = EnsureNode(invoked, isEntryPoint: false);
                    edges.Add(new CallGraphEdge
                    {
                        Caller = callerId,
                        Callee = calleeId,
                        InvocationKind = invokeKind,
                        IsAwaited = isAwaited,
                        LineNumber = line,
                        SourceFile = file,
                        Evidence = EvidenceInfo.Symbol("high"),
                    });
                    Walk(invoked, depth + 1);
                }
            }
        }

        foreach (var entry in entryPoints)
        {
            var startId = EnsureNode(entry.Method, isEntryPoint: true);
            if (!entryIdsByOwner.TryGetValue(entry.OwnerKey, out var entryIdList))
            {
                entryIdList = [];
                entryIdsByOwner[entry.OwnerKey] = entryIdList;
            }
            // Linear Contains keeps the list free of duplicates when discovery yields the same
            // method twice for one owner.
            if (!entryIdList.Contains(startId))
            {
                entryIdList.Add(startId);
            }
            // Entry walks start at depth 0, so maxDepth of 0 records entry nodes but no edges, and
            // maxDepth of 1 walks only the entry bodies.
            Walk(entry.Method, 0);
        }

        // The flag is set both when a new node is refused and when a body loop sees the count at
        // 5000, so the warning fires even if no node was actually refused.
        if (nodeCeilingHit)
        {
            var warningMessage = $"Level 4 call graph reached its node ceiling ({MaxNodes}) — " +
                "the graph was truncated. Some deeper call chains are not represented.";
            // Surface the truncation in the agent-facing diagnostics
            // block so the agent can see it without parsing stderr.
            diagnostics.Add(new DiagnosticEntry
            {
                Severity = "warning",
                Message = warningMessage,
            });
            DiagnosticLogger.Warn($"Call graph truncated at {MaxNodes} nodes.", "CallGraphBuilder");
        }

        // Final set of visited reachable methods, keyed by display string
        // (which is also the call-graph node ID). We materialize this
        // AFTER every entry walk has finished so the dictionary reflects
        // the union of every entry's visited set rather than only the
        // last entry's.
        var reachableMethods = new Dictionary<string, IMethodSymbol>(StringComparer.Ordinal);
        // Re-keying by display string means two visited symbols that print alike keep only the
        // last one enumerated.
        foreach (var method in visited)
        {
            var key = MethodId(method);
            reachableMethods[key] = method;
        }

        var graph = new CallGraph
        {
            Nodes = nodesById.Values.ToList(),
            Edges = edges,
        };
        return (graph, entryIdsByOwner, reachableMethods);
    }

    /// <summary>
    /// The node id of a method: its display string. Every anonymous function prints as
    /// "lambda expression", so its id also carries its file and line to keep one node per lambda.
    /// </summary>
    internal static string MethodId(IMethodSymbol method)
    {
        if (method.MethodKind != MethodKind.AnonymousFunction) return method.ToDisplayString();
        var span = method.Locations.FirstOrDefault()?.GetLineSpan();
        return $"{method.ToDisplayString()}@{span?.Path}:{span?.StartLinePosition.Line + 1}";
    }

    /// <summary>
    /// Asks the symbol index for every class implementing the interface,
    /// then asks each such class to resolve the interface member via
    /// <c>FindImplementationForInterfaceMember</c>. Using Roslyn's
    /// built-in lookup keeps implicit and explicit interface
    /// implementations in sync without re-implementing the rules.
    /// Only returns implementing methods that have source declarations.
    /// </summary>
    private static List<IMethodSymbol> ResolveInterfaceImplementations(IMethodSymbol interfaceMethod, SymbolIndex index)
    {
        var interfaceType = interfaceMethod.ContainingType;
        var results = new List<IMethodSymbol>();
        if (interfaceType is null)
        {
            return results;
        }

        // Only the first implementing class per index entry is asked; implementations inherited
        // from a base class resolve to the base's member, which may repeat across candidates and
        // produce duplicate edges.
        foreach (var candidate in index.ClassesImplementing(interfaceType))
        {
            // FindImplementationForInterfaceMember also locates explicit
            // interface implementations correctly.
            var impl = candidate.FindImplementationForInterfaceMember(interfaceMethod) as IMethodSymbol;
            // Metadata-only implementations are dropped, so a call whose only implementers live in
            // referenced assemblies is reported as no implementation found.
            if (impl is not null && !impl.DeclaringSyntaxReferences.IsEmpty)
            {
                results.Add(impl);
            }
        }

        return results;
    }
}
