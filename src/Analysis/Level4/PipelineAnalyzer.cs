/*
 * Finds ASP.NET Core request-pipeline components and gathers them into one PipelineSection.
 * Analyze runs four collectors in a fixed order. They find concrete middleware classes, concrete
 * filter classes, middleware registration calls in the entry compilation's syntax, and
 * ServiceFilter/TypeFilter attributes on controllers and their public actions. Middleware classes
 * and registrations share the Middleware list, and both filter sources share the Filters list. An
 * exception becomes a warning diagnostic instead of propagating.
 */
using Microsoft.CodeAnalysis;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level4;

public static class PipelineAnalyzer
{
    public static PipelineSection Analyze(
        Compilation entryCompilation,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var section = new PipelineSection();
        // A failure in any collector skips the collectors after it, but the section is still
        // returned with whatever earlier ones added, so the output can be partial.
        try
        {
            CollectMiddlewareClasses(index, section);
            CollectFilterClasses(index, section);
            // Only this step reads syntax, and only from the entry compilation; the other steps
            // walk types from every compilation in the index.
            CollectMiddlewareRegistrations(entryCompilation, section);
            CollectFilterAttributes(index, section);
        }
        catch (Exception exception)
        {
            diagnostics.Add(new DiagnosticEntry
            {
                Severity = "warning",
                Message = $"Level 4 pipeline analysis failed: {exception.Message}"
            });
        }

        return section;
    }

    private static void CollectMiddlewareClasses(SymbolIndex index, PipelineSection section)
    {
        foreach (var type in index.AllTypes)
        {
            // Interfaces, structs and abstract classes are skipped, so only concrete classes are
            // reported.
            if (type.TypeKind != TypeKind.Class || type.IsAbstract) continue;
            if (!AttributeHelpers.ImplementsInterface(type, WellKnownSymbols.IMiddleware)) continue;

            section.Middleware.Add(new PipelineComponent
            {
                Kind = "middleware-class",
                TypeName = type.ToDisplayString(),
                FilePath = type.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath,
                LineNumber = LineOf(type),
                Evidence = EvidenceInfo.Symbol("high")
            });
        }
    }

