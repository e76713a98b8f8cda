/*
 * Statically collects dependency-injection registrations from one compilation without running the
 * app. It walks every invocation in every syntax tree and keeps those whose bare method name maps
 * to a lifetime, whose symbol resolves to a method, and whose receiver is
 * IServiceCollection-typed. Service and implementation types come from the method's generic type
 * arguments or, failing those, from typeof arguments. Each entry records the file and 1-based line
 * of the call.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

public static class DependencyInjectionAnalyzer
{
    /// <summary>
    /// Scans the entire compilation for <c>IServiceCollection</c> registrations so
    /// service interfaces can be mapped to their concrete implementations without
    /// having to run/host the target app.
    /// </summary>
    public static List<DependencyRegistrationNode> DiscoverRegistrations(Compilation compilation)
    {
        var registrations = new List<DependencyRegistrationNode>();

        foreach (var syntaxTree in compilation.SyntaxTrees)
        {
            var semanticModel = compilation.GetSemanticModel(syntaxTree);
            var invocations = syntaxTree.GetRoot().DescendantNodes()
                .OfType<InvocationExpressionSyntax>();

            foreach (var invocation in invocations)
            {
                if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess) continue;
                // The lookup uses the bare method name, such as AddScoped.
                string methodName = memberAccess.Name.Identifier.Text.Split('<')[0];
                if (!WellKnownSymbols.ServiceCollectionMethodToLifetime.TryGetValue(methodName, out var lifetime)) continue;

                var symbolInfo = semanticModel.GetSymbolInfo(invocation);
                // Calls whose method symbol does not resolve are skipped, and so are calls to an
                // unrelated method that merely shares a registration name.
                if (symbolInfo.Symbol is not IMethodSymbol methodSymbol) continue;

                var receiver = semanticModel.GetTypeInfo(memberAccess.Expression).Type;
                // Besides types that implement the interface, a receiver whose display name equals
                // IServiceCollection is also accepted.
                if (!AttributeHelpers.ImplementsInterface(receiver, WellKnownSymbols.IServiceCollection) &&
                    receiver?.ToDisplayString() != WellKnownSymbols.IServiceCollection)
                    continue;

                string location = $"{syntaxTree.FilePath}:{invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1}";

                // Two type arguments give the service and the implementation: AddScoped<IFoo,
                // Foo>() records IFoo → Foo.
                if (methodSymbol.TypeArguments.Length == 2)
                {
                    registrations.Add(new DependencyRegistrationNode
                    {
                        ServiceType = methodSymbol.TypeArguments[0].ToDisplayString(),
                        ImplementationType = methodSymbol.TypeArguments[1].ToDisplayString(),
                        Lifetime = lifetime,
                        RegistrationSource = location,
                        StaticallyDetermined = true
                    });
                }
                else if (methodSymbol.TypeArguments.Length == 1)
                {
                    registrations.Add(new DependencyRegistrationNode
                    {
                        ServiceType = methodSymbol.TypeArguments[0].ToDisplayString(),
                        ImplementationType = methodSymbol.TypeArguments[0].ToDisplayString(),
                        Lifetime = lifetime,
                        RegistrationSource = location,
                        StaticallyDetermined = true
                    });
                }
                else if (invocation.ArgumentList.Arguments.Count >= 1)
                {
                    string? serviceType = ResolveTypeOfArgument(invocation.ArgumentList.Arguments[0].Expression, semanticModel);
                    string? implType = invocation.ArgumentList.Arguments.Count >= 2
                        ? ResolveTypeOfArgument(invocation.ArgumentList.Arguments[1].Expression, semanticModel)
                        : serviceType;

                    // Determined only when both types resolve; a factory or instance as the second
                    // argument leaves the implementation unknown.
                    bool staticallyDetermined = serviceType is not null && implType is not null;
                    registrations.Add(new DependencyRegistrationNode
                    {
                        ServiceType = serviceType,
                        ImplementationType = implType,
                        Lifetime = lifetime,
                        RegistrationSource = location,
                        StaticallyDetermined = staticallyDetermined
                    });
                }
            }
        }

        return registrations;
    }

    /// <summary>
    /// Only typeof expressions resolve; any other expression, such as an instance or factory,
    /// yields null.
    /// </summary>
    private static string? ResolveTypeOfArgument(ExpressionSyntax expr, SemanticModel semanticModel)
    {
        if (expr is TypeOfExpressionSyntax typeOf)
        {
            var typeInfo = semanticModel.GetTypeInfo(typeOf.Type);
            return typeInfo.Type?.ToDisplayString();
        }
        return null;
    }
}
