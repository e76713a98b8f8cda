/*
 * Builds an exception-propagation summary for every controller action and minimal-API endpoint.
 * Each owner's own throws and catches come from the payload. Exceptions raised deeper come from a
 * breadth-first walk of the call graph starting at the owner's entry method ids. Each method
 * reached is scanned once for `throw new T(...)` statements, and the result is cached in
 * directThrowsById so that methods shared by several owners are not scanned again. Owners with no
 * throws, no catches and no throwing callees are left out.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

public static class ExceptionFlowAnalyzer
{
    public static List<ExceptionPropagationEntry> Analyze(
        AstPayload payload,
        CallGraph callGraph,
        Dictionary<string, List<string>> entryIdsByOwner,
        IReadOnlyDictionary<string, IMethodSymbol> reachableMethods,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var result = new List<ExceptionPropagationEntry>();

        // Caller id to distinct callee ids, with ordinal keys, so each edge is followed once in
        // the walk below.
        var edgesByCaller = callGraph.Edges
            .GroupBy(e => e.Caller, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Callee).Distinct(StringComparer.Ordinal).ToList(), StringComparer.Ordinal);

        var directThrowsById = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        List<string> ComputeDirectThrows(string methodId)
        {
            // The cache also holds empty lists, so a method that throws nothing is not scanned
            // again.
            if (directThrowsById.TryGetValue(methodId, out var cached)) return cached;
            var list = new List<string>();
            directThrowsById[methodId] = list;

            // Ids outside reachableMethods, such as external library methods, always yield an
            // empty list.
            if (reachableMethods.TryGetValue(methodId, out var method))
            {
                var body = SyntaxBodyHelper.ExtractBody(method);
                var compilation = index.FindCompilationContaining(method);
                if (body is not null && compilation is not null)
                {
                    try
                    {
                        var semanticModel = compilation.GetSemanticModel(method.DeclaringSyntaxReferences.First().SyntaxTree);
                        foreach (var throwStatement in body.DescendantNodes().OfType<ThrowStatementSyntax>())
                        {
                            // Only `throw new T(...)` counts: bare rethrows, `throw ex;` and throw
                            // expressions such as `x ?? throw ...` are not recorded, and repeated
                            // throws of the same type are all listed.
                            if (throwStatement.Expression is not ObjectCreationExpressionSyntax objectCreation) continue;
                            var type = semanticModel.GetTypeInfo(objectCreation).Type?.ToDisplayString();
                            if (type is not null) list.Add(type);
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a failure the partial list stays cached, so later lookups for this
                        // method return it without reporting again.
                        diagnostics.Add(new DiagnosticEntry
                        {
                            Severity = "warning",
                            Message = $"Level 5 exception-flow scan failed for '{methodId}': {ex.Message}",
                        });
                    }
                }
            }

            directThrowsById[methodId] = list;
            return list;
        }

        void AnalyzeOwner(string owner, List<string> throwsDirectly, List<string> catchesDirectly, string? filePath)
        {
            var sources = new List<ExceptionSource>();
            if (entryIdsByOwner.TryGetValue(owner, out var entryIds))
            {
                // The reachable set is seeded with the entry ids so that the breadth-first walk
                // never requeues them, and cycles end because Add returns false for ids already
                // seen.
                var reachable = new HashSet<string>(entryIds, StringComparer.Ordinal);
                var queue = new Queue<string>(entryIds);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    if (!edgesByCaller.TryGetValue(current, out var callees)) continue;
                    foreach (var callee in callees)
                    {
                        if (reachable.Add(callee))
                            queue.Enqueue(callee);
                    }
                }

                // Entry methods are removed so that only transitively called methods count as
                // sources; an entry that another entry calls is removed too.
                reachable.ExceptWith(entryIds);

                foreach (var calleeId in reachable)
                {
                    var exceptions = ComputeDirectThrows(calleeId);
                    if (exceptions.Count == 0) continue;
                    sources.Add(new ExceptionSource
                    {
                        Method = calleeId,
                        ExceptionTypes = exceptions,
                        Evidence = EvidenceInfo.Symbol("high"),
                    });
                }
            }

            // An owner with nothing to report adds no entry at all, not even an empty one.
            if (throwsDirectly.Count == 0 && catchesDirectly.Count == 0 && sources.Count == 0)
                return;

            result.Add(new ExceptionPropagationEntry
            {
                Owner = owner,
                ThrowsDirectly = throwsDirectly,
                CatchesDirectly = catchesDirectly,
                CalledMethodsThatCanThrow = sources,
            });
        }

        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                // The owner key must match the keys of entryIdsByOwner; when it does not, only the
                // action's direct throws and catches are reported.
                var owner = $"{controller.FullyQualifiedName}.{action.Name}";
                // Types are deduplicated with the default string comparer, and records with no
                // resolved exception type are dropped.
                var throws = action.Exceptions.Where(e => e.Kind == "throw" && e.ExceptionType is not null).Select(e => e.ExceptionType!).Distinct().ToList();
                var catches = action.Exceptions.Where(e => e.Kind == "catch" && e.ExceptionType is not null).Select(e => e.ExceptionType!).Distinct().ToList();
                AnalyzeOwner(owner, throws, catches, action.FilePath);
            }
        }

        foreach (var endpoint in payload.Endpoints)
        {
            // Endpoints are keyed by verb and route, for example "GET /orders/{id}".
            var owner = $"{endpoint.HttpMethod} {endpoint.Route}";
            var throws = endpoint.Exceptions.Where(e => e.Kind == "throw" && e.ExceptionType is not null).Select(e => e.ExceptionType!).Distinct().ToList();
            var catches = endpoint.Exceptions.Where(e => e.Kind == "catch" && e.ExceptionType is not null).Select(e => e.ExceptionType!).Distinct().ToList();
            AnalyzeOwner(owner, throws, catches, endpoint.FilePath);
        }

        return result;
    }
}
