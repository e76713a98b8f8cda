/*
 * Walks every reachable method and looks at each call written as `receiver.Name(...)` whose name
 * appears in the operation-kind table. The receiver's type is resolved with the semantic model,
 * and the call is kept only when that type is a constructed DbSet or is or derives from DbContext.
 * Each hit becomes a DatabaseOperationEntry. Its owner is the entry-point owner when the method id
 * is listed directly under one, and otherwise the containing type's display name. The inverse
 * owner map is built once before the loop, so each owner lookup is a single dictionary read.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level4;

// Scans each reachable method body for `<dbset>.Add|Remove|Update|Find|...` patterns.
// The detection is type-driven: the receiver must resolve to a symbol whose type is
// a `DbSet<T>` (open-generic match) or a `DbContext` subclass. This avoids
// false positives on user methods that happen to share a name (e.g. `repo.Find`).
public static class DatabaseFlowAnalyzer
{
    /// <summary>
    /// Entries follow the enumeration order of reachableMethods and then syntax order within a
    /// method, so a method with three matching calls yields three entries.
    /// </summary>
    public static List<DatabaseOperationEntry> Analyze(
        IReadOnlyDictionary<string, IMethodSymbol> reachableMethods,
        Dictionary<string, List<string>> entryMethodIdsByOwner,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var entries = new List<DatabaseOperationEntry>();

        // Build inverse map: methodId -> owner.
        var ownerByMethodId = InvertOwnerMap(entryMethodIdsByOwner);

        foreach (var (methodId, methodSymbol) in reachableMethods)
        {
            var body = SyntaxBodyHelper.ExtractBody(methodSymbol);
            if (body is null) continue;

            var compilation = index.FindCompilationContaining(methodSymbol);
            if (compilation is null) continue;

            try
            {
                var tree = methodSymbol.DeclaringSyntaxReferences.First().SyntaxTree;
                var model = compilation.GetSemanticModel(tree);

                // Only method ids listed directly under an owner get that owner. A helper that is
                // reached from an action but is not itself an entry method is attributed to its
                // containing type's name instead.
                var owner = ownerByMethodId.TryGetValue(methodId, out var o)
                    ? o
                    : methodSymbol.ContainingType?.ToDisplayString();

                // DescendantNodes also walks into lambdas and local functions inside the body, so
                // calls made there are attributed to this method.
                foreach (var invocation in body.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    // Only member-access calls are considered. A bare `Add(x)` inside a DbContext
                    // subclass and a conditional call such as `set?.Add(x)` are both skipped.
                    if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess)
                        continue;

                    var methodName = memberAccess.Name.Identifier.Text;
                    if (!WellKnownSymbols.DbOperationKindByMethodName.TryGetValue(methodName, out var operationKind))
                        continue;

                    // The receiver's type, not the invoked method symbol, decides the match. A
                    // receiver whose type is not a named type, such as an array or a type
                    // parameter, is skipped.
                    var receiverType = model.GetTypeInfo(memberAccess.Expression).Type as INamedTypeSymbol;
                    if (receiverType is null) continue;

                    bool isDbSet =
                        IsConstructedFrom(receiverType, WellKnownSymbols.DbSetOfT);

                    bool isDbContext =
                        AttributeHelpers.IsOrDerivesFrom(receiverType, WellKnownSymbols.DbContext);

                    if (!isDbSet && !isDbContext) continue;

                    var loc = invocation.SyntaxTree.GetLocation(invocation.Span).GetLineSpan();
                    // For a DbSet receiver, DbContextType holds the constructed set type, such as
                    // DbSet<Order>, rather than the context type.
                    entries.Add(new DatabaseOperationEntry
                    {
                        Owner = owner,
                        DeclaringType = methodSymbol.ContainingType?.ToDisplayString(),
                        DbContextType = receiverType.ToDisplayString(),
                        Operation = operationKind,
                        MethodName = methodName,
                        FilePath = invocation.SyntaxTree.FilePath,
                        LineNumber = loc.StartLinePosition.Line + 1,
                        Evidence = EvidenceInfo.Symbol("high"),
                    });
                }
            }
            catch (Exception ex)
            {
                // Unlike the data-flow warnings, this diagnostic carries no file path, only the
                // method id.
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 4 database-flow analysis failed for '{methodId}': {ex.Message}",
                });
            }
        }

        return entries;
    }

    /// <summary>
    /// The original definition turns DbSet&lt;Order&gt; back into its open definition, whose
    /// MetadataName includes the generic arity suffix. A type in the global namespace is compared
    /// by its bare metadata name.
    /// </summary>
    private static bool IsConstructedFrom(INamedTypeSymbol type, string openGenericMetadataName)
    {
        var original = type.OriginalDefinition;
        return original.ContainingNamespace is { IsGlobalNamespace: false } ns
            ? $"{ns.ToDisplayString()}.{original.MetadataName}" == openGenericMetadataName
            : original.MetadataName == openGenericMetadataName;
    }

    /// <summary>
    /// Keys are compared ordinally. If one method id is listed under two owners, the owner
    /// enumerated later overwrites the earlier one.
    /// </summary>
    internal static Dictionary<string, string> InvertOwnerMap(Dictionary<string, List<string>> entryMethodIdsByOwner)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (owner, methodIds) in entryMethodIdsByOwner)
        {
            foreach (var methodId in methodIds)
            {
                result[methodId] = owner;
            }
        }
        return result;
    }
}
