using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level4;

public sealed record EntryPoint(IMethodSymbol Method, string OwnerKey);

// Controller actions (public instance methods of controllers) + Minimal-API handler
// detection. Owner key is `"<ControllerFqn>.<ActionName>"` for controllers and
// `"<Verb> <RouteLiteralOrAnon>"` for Minimal-API handlers so Level-3 flow entries
// can be joined back without re-querying route literals.
public static class EntryPointDiscovery
{
    public static List<EntryPoint> DiscoverAll(Compilation compilation, SymbolIndex index)
    {
        var result = new List<EntryPoint>();
        result.AddRange(DiscoverControllerActions(index));
        // Minimal-API handlers are read from only the given compilation, while controller actions
        // come from every indexed type.
        result.AddRange(DiscoverMinimalApiHandlers(compilation));
        return result;
    }

    private static IEnumerable<EntryPoint> DiscoverControllerActions(SymbolIndex index)
    {
        foreach (var type in index.AllTypes)
        {
            // Which types count as controllers is decided by ControllerAnalyzer.
            if (!ControllerAnalyzer.IsController(type, out _)) continue;

            foreach (var member in type.GetMembers().OfType<IMethodSymbol>())
            {
                // Excludes constructors, property accessors, operators and other non-ordinary
                // methods.
                if (member.MethodKind != MethodKind.Ordinary) continue;
                if (member.DeclaredAccessibility != Accessibility.Public) continue;
                if (member.IsStatic) continue;
                if (AttributeHelpers.HasAttribute(member, WellKnownSymbols.NonActionAttribute)) continue;

                // Confirm we can extract a real syntax node — alias / synthesised symbols fail here.
                if (member.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is not MethodDeclarationSyntax)
                    continue;

                // Overloaded actions share one owner key, for example "Api.OrdersController.Get".
                yield return new EntryPoint(member, $"{type.ToDisplayString()}.{member.Name}");
            }
        }
    }

    private static IEnumerable<EntryPoint> DiscoverMinimalApiHandlers(Compilation compilation)
    {
        // `<recv>.MapGet("/literal", handler)` where receiver implements IEndpointRouteBuilder.
        //
        // The owner key zips HTTP-verb + route literal together so callers can join back
        // to a specific endpoint without exporting per-symbol-display names.
        foreach (var tree in compilation.SyntaxTrees)
        {
            var model = compilation.GetSemanticModel(tree);
            foreach (var invocation in tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess)
                    continue;

                if (!WellKnownSymbols.MinimalApiMapMethodToVerb.TryGetValue(memberAccess.Name.Identifier.Text, out var verb))
                    continue;

                var symbolInfo = model.GetSymbolInfo(invocation);
                // Drops calls that failed to bind so name-only matches on unrelated types are not
                // reported.
                if (symbolInfo.Symbol is not IMethodSymbol) continue;

                var receiverType = model.GetTypeInfo(memberAccess.Expression).Type;
                bool isEndpointBuilder =
                    AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.IEndpointRouteBuilder)
                    || receiverType?.ToDisplayString() == WellKnownSymbols.IEndpointRouteBuilder;
                if (!isEndpointBuilder) continue;

                var args = invocation.ArgumentList.Arguments;
                // The map call needs both a route and a handler argument.
                if (args.Count < 2) continue;

                string? routeLiteral = null;
                // Only a compile-time constant string counts as a route; an interpolated or
                // computed route leaves it null.
                if (args.Count > 0 && model.GetConstantValue(args[0].Expression) is { HasValue: true, Value: string literal })
                {
                    routeLiteral = literal;
                }

                // Resolve the handler delegate (lambda or method group) to a method symbol.
                // The non-literal owner key keeps OwnerKey resolvable as a dictionary key
                // while still distinguishing the handler from other Minimal-API handlers.
                // A method group converted to System.Delegate binds to no symbol, only to its
                // method as the single candidate.
                var handlerExpr = args[1].Expression;
                var handlerInfo = model.GetSymbolInfo(handlerExpr);
                IMethodSymbol? handler =
                    handlerExpr is ParenthesizedLambdaExpressionSyntax or SimpleLambdaExpressionSyntax
                                 ? handlerInfo.Symbol as IMethodSymbol
                                 : (handlerInfo.Symbol ?? (handlerInfo.CandidateSymbols is [var only] ? only : null)) as IMethodSymbol;

                // Handlers that cannot be resolved to a method symbol, such as delegate-typed
                // variables, are skipped.
                if (handler is null) continue;

                // Every non-literal route for one verb shares the key "GET (non-literal route)",
                // so such handlers collide when used as dictionary keys.
                var ownerKey = $"{verb} {routeLiteral ?? "(non-literal route)"}";
                yield return new EntryPoint(handler, ownerKey);
            }
        }
    }
}
