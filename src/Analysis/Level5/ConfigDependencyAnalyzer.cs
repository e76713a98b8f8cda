/*
 * Scans reachable method bodies with Roslyn semantic models for configuration reads and records
 * each one as a ConfigDependencyEntry carrying owner, kind, key, file and line. Analyze first adds
 * options-injection entries taken from the payload's controller constructor dependencies. It then
 * walks each method through an element-access pass and an invocation pass that share one semantic
 * model and one owner value. Keys come from compile-time constants, so a computed key gives a null
 * Key with unresolved evidence. A failure inside one method becomes a warning diagnostic, and the
 * loop moves on to the next method.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

/// <summary>
/// Level 5 configuration-dependency analyzer. Mirrors ExternalServiceCallAnalyzer and
/// DatabaseFlowAnalyzer: walks reachable method bodies
/// and emits one ConfigDependencyEntry per detected access in four shapes.
///
/// (a) IConfiguration["KEY"] element access.
///     Receiver type implements IConfiguration. Key recovered via
///     GetConstantValue. Non-constant keys emit Evidence.Unresolved("non-literal-key").
///
/// (b) IConfiguration.GetSection("KEY") invocation.
///     Returns IConfigurationSection; nested IConfigurationSection["SubKey"]
///     emits a SECOND independent ConfigDependencyEntry (no parent linkage).
///
/// (c) Environment.GetEnvironmentVariable("KEY") invocation.
///     Resolved by type-qualified callee identity. NOT symbol-string substring match.
///
/// (d) IOptions&lt;T&gt; / IOptionsSnapshot&lt;T&gt; / IOptionsMonitor&lt;T&gt; constructor parameters.
///     Collected from controller constructor parameters
///     across all controllers; result is independent of reachability.
/// </summary>
public static class ConfigDependencyAnalyzer
{
    /// <summary>
    /// Returns options entries first, in payload order, followed by body entries in the enumeration
    /// order of reachableMethods; warnings are appended to the caller's diagnostics list.
    /// </summary>
    public static List<ConfigDependencyEntry> Analyze(
        AstPayload payload,
        IReadOnlyDictionary<string, IMethodSymbol> reachableMethods,
        Dictionary<string, List<string>> entryIdsByOwner,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var result = new List<ConfigDependencyEntry>();
        // Maps a method FQN back to the owner it belongs to; methods missing from this map fall
        // back to their containing type's display string further down.
        var ownerByMethod = DatabaseFlowAnalyzer.InvertOwnerMap(entryIdsByOwner);

        // Options entries come from the payload rather than from method bodies, so they are
        // collected once and do not depend on which methods are reachable.
        CollectOptionsInjections(payload, result);

        foreach (var (methodFqn, method) in reachableMethods)
        {
            var body = SyntaxBodyHelper.ExtractBody(method);
            // Methods with no extractable body, or whose compilation the index cannot find, are
            // skipped with no diagnostic.
            if (body is null) continue;
            var compilation = index.FindCompilationContaining(method);
            if (compilation is null) continue;

            try
            {
                // Roslyn rejects nodes from a different tree than the model's, so that case would
                // throw and be reported by the catch below.
                var semanticModel = compilation.GetSemanticModel(
                    method.DeclaringSyntaxReferences.First().SyntaxTree);

                var ownerForBody = ownerByMethod.TryGetValue(methodFqn, out var o)
                    ? o
                    : method.ContainingType?.ToDisplayString();

                // (a): element-access scanning.
                foreach (var elementAccess in body.DescendantNodes().OfType<ElementAccessExpressionSyntax>())
                {
                    // For a call such as _config["Db:Conn"], this is the static type of _config;
                    // the second check below accepts a receiver declared as IConfiguration itself
                    // as well as types implementing it.
                    var receiverType = semanticModel.GetTypeInfo(elementAccess.Expression).Type;
                    if (receiverType is null) continue;
                    if (!AttributeHelpers.ImplementsInterface(receiverType,
                            WellKnownSymbols.IConfiguration)
                        && receiverType.ToDisplayString() != WellKnownSymbols.IConfiguration)
                        continue;

                    // Only the first index argument is read as the key.
                    if (elementAccess.ArgumentList.Arguments.Count == 0) continue;

                    var rawValue = semanticModel.GetConstantValue(
                        elementAccess.ArgumentList.Arguments[0].Expression);
                    // Example: config["Logging:Level"] or a const string field gives that string
                    // with high evidence, while config[name] on a local has no constant, so Key is
                    // null and evidence is unresolved; a non-string constant gives a null Key but
                    // still high evidence.
                    var keyString = rawValue.HasValue ? rawValue.Value as string : null;

                    result.Add(new ConfigDependencyEntry
                    {
                        Owner = ownerForBody,
                        Kind = "iconfiguration-indexer",
                        Key = keyString,
                        FilePath = method.DeclaringSyntaxReferences.First().SyntaxTree.FilePath,
                        LineNumber = elementAccess.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                        Evidence = !rawValue.HasValue
                            ? EvidenceInfo.Unresolved("non-literal-key")
                            : EvidenceInfo.Symbol("high")
                    });
                }

                // Only calls written as receiver.Name(...) are considered; a call with no explicit
                // receiver is not a MemberAccessExpressionSyntax and is skipped.
                foreach (var invocation in body.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess) continue;
                    var methodName = memberAccess.Name.Identifier.Text;

                    // GetSection is matched by name and then by receiver type. Indexing the
                    // returned section is picked up separately by the element-access pass, because
                    // IConfigurationSection derives from IConfiguration.
                    if (methodName == "GetSection")
                    {
                        var receiverType = semanticModel.GetTypeInfo(memberAccess.Expression).Type;
                        if (receiverType is null) continue;
                        if (!AttributeHelpers.ImplementsInterface(receiverType,
                                WellKnownSymbols.IConfiguration)
                            && receiverType.ToDisplayString() != WellKnownSymbols.IConfiguration)
                            continue;
                        if (invocation.ArgumentList.Arguments.Count == 0) continue;

                        var rawValue = semanticModel.GetConstantValue(
                            invocation.ArgumentList.Arguments[0].Expression);
                        var keyString = rawValue.HasValue ? rawValue.Value as string : null;

                        result.Add(new ConfigDependencyEntry
                        {
                            Owner = ownerForBody,
                            Kind = "iconfiguration-getsection",
                            Key = keyString,
                            FilePath = method.DeclaringSyntaxReferences.First().SyntaxTree.FilePath,
                            LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                            Evidence = !rawValue.HasValue
                                ? EvidenceInfo.Unresolved("non-literal-key")
                                : EvidenceInfo.Symbol("high")
                        });
                        continue;
                    }

                    // Unlike GetSection, this match relies on the bound symbol, so a same-named
                    // method on another type is ignored. An unresolved call yields a null symbol,
                    // the comparison fails, and the call is skipped.
                    if (methodName == "GetEnvironmentVariable")
                    {
                        // Resolve via symbol info; never substring on symbol string.
                        var symbol = semanticModel.GetSymbolInfo(invocation).Symbol as IMethodSymbol;
                        if (symbol?.ContainingType?.ToDisplayString() != "System.Environment") continue;
                        if (invocation.ArgumentList.Arguments.Count == 0) continue;

                        var rawValue = semanticModel.GetConstantValue(
                            invocation.ArgumentList.Arguments[0].Expression);
                        var keyString = rawValue.HasValue ? rawValue.Value as string : null;

                        result.Add(new ConfigDependencyEntry
                        {
                            Owner = ownerForBody,
                            Kind = "environment-variable",
                            Key = keyString,
                            FilePath = method.DeclaringSyntaxReferences.First().SyntaxTree.FilePath,
                            LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                            Evidence = !rawValue.HasValue
                                ? EvidenceInfo.Unresolved("non-literal-key")
                                : EvidenceInfo.Symbol("high")
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries this method added before the exception stay in the result; only the rest
                // of its body is lost.
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 5 config-dependency analysis failed for '{methodFqn}': {ex.Message}"
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Adds one entry for each options-typed constructor parameter of each controller, with no key
    /// or line number, and keeps duplicates when several controllers inject the same T.
    /// </summary>
    private static void CollectOptionsInjections(AstPayload payload, List<ConfigDependencyEntry> result)
    {
        // Iterate controllers' constructor parameters and detect IOptions<T> / IOptionsSnapshot<T> /
        // IOptionsMonitor<T> as DependencyParameter.Type strings. One entry per controller-parameter-use.
        // Repeated use of the same T (across multiple controllers) emits multiple entries.
        foreach (var controller in payload.Controllers)
        {
            foreach (var ctorParam in controller.ConstructorDependencies)
            {
                // Works on the dependency's type string, with no semantic model involved.
                var paramOptionsType = ExtractOptionsTypeArgument(ctorParam.Type);
                if (paramOptionsType is null) continue;

                result.Add(new ConfigDependencyEntry
                {
                    Owner = controller.FullyQualifiedName,
                    Kind = "ioptions-injection",
                    OptionsType = paramOptionsType,
                    FilePath = controller.FilePath,
                    Evidence = EvidenceInfo.Symbol("high")
                });
            }
        }
    }

    /// <summary>
    /// Matches dependency type strings in the "Microsoft.Extensions.Options" namespace.
    /// Strip generic args to surface T.
    /// </summary>
    private static string? ExtractOptionsTypeArgument(string dependencyType)
    {
        // Guards against null type strings even though the parameter is declared non-nullable.
        if (dependencyType is null) return null;
        const string iOptionsPrefix = "Microsoft.Extensions.Options.IOptions<";
        const string iOptionsSnapshotPrefix = "Microsoft.Extensions.Options.IOptionsSnapshot<";
        const string iOptionsMonitorPrefix = "Microsoft.Extensions.Options.IOptionsMonitor<";
        foreach (var prefix in new[] { iOptionsPrefix, iOptionsSnapshotPrefix, iOptionsMonitorPrefix })
        {
            // The three prefixes cannot overlap, because "IOptions<" needs the "<" right after
            // "IOptions"; matching is ordinal and needs the fully qualified namespace, so a bare
            // "IOptions<T>" string gives null.
            if (dependencyType.StartsWith(prefix, StringComparison.Ordinal)
                && dependencyType.EndsWith(">", StringComparison.Ordinal))
            {
                // Drops the prefix and the final ">":
                // "Microsoft.Extensions.Options.IOptions<MyApp.SmtpSettings>" gives
                // "MyApp.SmtpSettings", and a nested "IOptionsMonitor<Foo<Bar>>" gives "Foo<Bar>".
                return dependencyType.Substring(prefix.Length, dependencyType.Length - 1 - prefix.Length);
            }
        }
        // Not an options wrapper, so the caller adds no entry for this parameter.
        return null;
    }
}
