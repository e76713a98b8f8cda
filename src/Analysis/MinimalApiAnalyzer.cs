/*
 * Scans every syntax tree of one compilation for member calls whose name appears in the verb map
 * and whose receiver is an endpoint route builder, and turns each one into an EndpointNode. For
 * each call, AnalyzeMapCall reads the constant route and the handler, which is either a lambda or
 * a method group. It then records the handler's parameter binding, the constructor dependencies of
 * the enclosing type and the authorization set by the fluent chain, and runs branch analysis over
 * the handler body. Along the way it adds to the caller's service and repository lists and merges
 * into the shared classification map. If one call fails, it becomes a warning diagnostic and the
 * scan goes on.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Logging;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

public static class MinimalApiAnalyzer
{
    /// <summary>
    /// Only trees of `compilation` are scanned; `allCompilations` is only passed on to dependency
    /// and body analysis so types from other compilations can be resolved.
    /// </summary>
    public static List<EndpointNode> DiscoverEndpoints(
        Compilation compilation,
        IReadOnlyList<Compilation> allCompilations,
        ServiceClassificationMap classificationMap,
        List<ServiceNode> discoveredServices,
        List<ServiceNode> discoveredRepositories,
        List<DiagnosticEntry> diagnostics)
    {
        var endpoints = new List<EndpointNode>();

        foreach (var tree in compilation.SyntaxTrees)
        {
            var semanticModel = compilation.GetSemanticModel(tree);
            var root = tree.GetRoot();

            foreach (var invocation in root.DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                // Only calls written as `receiver.Name(...)` qualify, so a Map call without an
                // explicit receiver is never seen.
                if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess)
                {
                    continue;
                }

                // The method name alone selects the verb; this cheap syntactic filter runs before
                // any semantic lookup.
                if (!WellKnownSymbols.MinimalApiMapMethodToVerb.TryGetValue(memberAccess.Name.Identifier.Text, out var verb))
                {
                    continue;
                }

                var symbolInfo = semanticModel.GetSymbolInfo(invocation);
                // Calls the semantic model cannot bind to a single method, such as ambiguous or
                // erroneous overloads, are skipped.
                if (symbolInfo.Symbol is not IMethodSymbol)
                {
                    continue;
                }

                var receiverType = semanticModel.GetTypeInfo(memberAccess.Expression).Type;
                // The display-name comparison accepts a receiver typed as the interface itself; a
                // receiver with no resolvable type fails both tests and is skipped.
                if (!AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.IEndpointRouteBuilder) &&
                    receiverType?.ToDisplayString() != WellKnownSymbols.IEndpointRouteBuilder)
                {
                    continue;
                }

                try
                {
                    var endpoint = AnalyzeMapCall(invocation, verb, semanticModel, classificationMap, allCompilations, discoveredServices, discoveredRepositories);
                    endpoints.Add(endpoint);
                }
                catch (Exception ex)
                {
                    // Roslyn line positions are zero-based, so one is added to give the 1-based
                    // line shown in the message.
                    diagnostics.Add(new DiagnosticEntry
                    {
                        Severity = "warning",
                        Message = $"Failed to analyze minimal API endpoint at {tree.FilePath}:{invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1}: {ex.Message}",
                        FilePath = tree.FilePath
                    });
                    DiagnosticLogger.Warn($"Minimal API analysis failed: {ex.Message}", nameof(MinimalApiAnalyzer));
                }
            }
        }

        return endpoints;
    }

    private static EndpointNode AnalyzeMapCall(
        InvocationExpressionSyntax invocation,
        string verb,
        SemanticModel semanticModel,
        ServiceClassificationMap classificationMap,
        IReadOnlyList<Compilation> allCompilations,
        List<ServiceNode> discoveredServices,
        List<ServiceNode> discoveredRepositories)
    {
        var args = invocation.ArgumentList.Arguments;
        string? route = null;
        if (args.Count > 0)
        {
            // The route is kept only when the first argument is a compile-time constant string; a
            // variable or interpolated route leaves it null.
            var routeConstant = semanticModel.GetConstantValue(args[0].Expression);
            if (routeConstant.HasValue && routeConstant.Value is string str)
            {
                route = str;
            }
        }

        var node = new EndpointNode
        {
            Kind = "minimal-api",
            HttpMethod = verb,
            Route = route,
            FilePath = invocation.SyntaxTree.FilePath,
            LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1
        };

        // Constructor dependencies come from the type that declares the method holding the Map
        // call; a call in top-level statements has no enclosing method declaration and skips this
        // step.
        var registrationMethod = invocation.FirstAncestorOrSelf<MethodDeclarationSyntax>();
        if (registrationMethod is not null)
        {
            var declaring = semanticModel.GetDeclaredSymbol(registrationMethod)?.ContainingType;
            if (declaring is not null)
            {
                var (deps, svcs, repos, map) = ServiceAnalyzer.AnalyzeConstructorDependencies(declaring, allCompilations);
                node.ConstructorDependencies = deps;
                classificationMap.MergeFrom(map);
                discoveredServices.AddRange(svcs);
                discoveredRepositories.AddRange(repos);
            }
        }

        // Without a handler argument the node returns early, so it gets no default
        // AuthorizationInfo, no fluent-chain inspection and no implicit authorization responses.
        if (args.Count < 2)
        {
            node.HandlerDescription = "unknown";
            return node;
        }

        var handlerExpr = args[1].Expression;
        IMethodSymbol? handlerMethod = null;
        SyntaxNode? bodySyntax = null;

        if (handlerExpr is ParenthesizedLambdaExpressionSyntax or SimpleLambdaExpressionSyntax)
        {
            node.HandlerDescription = "lambda";
            var symbolInfo = semanticModel.GetSymbolInfo(handlerExpr);
            // Binding a lambda expression yields the lambda's own method symbol, whose parameters
            // drive parameter binding below.
            handlerMethod = symbolInfo.Symbol as IMethodSymbol;
            bodySyntax = handlerExpr switch
            {
                ParenthesizedLambdaExpressionSyntax p => p.Body,
                SimpleLambdaExpressionSyntax s => s.Body,
                _ => null
            };
        }
        else
        {
            var symbolInfo = semanticModel.GetSymbolInfo(handlerExpr);
            // A method group converted to System.Delegate binds to no symbol; its method is then
            // the single candidate.
            if ((symbolInfo.Symbol ?? (symbolInfo.CandidateSymbols is [var only] ? only : null)) is IMethodSymbol method)
            {
                handlerMethod = method;
                node.HandlerDescription = $"method-group:{method.ContainingType?.ToDisplayString()}.{method.Name}";
                if (method.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is MethodDeclarationSyntax declaration)
                {
                    // A method with neither a block body nor an arrow body, such as an abstract or
                    // extern one, leaves bodySyntax null and skips body analysis.
                    bodySyntax = declaration.Body ?? (SyntaxNode?)declaration.ExpressionBody;
                }
            }
            else
            {
                node.HandlerDescription = "unknown";
            }
        }

        var routeParameters = RouteHelper.ExtractRouteParameters(route);
        if (handlerMethod is not null)
        {
            var binding = ParameterBindingAnalyzer.Classify(handlerMethod, routeParameters, verb);
            node.RouteParameters = binding.RouteParameters;
            node.QueryParameters = binding.QueryParameters;
            node.HeaderParameters = binding.HeaderParameters;
            node.BodyParameter = binding.BodyParameter;
            node.OtherParameters = binding.OtherParameters;
            node.ReturnType = handlerMethod.ReturnType.ToDisplayString();
            node.Authorization = ControllerAnalyzer.ExtractAuthorization(handlerMethod, null);

            var serviceMap = new Dictionary<string, ServiceNode>();
            var repoMap    = new Dictionary<string, ServiceNode>();
            // Only parameters that the binder put in OtherParameters are checked as injected
            // services or repositories, matched by name against the handler's parameter symbols.
            ServiceAnalyzer.ClassifyHandlerParameters(
                handlerMethod.Parameters.Where(p => node.OtherParameters.Any(op => op.Name == p.Name)),
                allCompilations, classificationMap, serviceMap, repoMap);
            discoveredServices.AddRange(serviceMap.Values);
            discoveredRepositories.AddRange(repoMap.Values);
        }
        else
        {
            node.RouteParameters = routeParameters;
        }

        // Guarantees a non-null Authorization even when there is no handler method, because
        // InspectFluentChain dereferences it unconditionally.
        node.Authorization ??= new AuthorizationInfo();

        InspectFluentChain(invocation, semanticModel, node);

        if (bodySyntax is not null)
        {
            // A method-group handler may be declared in a different tree from the Map call, and a
            // semantic model only answers for its own tree, so the model is taken from the
            // handler's declaring tree.
            var bodySemanticModel = handlerMethod is not null && handlerMethod.DeclaringSyntaxReferences.Length > 0
                ? semanticModel.Compilation.GetSemanticModel(handlerMethod.DeclaringSyntaxReferences[0].SyntaxTree)
                : semanticModel;
            var analysis = BranchAnalyzer.Analyze(bodySyntax, bodySemanticModel, classificationMap, allCompilations);
            node.Invocations = analysis.Invocations;
            node.Branches = analysis.Branches.ToList();
            node.ResponseTypes = analysis.InferredResponses;
            node.Exceptions = analysis.Exceptions;
            node.ServiceBranches = analysis.ServiceBranches;
            node.DiscoveredServices = analysis.DiscoveredServices;
            node.DiscoveredRepositories = analysis.DiscoveredRepositories;
        }

        // Runs last so it sees the response types inferred from the body as well as authorization
        // from both the handler and the fluent chain.
        ControllerAnalyzer.AddImplicitAuthorizationResponses(node.ResponseTypes, node.Authorization);
        return node;
    }

    /// <summary>
    /// Walks upward from the Map call through chained calls such as
    /// `app.MapGet(...).RequireAuthorization("Admin").AllowAnonymous()`, stopping at the first
    /// parent that is not a member access followed by an invocation. Calls apply in source order,
    /// so a later AllowAnonymous clears RequiresAuthorization. A later RequireAuthorization sets it
    /// again but leaves AllowAnonymous true. Unrecognised calls in the chain are passed over
    /// without stopping the walk.
    /// </summary>
    private static void InspectFluentChain(InvocationExpressionSyntax mapInvocation, SemanticModel semanticModel, EndpointNode node)
    {
        var current = mapInvocation.Parent;
        while (current is MemberAccessExpressionSyntax ma)
        {
            if (ma.Parent is not InvocationExpressionSyntax chainInvocation)
            {
                break;
            }

            var name = ma.Name.Identifier.Text;
            if (name == "RequireAuthorization")
            {
                node.Authorization!.RequiresAuthorization = true;
                foreach (var arg in chainInvocation.ArgumentList.Arguments)
                {
                    // Only constant string arguments become policies:
                    // `RequireAuthorization("Admin")` adds "Admin", while a policy object or
                    // variable adds nothing.
                    var constant = semanticModel.GetConstantValue(arg.Expression);
                    if (constant.HasValue && constant.Value is string policy)
                    {
                        node.Authorization.Policies.Add(policy);
                    }
                }
            }
            else if (name == "AllowAnonymous")
            {
                node.Authorization!.AllowAnonymous = true;
                node.Authorization.RequiresAuthorization = false;
            }

            current = chainInvocation.Parent;
        }
    }
}
