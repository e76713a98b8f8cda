using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

/// <summary>
/// Level 5 external-service-call analyzer. Walks the visited-method
/// set produced by <see cref="RoslynAstCli.Analysis.Level4.CallGraphBuilder.Build"/>,
/// scans each method body for qualifying external-service call shapes, and
/// emits <see cref="ExternalServiceCallEntry"/> rows that cross-link back
/// to the call-graph traversal.
///
/// What this analyzer DOES:
///
/// * Detects <see cref="System.Net.Http.HttpClient"/> instance-method
///   invocations (GetAsync, PostAsync, etc.) by checking the receiver's
///   type through the semantic model — a semantic match, not a name
///   match, so a user-defined class exposing a method named PostAsync
///   doesn't produce a false positive.
/// * Detects <c>IHttpClientFactory.CreateClient</c> calls.
/// * Extracts literal URL constant arguments (string literals and
///   <c>const</c> fields) when the first argument is one.
///
/// What this analyzer DOES NOT DO: SignalR, RabbitMQ or gRPC detection,
/// and no service-account resolution. Those need dedicated analyzers
/// rather than a generic invocation-shape detector.
/// </summary>
public static class ExternalServiceCallAnalyzer
{
    /// <summary>
    /// HttpClient method names that count as HTTP calls when the receiver
    /// type is HttpClient (or a subclass) — checking the receiver type is
    /// the strongest signal that the call is a real HTTP request and not a
    /// user-defined <c>GetAsync</c> method.
    /// </summary>
    private static readonly HashSet<string> HttpClientVerbMethods = new(StringComparer.Ordinal)
    {
        "GetAsync",
        "PostAsync",
        "PutAsync",
        "DeleteAsync",
        "PatchAsync",
        "SendAsync",
        "GetStringAsync",
        "GetByteArrayAsync",
        "GetStreamAsync",
        // System.Net.Http.Json extension methods on HttpClient. Invoked
        // as member access on an HttpClient receiver, they take the same
        // shape as the raw verb methods above.
        "GetFromJsonAsync",
        "PostAsJsonAsync",
        "PutAsJsonAsync",
        "PatchAsJsonAsync",
    };

