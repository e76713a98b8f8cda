/*
 * Builds one AstPayload for a loaded project in a fixed order. It records project metadata,
 * collects every source-declared named type, analyzes those that qualify as controllers, and pools
 * the services and repositories they reveal in two dictionaries. Minimal API endpoints are
 * discovered next, using the service classifications gathered from controllers, and feed the same
 * pools. DI registrations and models follow. A failure in controllers, endpoints, registrations or
 * models is recorded as a diagnostic and logged rather than ending the run. Execution flows and
 * the component hierarchy are derived last, from the filled payload.
 */
using Microsoft.CodeAnalysis;
using RoslynAstCli.Logging;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Orchestrator for one loaded project: discovers namespaces, controllers, services, repositories,
/// and assembles an <see cref="AstPayload"/>.
/// </summary>
public static class ProjectAnalyzer
{
    /// <summary>
    /// The schema version is fixed at "1.0"; level and toolVersion are copied into the payload
    /// unchanged.
    /// </summary>
    public static AstPayload Analyze(LoadedProject loaded, int level, string toolVersion)
    {
        var payload = new AstPayload
        {
            SchemaVersion = "1.0",
            AnalysisLevel = level,
            ToolVersion = toolVersion,
        };

        payload.Project = BuildProjectNode(loaded);

        var namedTypes = new List<INamedTypeSymbol>();
        // Only types declared in source are gathered, so types from referenced assemblies are left
        // out.
        CollectNamedTypes(loaded.Compilation.GlobalNamespace, namedTypes);

        // Keyed by interface name or implementation through MergeServiceNodesInto. The first node
        // stored under a key wins, so controller-level discoveries take precedence over
        // action-level ones, and controllers over endpoints.
        var controllerServiceLookup = new Dictionary<string, ServiceNode>();
        var repositoryLookup = new Dictionary<string, ServiceNode>();
        var classificationsFromRoutes = new ServiceClassificationMap();

        foreach (var type in namedTypes)
        {
            if (!ControllerAnalyzer.IsController(type, out var kind))
            {
                continue;
            }

            // A failure skips only this controller. If Analyze succeeds but DiscoverServices
            // throws, the controller stays in the payload while its services are not merged.
            try
            {
                var controller = ControllerAnalyzer.Analyze(type, loaded.Compilation, loaded.AllCompilations, kind, payload.Diagnostics);
                payload.Controllers.Add(controller);

                var (discoveredServices, discoveredRepositories, classifications) =
                    ControllerAnalyzer.DiscoverServices(type, loaded.AllCompilations);
                MergeServiceNodesInto(controllerServiceLookup, discoveredServices);
                MergeServiceNodesInto(repositoryLookup, discoveredRepositories);

                foreach (var action in controller.Actions)
                {
                    MergeServiceNodesInto(controllerServiceLookup, action.DiscoveredServices);
                    MergeServiceNodesInto(repositoryLookup, action.DiscoveredRepositories);
                }

                MergeInto(classificationsFromRoutes, classifications, discoveredServices, discoveredRepositories);
            }
            catch (Exception ex)
            {
                payload.Diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "error",
                    Message = $"Failed to analyze controller '{type.ToDisplayString()}': {ex.Message}",
                    FilePath = type.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath,
                });
                DiagnosticLogger.Error($"Controller analysis failed for {type.ToDisplayString()}", "ProjectAnalyzer", ex);
            }
        }

        // Minimal API discovery happens after controllers because it uses the classifications collected from them.
        try
        {
            // Passed to DiscoverEndpoints and then merged into the shared pools, the same way as
            // controller discoveries.
            var endpointServices = new List<ServiceNode>();
            var endpointRepositories = new List<ServiceNode>();
            // If discovery throws, Endpoints keeps the value the payload was created with, and the
            // flow and hierarchy steps iterate that value.
            payload.Endpoints = MinimalApiAnalyzer.DiscoverEndpoints(
                loaded.Compilation, loaded.AllCompilations, classificationsFromRoutes,
                endpointServices, endpointRepositories, payload.Diagnostics);
            MergeServiceNodesInto(controllerServiceLookup, endpointServices);
            MergeServiceNodesInto(repositoryLookup, endpointRepositories);

            foreach (var endpoint in payload.Endpoints)
            {
                MergeServiceNodesInto(controllerServiceLookup, endpoint.DiscoveredServices);
                MergeServiceNodesInto(repositoryLookup, endpoint.DiscoveredRepositories);
            }
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry
            {
                Severity = "error",
                Message = $"Minimal API discovery failed: {ex.Message}",
            });
            DiagnosticLogger.Error("Minimal API discovery failed", "ProjectAnalyzer", ex);
        }

        // Taken only after controllers and endpoints have both contributed.
        payload.Services = controllerServiceLookup.Values.ToList();
        payload.Repositories = repositoryLookup.Values.ToList();

        try
        {
            // Registration and model failures are logged as warnings, whereas controller and
            // endpoint failures are errors.
            payload.Dependencies = DependencyInjectionAnalyzer.DiscoverRegistrations(loaded.Compilation);
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry
            {
                Severity = "warning",
                Message = $"DI registration discovery failed: {ex.Message}",
            });
            DiagnosticLogger.Warn($"DI registration discovery failed: {ex.Message}", "ProjectAnalyzer");
        }

        try
        {
            // Reads the payload built so far, so it must run after services, repositories and
            // endpoints are set.
            payload.Models = ModelAnalyzer.CollectModels(payload, loaded.Compilation);
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry
            {
                Severity = "warning",
                Message = $"Model collection failed: {ex.Message}",
            });
            DiagnosticLogger.Warn($"Model collection failed: {ex.Message}", "ProjectAnalyzer");
        }

        payload.ExecutionFlows = BuildExecutionFlows(payload);
        payload.ComponentHierarchy = BuildComponentHierarchy(payload);

        return payload;
    }

    private static void MergeServiceNodesInto(
        Dictionary<string, ServiceNode> target,
        IEnumerable<ServiceNode> nodes)
    {
        foreach (var node in nodes)
        {
            // The key falls back from interface name to first implementation, and then to a fresh
            // GUID, so a node with neither is always added and never deduplicated. Example: a node
            // with no interface and implementations ["OrderService"] is keyed "OrderService"; a
            // node with "IOrderService" is stored separately.
            var key = node.InterfaceName ?? node.Implementations.FirstOrDefault() ?? Guid.NewGuid().ToString();
            target.TryAdd(key, node);
        }
    }

    private static ProjectNode BuildProjectNode(LoadedProject loaded)
    {
        var project = loaded.RoslynProject;
        var namespaces = new HashSet<string>();
        CollectNamespaces(loaded.Compilation.GlobalNamespace, namespaces);

        return new ProjectNode
        {
            Name = project.Name,
            Path = project.FilePath,
            TargetFrameworks = loaded.TargetFrameworks.ToList(),
            ProjectReferences = project.ProjectReferences
                .Select(r => project.Solution.GetProject(r.ProjectId)?.Name)
                .Where(n => n is not null)
                .Select(n => n!)
                .ToList(),
            SourceFileCount = project.Documents.Count(),
            Namespaces = namespaces.OrderBy(n => n, StringComparer.Ordinal).ToList(),
            OutputType = project.CompilationOptions?.OutputKind.ToString(),
            Sdk = loaded.Sdk,
        };
    }

    /// <summary>
    /// Recurses only into namespaces, so types nested inside other types are not collected.
    /// </summary>
    private static void CollectNamedTypes(INamespaceOrTypeSymbol container, List<INamedTypeSymbol> result)
    {
        foreach (var member in container.GetMembers())
        {
            if (member is INamespaceSymbol ns)
            {
                CollectNamedTypes(ns, result);
                continue;
            }

            if (member is INamedTypeSymbol type && type.DeclaringSyntaxReferences.Length > 0)
            {
                result.Add(type);
            }
        }
    }

    private static void CollectNamespaces(INamespaceSymbol ns, HashSet<string> result)
    {
        // A namespace is listed only if it directly holds a source-declared type. Example: if only
        // "App.Web" holds types, "App" is omitted.
        if (!ns.IsGlobalNamespace && ns.GetMembers().OfType<INamedTypeSymbol>().Any(t => t.DeclaringSyntaxReferences.Length > 0))
        {
            result.Add(ns.ToDisplayString());
        }

        foreach (var child in ns.GetNamespaceMembers())
        {
            CollectNamespaces(child, result);
        }
    }

    private static void MergeInto(
        ServiceClassificationMap target,
        ServiceClassificationMap source,
        List<ServiceNode> services,
        List<ServiceNode> repositories)
    {
        // Folds one controller's classifications into the shared map used later by minimal API
        // discovery.
        target.MergeFrom(source);
    }

    /// <summary>
    /// One flow per controller action, then one per endpoint. An action's operation id joins
    /// controller and action names with "_": for example Orders and Get give "Orders_Get". Only the
    /// first of its HTTP methods is used, and endpoints get no operation id.
    /// </summary>
    private static List<ExecutionFlowNode> BuildExecutionFlows(AstPayload payload)
    {
        var flows = new List<ExecutionFlowNode>();

        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                flows.Add(new ExecutionFlowNode
                {
                    Owner = $"{controller.FullyQualifiedName}.{action.Name}",
                    Kind = "action",
                    SwaggerAnchors = new SwaggerAnchors
                    {
                        OperationId = controller.Name + "_" + action.Name,
                        Route = action.Route,
                        HttpMethod = action.HttpMethods.FirstOrDefault(),
                        RequestBodyType = action.BodyParameter?.Type,
                        ResponseTypes = action.ResponseTypes,
                        RouteParameters = action.RouteParameters,
                        QueryParameters = action.QueryParameters,
                    },
                    Steps = action.Branches.Cast<PipelineStep>().ToList(),
                    ServiceBranches = action.ServiceBranches,
                });
            }
        }

        foreach (var endpoint in payload.Endpoints)
        {
            flows.Add(new ExecutionFlowNode
            {
                Owner = $"{endpoint.HttpMethod} {endpoint.Route}",
                Kind = "minimal-api",
                SwaggerAnchors = new SwaggerAnchors
                {
                    OperationId = null,
                    Route = endpoint.Route,
                    HttpMethod = endpoint.HttpMethod,
                    RequestBodyType = endpoint.BodyParameter?.Type,
                    ResponseTypes = endpoint.ResponseTypes,
                    RouteParameters = endpoint.RouteParameters,
                    QueryParameters = endpoint.QueryParameters,
                },
                Steps = endpoint.Branches.Cast<PipelineStep>().ToList(),
                ServiceBranches = endpoint.ServiceBranches,
            });
        }

        return flows;
    }

    private static List<ComponentHierarchyNode> BuildComponentHierarchy(AstPayload payload)
    {
        // Each node is reachable by its interface name and by every implementation name; when two
        // nodes share a name, the first one stored keeps it.
        var componentLookup = new Dictionary<string, ServiceNode>(StringComparer.Ordinal);
        foreach (var node in payload.Services.Concat(payload.Repositories))
        {
            if (node.InterfaceName is not null)
            {
                componentLookup.TryAdd(node.InterfaceName, node);
            }

            foreach (var impl in node.Implementations)
            {
                componentLookup.TryAdd(impl, node);
            }
        }

        // Returns null for types not in the lookup, so dependency lists hold only known services
        // and repositories.
        HierarchyDependencyNode? Resolve(string? type)
        {
            if (type is null || !componentLookup.TryGetValue(type, out var found))
            {
                return null;
            }

            return new HierarchyDependencyNode
            {
                Type = type,
                Classification = found.Classification,
                Implementations = found.Implementations,
                DomainEntityType = found.DomainEntityType,
            };
        }

        var result = new List<ComponentHierarchyNode>();

        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                var deps = new List<HierarchyDependencyNode>();
                // Each action of a controller gets the same list, built only from the controller's
                // constructor dependencies and deduplicated by type name.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var ctorDep in controller.ConstructorDependencies)
                {
                    if (ctorDep.Type is null || !seen.Add(ctorDep.Type))
                    {
                        continue;
                    }

                    var dep = Resolve(ctorDep.Type);
                    if (dep is not null)
                    {
                        deps.Add(dep);
                    }
                }

                result.Add(new ComponentHierarchyNode
                {
                    Owner = $"{controller.FullyQualifiedName}.{action.Name}",
                    Kind = "action",
                    Route = action.Route,
                    HttpMethod = action.HttpMethods.FirstOrDefault(),
                    Component = controller.FullyQualifiedName,
                    Dependencies = deps,
                });
            }
        }

        foreach (var endpoint in payload.Endpoints)
        {
            var deps = new List<HierarchyDependencyNode>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var ctorDep in endpoint.ConstructorDependencies)
            {
                if (ctorDep.Type is null || !seen.Add(ctorDep.Type))
                {
                    continue;
                }

                var dep = Resolve(ctorDep.Type);
                if (dep is not null)
                {
                    deps.Add(dep);
                }
            }

            // Other parameters share the seen set with constructor dependencies, so a type present
            // in both appears once.
            foreach (var fromServices in endpoint.OtherParameters)
            {
                if (fromServices.Type is null || !seen.Add(fromServices.Type))
                {
                    continue;
                }

                var dep = Resolve(fromServices.Type);
                if (dep is not null)
                {
                    deps.Add(dep);
                }
            }

            // Endpoints have no owning class, so Component stays null.
            result.Add(new ComponentHierarchyNode
            {
                Owner = $"{endpoint.HttpMethod} {endpoint.Route}",
                Kind = "minimal-api",
                Route = endpoint.Route,
                HttpMethod = endpoint.HttpMethod,
                Component = null,
                Dependencies = deps,
            });
        }

        return result;
    }
}