    private static void CollectFilterClasses(SymbolIndex index, PipelineSection section)
    {
        // Order matters: the loop below stops at the first interface a class implements, so a
        // class implementing both IActionFilter and IExceptionFilter is recorded once, as
        // action-filter.
        var filterInterfaces = new[]
        {
            (WellKnownSymbols.IActionFilter, "action-filter"),
            (WellKnownSymbols.IAsyncActionFilter, "action-filter"),
            (WellKnownSymbols.IAuthorizationFilter, "authorization-filter"),
            (WellKnownSymbols.IAsyncAuthorizationFilter, "authorization-filter"),
            (WellKnownSymbols.IExceptionFilter, "exception-filter"),
            (WellKnownSymbols.IAsyncExceptionFilter, "exception-filter")
        };

        var recordedTypes = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);
        foreach (var type in index.AllTypes)
        {
            if (type.TypeKind != TypeKind.Class || type.IsAbstract) continue;

            foreach (var (metadataName, kind) in filterInterfaces)
            {
                if (!AttributeHelpers.ImplementsInterface(type, metadataName)) continue;
                if (!recordedTypes.Add(type)) break; // already recorded under another interface

                section.Filters.Add(new PipelineComponent
                {
                    Kind = kind,
                    TypeName = type.ToDisplayString(),
                    FilePath = type.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath,
                    LineNumber = LineOf(type),
                    Evidence = EvidenceInfo.Symbol("high")
                });
                break;
            }
        }
    }

    private static void CollectMiddlewareRegistrations(Compilation compilation, PipelineSection section)
    {
        foreach (var tree in compilation.SyntaxTrees)
        {
            var model = compilation.GetSemanticModel(tree);

            foreach (var invocation in tree.GetRoot().DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.InvocationExpressionSyntax>())
            {
                if (invocation.Expression is not Microsoft.CodeAnalysis.CSharp.Syntax.MemberAccessExpressionSyntax memberAccess)
                    continue;

                var methodName = memberAccess.Name.Identifier.Text.Split('<')[0];
                if (methodName is not ("UseMiddleware" or "Use" or "Run" or "Map")) continue;

                var symbolInfo = model.GetSymbolInfo(invocation);
                // Calls that do not bind to a single method, such as unresolved or ambiguous
                // overloads, are skipped.
                if (symbolInfo.Symbol is not IMethodSymbol methodSymbol) continue;

                // The receiver's static type must implement the interface named by
                // WellKnownSymbols.IApplicationBuilder or display as that name, which drops
                // unrelated methods that happen to be called Use, Run or Map.
                var receiverType = model.GetTypeInfo(memberAccess.Expression).Type;
                if (!AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.IApplicationBuilder) &&
                    receiverType?.ToDisplayString() != WellKnownSymbols.IApplicationBuilder)
                    continue;

                string? middlewareTypeName = null;
                // Only the generic form yields a type name; UseMiddleware(typeof(X)) has no type
                // arguments and falls back to the delegate label below.
                if (methodName == "UseMiddleware")
                {
                    // receiver.UseMiddleware<TMiddleware>(args)
                    if (methodSymbol.TypeArguments.Length == 1)
                    {
                        middlewareTypeName = methodSymbol.TypeArguments[0].ToDisplayString();
                    }
                }

                // Example: app.UseMiddleware<AuditMiddleware>() records the display name of
                // AuditMiddleware, while app.Run(...) records "(Run delegate)". Roslyn line
                // positions are zero-based, hence the + 1.
                section.Middleware.Add(new PipelineComponent
                {
                    Kind = "middleware-registration",
                    TypeName = middlewareTypeName ?? $"({memberAccess.Name.Identifier.Text} delegate)",
                    FilePath = tree.FilePath,
                    LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                    Evidence = EvidenceInfo.Symbol("high")
                });
            }
        }
    }

    private static void CollectFilterAttributes(SymbolIndex index, PipelineSection section)
    {
        // Controllers/actions decorated with [ServiceFilter(typeof(X))] / [TypeFilter(typeof(X))]
        foreach (var type in index.AllTypes)
        {
            // Only types that ControllerAnalyzer.IsController accepts are examined; attributes on
            // the class itself get the class display name as their target.
            if (!ControllerAnalyzer.IsController(type, out _)) continue;

            RecordFilterAttributesOn(type, type.ToDisplayString(), section);

            // GetMembers returns only members declared on this type, so inherited actions are not
            // scanned; the checks also exclude constructors, accessors, operators and non-public
            // methods.
            foreach (var method in type.GetMembers().OfType<IMethodSymbol>())
            {
                if (method.MethodKind != MethodKind.Ordinary) continue;
                if (method.DeclaredAccessibility != Accessibility.Public) continue;
                RecordFilterAttributesOn(method, $"{type.ToDisplayString()}.{method.Name}", section);
            }
        }
    }

    private static void RecordFilterAttributesOn(ISymbol symbol, string appliesTo, PipelineSection section)
    {
        foreach (var attribute in symbol.GetAttributes())
        {
            if (attribute.AttributeClass is null) continue;

            var isServiceFilter = AttributeHelpers.IsOrDerivesFrom(attribute.AttributeClass, WellKnownSymbols.ServiceFilterAttribute);
            var isTypeFilter = AttributeHelpers.IsOrDerivesFrom(attribute.AttributeClass, WellKnownSymbols.TypeFilterAttribute);
            if (!isServiceFilter && !isTypeFilter) continue;

            string? filterTypeName = null;
            // The filter type comes from the first constructor argument, as in
            // [ServiceFilter(typeof(LogFilter))]; any other argument shape leaves TypeName null,
            // yet the entry is still recorded.
            if (attribute.ConstructorArguments.Length > 0 &&
                attribute.ConstructorArguments[0].Value is ITypeSymbol typeArg)
            {
                filterTypeName = typeArg.ToDisplayString();
            }

            section.Filters.Add(new PipelineComponent
            {
                Kind = "filter-attribute",
                TypeName = filterTypeName,
                AppliesTo = appliesTo,
                FilePath = symbol.Locations.FirstOrDefault(l => l.IsInSource)?.SourceTree?.FilePath,
                LineNumber = symbol.Locations.FirstOrDefault(l => l.IsInSource)?.GetLineSpan().StartLinePosition.Line + 1,
                Evidence = EvidenceInfo.Attribute("high")
            });
        }
    }

    /// <summary>
    /// Uses the first declaring syntax reference, so a partial class reports whichever part comes
    /// first; types with no source declaration give null.
    /// </summary>
    private static int? LineOf(INamedTypeSymbol type)
    {
        var reference = type.DeclaringSyntaxReferences.FirstOrDefault();
        return reference is null ? null : reference.GetSyntax().GetLocation().GetLineSpan().StartLinePosition.Line + 1;
    }
}