    /// <summary>
    /// Emits one <see cref="ExternalServiceCallEntry"/> per qualifying HttpClient /
    /// IHttpClientFactory invocation found across all visited methods.
    /// Duplicate symbol+file+line tuples are deliberately preserved (no
    /// dedup).
    /// </summary>
    /// <param name="reachableMethods">
    /// Visited method set from
    /// <see cref="RoslynAstCli.Analysis.Level4.CallGraphBuilder.Build"/>
    /// keyed by the method's display-string fully-qualified name.
    /// </param>
    /// <param name="entryIdsByOwner">
    /// Per-owner entry node ids; used to attribute findings in an entry
    /// method to the owning entry.
    /// </param>
    /// <param name="index">
    /// Initialized symbol index — used to find the right compilation per
    /// visited method.
    /// </param>
    /// <param name="diagnostics">
    /// Diagnostics list — analysis-only failures land here per-method so
    /// one unparseable body never breaks the whole command.
    /// </param>
    public static List<ExternalServiceCallEntry> Analyze(
        IReadOnlyDictionary<string, IMethodSymbol> reachableMethods,
        Dictionary<string, List<string>> entryIdsByOwner,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var findings = new List<ExternalServiceCallEntry>();

        // Invert the owner-to-entry-ids map once so we can quickly ask,
        // for any visited method id, which owner it is an entry of.
        // Methods that are not entries fall back to their containing type.
        var ownerByEntryId = DatabaseFlowAnalyzer.InvertOwnerMap(entryIdsByOwner);

        // Methods reached only past the call-graph ceiling or depth bound are absent from this map
        // and never scanned.
        foreach (var (methodId, method) in reachableMethods)
        {
            var body = SyntaxBodyHelper.ExtractBody(method);
            if (body is null)
            {
                continue;
            }

            var sourceCompilation = index.FindCompilationContaining(method);
            if (sourceCompilation is null)
            {
                continue;
            }

            try
            {
                // The first declaring tree is used, so in a partial method the body returned by
                // the helper is assumed to come from that same tree.
                var model = sourceCompilation.GetSemanticModel(
                    method.DeclaringSyntaxReferences.First().SyntaxTree,
                    ignoreAccessibility: false);

                // Entry methods are attributed to their owner key; everything else falls back to
                // its containing type name, or null for methods with no type.
                var owner = ownerByEntryId.TryGetValue(methodId, out var mapped)
                    ? mapped
                    : method.ContainingType?.ToDisplayString();

                foreach (var invocation in body.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    // Only member-access calls are considered, so an unqualified call from inside
                    // an HttpClient subclass is missed.
                    if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess)
                    {
                        continue;
                    }

                    var methodName = memberAccess.Name.Identifier.Text;
                    var receiverType = model.GetTypeInfo(memberAccess.Expression).Type;

                    var isHttpClientInstance = receiverType is not null
                        && AttributeHelpers.IsOrDerivesFrom(receiverType, WellKnownSymbols.HttpClient);
                    // The exact-name check covers a receiver typed as the interface itself, which
                    // the implements check on that type may not include.
                    var isHttpClientFactory = methodName == "CreateClient"
                        && receiverType is not null
                        && (AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.IHttpClientFactory)
                            || receiverType.ToDisplayString() == WellKnownSymbols.IHttpClientFactory);

                    if (!isHttpClientInstance && !isHttpClientFactory)
                    {
                        continue;
                    }

                    // A factory receiver skips the verb filter, so any method called on a
                    // factory-typed receiver other than CreateClient is already excluded above.
                    if (isHttpClientInstance && !HttpClientVerbMethods.Contains(methodName))
                    {
                        continue;
                    }

                    // Extract the URL literal when the first argument is a
                    // constant string — string literals and `const` fields
                    // both resolve through GetConstantValue.
                    string? urlLiteral = null;
                    if (invocation.ArgumentList.Arguments.Count > 0)
                    {
                        var firstArg = invocation.ArgumentList.Arguments[0].Expression;
                        // For CreateClient the first argument is the client name, so its constant
                        // value is stored in Url though it is a name, not an address.
                        var constant = model.GetConstantValue(firstArg);
                        if (constant.HasValue && constant.Value is string literal)
                        {
                            urlLiteral = literal;
                        }
                    }

                    // The verb follows from the method name ("GetAsync" →
                    // "GET"). SendAsync takes an explicit HttpRequestMessage,
                    // so its verb is left unresolved.
                    var httpMethod = isHttpClientFactory ? null : InferVerb(methodName);

                    // Resolve the target method symbol for evidence purposes.
                    var symbolInfo = model.GetSymbolInfo(invocation);
                    var targetMethod = symbolInfo.Symbol as IMethodSymbol;
                    var targetSymbol = targetMethod?.ToDisplayString();

                    findings.Add(new ExternalServiceCallEntry
                    {
                        Owner = owner,
                        ClientType = isHttpClientFactory ? "IHttpClientFactory" : "HttpClient",
                        TargetSymbol = targetSymbol,
                        Url = urlLiteral,
                        HttpMethod = httpMethod,
                        FilePath = invocation.SyntaxTree.FilePath,
                        LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                        Evidence = EvidenceInfo.Symbol("high"),
                    });
                }
            }
            catch (Exception ex)
            {
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 5 external-service-call analysis failed for '{methodId}': {ex.Message}",
                });
            }
        }

        return findings;
    }

    /// <summary>
    /// Maps an HttpClient verb method name to its <c>HttpMethod</c> value,
    /// or null when the verb is not statically determined (e.g.
    /// <c>SendAsync</c> takes an explicit request message).
    /// </summary>
    private static string? InferVerb(string methodName) => methodName switch
    {
        var n when n.StartsWith("Get", StringComparison.Ordinal) => "GET",
        var n when n.StartsWith("Post", StringComparison.Ordinal) => "POST",
        var n when n.StartsWith("Put", StringComparison.Ordinal) => "PUT",
        var n when n.StartsWith("Delete", StringComparison.Ordinal) => "DELETE",
        var n when n.StartsWith("Patch", StringComparison.Ordinal) => "PATCH",
        _ => null,
    };
}
