/*
 * Recognizes ASP.NET Core controller classes among Roslyn type symbols and turns each one into a
 * ControllerNode, with its route prefix, authorization, constructor dependencies and one
 * ActionNode per eligible method. IsController is the gate, and Analyze then walks the type's own
 * methods, handing each one to AnalyzeAction. AnalyzeAction gathers HTTP verbs and a route
 * template from attributes, merges them with the controller prefix, classifies parameters, records
 * declared response types, runs branch analysis on the body and merges the inferred responses.
 * Authorization flows downward: the controller's info is passed as the inherited starting point
 * for each action. A failing action becomes a warning, and the loop continues.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Logging;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

public static class ControllerAnalyzer
{
    /// <summary>
    /// Accepts only non-abstract classes that lack NonController and either derive from
    /// Controller/ControllerBase or carry ApiController/Controller; discoveredVia stays empty on
    /// every rejection.
    /// </summary>
    public static bool IsController(INamedTypeSymbol type, out string discoveredVia)
    {
        discoveredVia = string.Empty;
        if (type.TypeKind != TypeKind.Class) return false;
        // NonController is checked before derivation, so it excludes a class even when the class
        // derives from ControllerBase.
        if (AttributeHelpers.HasAttribute(type, WellKnownSymbols.NonControllerAttribute)) return false;

        bool derivesFromController = AttributeHelpers.IsOrDerivesFrom(type, WellKnownSymbols.ControllerBase) ||
                                     AttributeHelpers.IsOrDerivesFrom(type, WellKnownSymbols.Controller);
        bool hasControllerAttribute = AttributeHelpers.HasAttribute(type, WellKnownSymbols.ApiControllerAttribute) ||
                                      AttributeHelpers.HasAttribute(type, WellKnownSymbols.ControllerAttribute);

        if (!derivesFromController && !hasControllerAttribute) return false;
        if (type.IsAbstract) return false; // abstract base controllers aren't actionable

        discoveredVia = (derivesFromController, hasControllerAttribute) switch
        {
            (true, true) => "base-type+attribute",
            (true, false) => "base-type",
            (false, true) => "attribute",
            _ => "unknown"
        };
        return true;
    }

    /// <summary>
    /// Builds the node for a type already chosen as a controller; discoveredVia is stored as given,
    /// and action failures are appended to diagnostics instead of thrown.
    /// </summary>
    public static ControllerNode Analyze(
        INamedTypeSymbol controllerType,
        Compilation compilation,
        IReadOnlyList<Compilation> allCompilations,
        string discoveredVia,
        List<DiagnosticEntry> diagnostics)
    {
        var controller = new ControllerNode
        {
            Name = controllerType.Name,
            FullyQualifiedName = controllerType.ToDisplayString(),
            Namespace = controllerType.ContainingNamespace?.IsGlobalNamespace == false
                ? controllerType.ContainingNamespace.ToDisplayString()
                : null,
            FilePath = controllerType.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath,
            BaseType = controllerType.BaseType?.ToDisplayString(),
            DiscoveredVia = discoveredVia,
            IsApiController = AttributeHelpers.HasAttribute(controllerType, WellKnownSymbols.ApiControllerAttribute),
            Authorization = ExtractAuthorization(controllerType)
        };

        var routeAttr = AttributeHelpers.GetAttribute(controllerType, WellKnownSymbols.RouteAttribute);
        // RoutePrefix is null when the class has no Route attribute.
        controller.RoutePrefix = routeAttr is not null ? AttributeHelpers.GetFirstLiteralStringArg(routeAttr) : null;

        // Only the constructor dependencies and the classification map are kept here; the map is
        // later handed to the branch analysis of every action.
        var (constructorDeps, _, _, classificationMap) =
            ServiceAnalyzer.AnalyzeConstructorDependencies(controllerType, allCompilations);
        controller.ConstructorDependencies = constructorDeps;

        // GetMembers returns only members declared on this type, so public methods inherited from
        // a base controller produce no actions.
        foreach (var method in controllerType.GetMembers().OfType<IMethodSymbol>())
        {
            // Ordinary excludes constructors, property and event accessors, operators and local
            // functions.
            if (method.MethodKind != MethodKind.Ordinary) continue;
            if (method.DeclaredAccessibility != Accessibility.Public) continue;
            if (method.IsStatic) continue;
            if (AttributeHelpers.HasAttribute(method, WellKnownSymbols.NonActionAttribute)) continue;

            // Methods without a source method declaration are skipped, because the body analysis
            // needs syntax.
            if (method.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is not MethodDeclarationSyntax syntax)
                continue;

            // One action that throws does not abort the controller; it is reported both in the
            // returned diagnostics and through the logger.
            try
            {
                var action = AnalyzeAction(method, syntax, controller, classificationMap, compilation, allCompilations);
                controller.Actions.Add(action);
            }
            catch (Exception ex)
            {
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Failed to analyze action '{method.Name}' on controller '{controllerType.Name}': {ex.Message}",
                    FilePath = controller.FilePath
                });
                DiagnosticLogger.Warn($"Action analysis failed for {controllerType.Name}.{method.Name}: {ex.Message}", "ControllerAnalyzer");
            }
        }

        return controller;
    }

    /// <summary>
    /// Runs the same constructor-dependency analysis as Analyze but keeps the service and
    /// repository lists and discards the dependency list.
    /// </summary>
    public static (List<ServiceNode> Services, List<ServiceNode> Repositories, ServiceClassificationMap Map) DiscoverServices(
        INamedTypeSymbol controllerType,
        IReadOnlyList<Compilation> allCompilations)
    {
        var (_, services, repositories, classificationMap) =
            ServiceAnalyzer.AnalyzeConstructorDependencies(controllerType, allCompilations);
        return (services, repositories, classificationMap);
    }

    private static ActionNode AnalyzeAction(
        IMethodSymbol method,
        MethodDeclarationSyntax syntax,
        ControllerNode controller,
        ServiceClassificationMap classificationMap,
        Compilation compilation,
        IReadOnlyList<Compilation> allCompilations)
    {
        // GetSemanticModel requires the method's syntax tree to belong to the given compilation.
        var semanticModel = compilation.GetSemanticModel(syntax.SyntaxTree);

        List<string> httpMethods = [];
        string? actionRouteTemplate = null;

        foreach (var attr in method.GetAttributes())
        {
            if (attr.AttributeClass is null) continue;
            // Attributes are matched by namespace-qualified metadata name, so a generic attribute
            // keeps its arity suffix, as in `1.
            string name = FullyQualifiedMetadataNameOf(attr.AttributeClass);

            // Each Http* attribute adds its verb, and a later one with a literal route replaces an
            // earlier route: [HttpGet("a")][HttpPost("b")] yields GET, POST and "b".
            if (WellKnownSymbols.HttpMethodAttributeToVerb.TryGetValue(name, out var verb))
            {
                httpMethods.Add(verb);
                var route = AttributeHelpers.GetFirstLiteralStringArg(attr);
                if (route is not null) actionRouteTemplate = route;
            }
            else if (name == WellKnownSymbols.AcceptVerbsAttribute)
            {
                // AcceptVerbs takes its verbs from the first constructor argument, upper-cased,
                // and its route from the named Route argument.
                httpMethods.AddRange(AttributeHelpers.GetLiteralStringArrayArg(attr, 0).Select(v => v.ToUpperInvariant()));
                var namedRoute = AttributeHelpers.GetNamedLiteralStringArg(attr, "Route");
                if (namedRoute is not null) actionRouteTemplate = namedRoute;
            }
            else if (name == WellKnownSymbols.RouteAttribute && actionRouteTemplate is null)
            {
                actionRouteTemplate = AttributeHelpers.GetFirstLiteralStringArg(attr);
            }
        }

        // Distinct keeps the first occurrence of each verb, in its original order.
        httpMethods = httpMethods.Distinct().ToList();

        string fullRoute = RouteHelper.Combine(
            controller.RoutePrefix,
            controller.Name,
            actionRouteTemplate,
            actionName: method.Name);

        var action = new ActionNode
        {
            Name = method.Name,
            FilePath = syntax.SyntaxTree.FilePath,
            LineNumber = syntax.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
            HttpMethods = httpMethods,
            Route = fullRoute,
            ReturnType = method.ReturnType.ToDisplayString(),
            Authorization = ExtractAuthorization(method, controller.Authorization)
        };

        // Route parameters are taken from the combined route, so placeholders in the controller
        // prefix count too. The classifier receives the first verb, or null when the method has no
        // verb attribute.
        var routeParams = RouteHelper.ExtractRouteParameters(fullRoute);
        var parameterResult = ParameterBindingAnalyzer.Classify(method, routeParams, httpMethods.FirstOrDefault());
        action.RouteParameters = parameterResult.RouteParameters;
        action.QueryParameters = parameterResult.QueryParameters;
        action.HeaderParameters = parameterResult.HeaderParameters;
        action.BodyParameter = parameterResult.BodyParameter;
        action.OtherParameters = parameterResult.OtherParameters;

        foreach (var attr in AttributeHelpers.GetAttributes(method, WellKnownSymbols.ProducesResponseTypeAttribute))
        {
            // The (int) form carries the status first; the (Type, int) form carries it second.
            var statusCode = AttributeHelpers.GetFirstLiteralIntArg(attr)
                ?? (attr.ConstructorArguments.Length > 1 ? attr.ConstructorArguments[1].Value as int? : null);
            // The generic form ProducesResponseType<T> carries the type as a type argument; the
            // non-generic form carries it in the named Type argument or as constructor argument 0,
            // and yields null when neither is present.
            string? type = attr.AttributeClass?.IsGenericType == true && attr.AttributeClass.TypeArguments.Length > 0
                ? attr.AttributeClass.TypeArguments[0].ToDisplayString()
                : ((attr.NamedArguments.FirstOrDefault(kv => kv.Key == "Type").Value.Value ?? attr.ConstructorArguments.FirstOrDefault().Value) as ITypeSymbol)?.ToDisplayString();

            action.ResponseTypes.Add(new ResponseTypeNode
            {
                StatusCode = statusCode,
                Type = type,
                Source = "ProducesResponseType"
            });
        }

        // A block body is preferred over an expression body. Methods with neither skip branch
        // analysis and keep the ActionNode defaults for invocations, branches and exceptions.
        CSharpSyntaxNode? syntaxForAnalysis = syntax.Body;
        syntaxForAnalysis ??= syntax.ExpressionBody;

        if (syntaxForAnalysis is not null)
        {
            MethodAnalysisResult analysis = BranchAnalyzer.Analyze(syntaxForAnalysis, semanticModel, classificationMap, allCompilations);
            action.Invocations = analysis.Invocations;
            action.Branches = analysis.Branches.ToList();
            action.Exceptions = analysis.Exceptions;
            action.ServiceBranches = analysis.ServiceBranches;
            action.DiscoveredServices = analysis.DiscoveredServices;
            action.DiscoveredRepositories = analysis.DiscoveredRepositories;

            // An inferred response is dropped only when a ProducesResponseType entry already
            // declares the same status. For example, a declared 404 hides an inferred 404, while
            // two inferred 200s are both kept.
            foreach (var inferred in analysis.InferredResponses)
            {
                if (!action.ResponseTypes.Any(r =>
                        r.StatusCode == inferred.StatusCode &&
                        r.Source == "ProducesResponseType"))
                    action.ResponseTypes.Add(inferred);
            }
        }

        // This runs last, so any declared or inferred 401 or 403 suppresses the implicit one.
        AddImplicitAuthorizationResponses(action.ResponseTypes, action.Authorization);

        return action;
    }

    /// <summary>
    /// When an action requires authorization but no explicit 401/403 inference was produced,
    /// add implicit authorization response metadata. This is valuable for API consumers
    /// because authorization attributes trigger middleware that produces these responses.
    /// </summary>
    internal static void AddImplicitAuthorizationResponses(List<ResponseTypeNode> responseTypes, AuthorizationInfo? authorization)
    {
        if (authorization is null || !authorization.RequiresAuthorization) return;

        // 401 and 403 are checked independently, whatever the source: an action that already
        // infers 403 gets only an implicit 401 added.
        if (!responseTypes.Any(r => r.StatusCode == 401))
        {
            responseTypes.Add(new ResponseTypeNode
            {
                StatusCode = 401,
                Type = null,
                Source = "authorization-inference"
            });
        }

        if (!responseTypes.Any(r => r.StatusCode == 403))
        {
            responseTypes.Add(new ResponseTypeNode
            {
                StatusCode = 403,
                Type = null,
                Source = "authorization-inference"
            });
        }
    }

    /// <summary>
    /// The inherited lists are copied, so additions for an action never alter the controller's
    /// AuthorizationInfo. Values from several Authorize attributes accumulate without removing
    /// duplicates, and Roles "Admin, ,User" becomes Admin and User.
    /// </summary>
    public static AuthorizationInfo ExtractAuthorization(ISymbol symbol, AuthorizationInfo? inherited = null)
    {
        var info = new AuthorizationInfo
        {
            RequiresAuthorization = inherited?.RequiresAuthorization ?? false,
            Policies = inherited is null ? [] : [..inherited.Policies],
            Roles = inherited is null ? [] : [..inherited.Roles],
            AuthenticationSchemes = inherited is null ? [] : [..inherited.AuthenticationSchemes]
        };

        foreach (var attr in AttributeHelpers.GetAttributes(symbol, WellKnownSymbols.AuthorizeAttribute))
        {
            info.RequiresAuthorization = true;

            string? policy = AttributeHelpers.GetNamedLiteralStringArg(attr, "Policy");
            if (policy is not null) info.Policies.Add(policy);

            string? roles = AttributeHelpers.GetNamedLiteralStringArg(attr, "Roles");
            if (roles is not null)
                info.Roles.AddRange(roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

            string? schemes = AttributeHelpers.GetNamedLiteralStringArg(attr, "AuthenticationSchemes");
            if (schemes is not null)
                info.AuthenticationSchemes.AddRange(schemes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        // AllowAnonymous, inherited or local, clears RequiresAuthorization even when Authorize was
        // found, yet the collected policies and roles are kept. An anonymous controller therefore
        // makes every action anonymous.
        if (inherited?.AllowAnonymous == true || AttributeHelpers.HasAttribute(symbol, WellKnownSymbols.AllowAnonymousAttribute))
        {
            info.AllowAnonymous = true;
            info.RequiresAuthorization = false;
        }

        return info;
    }

    /// <summary>
    /// Builds the namespace-qualified metadata name used as the lookup key. For a nested type, only
    /// the namespace is prefixed, so Ns.Outer.InnerAttribute yields "Ns.InnerAttribute".
    /// </summary>
    private static string FullyQualifiedMetadataNameOf(INamedTypeSymbol type)
    {
        if (type.ContainingNamespace is not null && !type.ContainingNamespace.IsGlobalNamespace)
            return type.ContainingNamespace.ToDisplayString() + "." + type.MetadataName;
        return type.MetadataName;
    }
}
