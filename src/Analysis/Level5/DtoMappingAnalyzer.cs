using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

/// <summary>
/// Level 5: DTO Mapping.
///
/// Emits each classifiable mapping event in a reachable method body as one DtoMappingEntry:
///
/// * ObjectCreationExpressionSyntax with a non-empty initializer whose target type is
///   declared in source (`new FooDto { A = src.X }`) — emits kind "object-initializer"
///   with one PropertyMappingEntry per simple-name assignment.
/// * InvocationExpressionSyntax matching a `Select` call whose first argument is a
///   lambda with an ObjectCreationExpressionSyntax body that has an initializer —
///   emits kind "select-projection".
/// * InvocationExpressionSyntax matching a `Map` call whose receiver type is or
///   implements `AutoMapper.IMapper`:
///       mapper.Map&lt;TDest&gt;(src)
///   — emits kind "automapper".
/// </summary>
public static class DtoMappingAnalyzer
{
    /// <summary>Maximum number of characters recorded for any AST expression text.</summary>
    private const int MaxExpressionTextLength = 150;

    /// <summary>
    /// Runs the three collectors over every reachable method body and returns their entries in
    /// method order; a failure in one method becomes a warning diagnostic and never stops the rest.
    /// </summary>
    public static List<DtoMappingEntry> Analyze(
        IReadOnlyDictionary<string, IMethodSymbol> reachableMethods,
        Dictionary<string, List<string>> entryIdsByOwner,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var result = new List<DtoMappingEntry>();
        // Inverting the owner map lets each method id find the entry owner that reaches it;
        // methods with no entry fall back to their containing type's display name.
        var ownerByMethodId = DatabaseFlowAnalyzer.InvertOwnerMap(entryIdsByOwner);

        foreach (var (methodId, methodSymbol) in reachableMethods)
        {
            // Methods without a body in source, such as abstract or metadata-only members, are
            // skipped silently.
            var body = SyntaxBodyHelper.ExtractBody(methodSymbol);
            if (body is null) continue;

            var compilation = index.FindCompilationContaining(methodSymbol);
            if (compilation is null) continue;

            try
            {
                // Only the first declaring reference is used, so for a partial method only that
                // declaration's tree feeds the semantic model.
                var tree = methodSymbol.DeclaringSyntaxReferences.First().SyntaxTree;
                var model = compilation.GetSemanticModel(tree);
                var owner = ownerByMethodId.TryGetValue(methodId, out var o) ? o : methodSymbol.ContainingType?.ToDisplayString();

                // The collectors run independently over the same body, so a `new FooDto { ... }`
                // inside a `Select` lambda yields both an "object-initializer" and a
                // "select-projection" entry.
                CollectObjectInitializers(body, model, owner, result);
                CollectSelectProjections(body, model, owner, result);
                CollectAutoMapperCalls(body, model, owner, result);
            }
            catch (Exception ex)
            {
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 5 DTO-mapping analysis failed for '{methodId}': {ex.Message}",
                });
            }
        }


        return result;
    }

    /// <summary>
    /// Walks the body for object creations with a non-empty initializer; when the target type
    /// is declared in source, emits a single event per initializer with one property mapping
    /// per simple-name assignment.
    /// </summary>
    private static void CollectObjectInitializers(
        SyntaxNode body,
        SemanticModel model,
        string? owner,
        List<DtoMappingEntry> result)
    {
        var creations = body.DescendantNodes().OfType<ObjectCreationExpressionSyntax>();
        foreach (var creation in creations)
        {
            // Collection initializers and `new T { }` are excluded here: the former produce no
            // assignment expressions, the latter have zero expressions.
            if (creation.Initializer is null) continue;
            // Normal object initializer: `new FooDto { A = src.X }` — member-init
            if (creation.Initializer.Expressions.Count > 0)
            {
                var objInfo = model.GetTypeInfo(creation);
                var targetType = objInfo.Type;
                if (targetType is null) continue;
                // Types without source declarations, such as framework or package types, are not
                // treated as DTOs.
                if (targetType.DeclaringSyntaxReferences.IsDefaultOrEmpty) continue;

                var properties = new List<PropertyMappingEntry>();
                foreach (var expression in creation.Initializer.Expressions.OfType<AssignmentExpressionSyntax>())
                {
                    // Only simple-name targets count; nested forms like `Inner = { X = 1 }` or
                    // indexer initializers `[0] = x` are dropped.
                    if (expression.Left is not IdentifierNameSyntax left) continue;
                    properties.Add(new PropertyMappingEntry
                    {
                        TargetProperty = left.Identifier.Text,
                        SourceExpression = Truncate(expression.Right.ToString()),
                    });
                }
                // An initializer whose assignments were all filtered out emits nothing rather than
                // an empty mapping.
                if (properties.Count == 0) continue;

                result.Add(new DtoMappingEntry
                {
                    Owner = owner,
                    SourceType = null,
                    TargetType = targetType.ToDisplayString(),
                    Kind = "object-initializer",
                    PropertyMappings = properties,
                    FilePath = creation.SyntaxTree.FilePath,
                    LineNumber = creation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                    Evidence = EvidenceInfo.Syntax("medium"),
                });
            }
        }
    }

    /// <summary>
    /// Walks the body for `Select` calls whose lambda body creates an object with an initializer;
    /// emits one DtoMappingEntry per projection when the target type is declared in source.
    /// </summary>
    private static void CollectSelectProjections(
        SyntaxNode body,
        SemanticModel model,
        string? owner,
        List<DtoMappingEntry> result)
    {
        var invocations = body.DescendantNodes().OfType<InvocationExpressionSyntax>();
        foreach (var invocation in invocations)
        {
            if (invocation.Expression is not MemberAccessExpressionSyntax ma) continue;
            if (ma.Name is not { } name) continue;
            // Matching is by name only, so any member called `Select` qualifies, not just LINQ's.
            if (name.Identifier.Text != "Select") continue;
            if (invocation.ArgumentList.Arguments.Count == 0) continue;

            var arg = invocation.ArgumentList.Arguments[0].Expression;
            // Only expression-bodied lambdas are recognised; a block body with `return new ...` or
            // a method group gives null and is skipped.
            ObjectCreationExpressionSyntax? objCreation = arg switch
            {
                SimpleLambdaExpressionSyntax simple => simple.ExpressionBody as ObjectCreationExpressionSyntax,
                ParenthesizedLambdaExpressionSyntax paren => paren.ExpressionBody as ObjectCreationExpressionSyntax,
                _ => null,
            };
            if (objCreation is null || objCreation.Initializer is null) continue;

            // The source type is the receiver's type, for example `IQueryable<Order>` for
            // `orders.Select(...)`, not the element type.
            var sourceType = model.GetTypeInfo(ma.Expression).Type;
            var targetType = model.GetTypeInfo(objCreation).Type;
            if (targetType is null || targetType.DeclaringSyntaxReferences.IsDefaultOrEmpty) continue;

            var properties = objCreation.Initializer.Expressions
                .OfType<AssignmentExpressionSyntax>()
                .Where(a => a.Left is IdentifierNameSyntax)
                .Select(a => new PropertyMappingEntry
                {
                    TargetProperty = ((IdentifierNameSyntax)a.Left).Identifier.Text,
                    SourceExpression = Truncate(a.Right.ToString()),
                })
                .ToList();
            if (properties.Count == 0) continue;

            result.Add(new DtoMappingEntry
            {
                Owner = owner,
                SourceType = sourceType?.ToDisplayString(),
                TargetType = targetType.ToDisplayString(),
                Kind = "select-projection",
                PropertyMappings = properties,
                FilePath = invocation.SyntaxTree.FilePath,
                LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                Evidence = EvidenceInfo.Syntax("medium"),
            });
        }
    }

    /// <summary>
    /// Walks the body for `Map` invocations on an AutoMapper.IMapper receiver;
    /// emits one DtoMappingEntry per invocation.
    /// </summary>
    private static void CollectAutoMapperCalls(
        SyntaxNode body,
        SemanticModel model,
        string? owner,
        List<DtoMappingEntry> result)
    {
        var invocations = body.DescendantNodes().OfType<InvocationExpressionSyntax>();
        foreach (var invocation in invocations)
        {
            if (invocation.Expression is not MemberAccessExpressionSyntax ma) continue;
            if (ma.Name is not { } name) continue;
            if (name.Identifier.Text != "Map") continue;

            var receiverType = model.GetTypeInfo(ma.Expression).Type;
            // The condition parses as `null || (!implements && name != IMapper)`, so the call is
            // kept when the receiver either is IMapper itself or implements it.
            if (receiverType is null || !AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.AutoMapperIMapper)
                && receiverType?.ToDisplayString() != WellKnownSymbols.AutoMapperIMapper)
            {
                continue;
            }

            var invocationInfo = model.GetSymbolInfo(invocation);
            var invocationMethod = invocationInfo.Symbol as IMethodSymbol;
            // The last type argument is the destination: `Map<TDest>(src)` gives TDest and
            // `Map<TSrc, TDest>(src)` also gives TDest; with no type arguments the return type is
            // used, and an unresolved symbol leaves it null.
            var targetType = invocationMethod is not null &&
                invocationMethod.TypeArguments.Length > 0
                ? invocationMethod.TypeArguments[^1].ToDisplayString()
                : invocationMethod?.ReturnType.ToDisplayString();
            // For `Map(src, dest)` only the first argument is taken as source.
            var sourceType = invocation.ArgumentList.Arguments.Count > 0
                ? model.GetTypeInfo(invocation.ArgumentList.Arguments[0].Expression).Type?.ToDisplayString()
                : null;

            result.Add(new DtoMappingEntry
            {
                Owner = owner,
                SourceType = sourceType,
                TargetType = targetType,
                Kind = "automapper",
                FilePath = invocation.SyntaxTree.FilePath,
                LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                Evidence = EvidenceInfo.Symbol("high"),
            });
        }
    }

    /// <summary>
    /// Truncates text to the maximum expression-text length so very long initializer
    /// expressions do not bloat the emitted JSON.
    /// </summary>
    private static string Truncate(string text)
    {
        // Output is at most 153 characters: 150 kept plus the "..." marker; a string of exactly
        // 150 is returned unchanged.
        if (text.Length > MaxExpressionTextLength)
        {
            return string.Concat(text.AsSpan(0, MaxExpressionTextLength), "...");
        }
        return text;
    }
}
