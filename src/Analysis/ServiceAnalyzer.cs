using Microsoft.CodeAnalysis;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Inspects a type's constructor parameters and classifies each one as a
/// repository-vs-service dependency. Every classified type, along with its implementations
/// and their ancestors, is recorded in one shared pass via
/// <see cref="ServiceClassificationMap"/>.
/// </summary>
public static class ServiceAnalyzer
{
    /// <summary>
    /// Keyed by reference to the list instance rather than its contents, so two lists holding the
    /// same compilations get separate caches. Entries are never evicted and the dictionary has no
    /// locking.
    /// </summary>
    private static readonly Dictionary<IReadOnlyList<Compilation>, Lazy<List<INamedTypeSymbol>>> _cache = new();

    /// <summary>
    /// Reads the class's non-static constructor with the most parameters and produces one
    /// <see cref="DependencyParameter"/> per parameter, plus a deduplicated list of services
    /// and a deduplicated list of repositories discovered across all parameters.
    /// </summary>
    /// <param name="type">The class to inspect (a controller, in the traditional view).</param>
    /// <param name="allCompilations">All compilations (project first) to resolve implementations against.</param>
    /// <remarks>
    /// Ties are broken by the first declared constructor with that count; zero constructors
    /// yields empty lists.
    /// </remarks>
    public static (List<DependencyParameter> Parameters, List<ServiceNode> Services, List<ServiceNode> Repositories, ServiceClassificationMap Classification) AnalyzeConstructorDependencies(
        INamedTypeSymbol type,
        IReadOnlyList<Compilation> allCompilations)
    {
        var parameters = new List<DependencyParameter>();
        var services = new Dictionary<string, ServiceNode>();
        var repositories = new Dictionary<string, ServiceNode>();
        var classificationMap = new ServiceClassificationMap();

        // A class with no declared constructor still reports its implicit parameterless one, so
        // this is null only for types such as interfaces. OrderByDescending is a stable sort,
        // which is why a tie goes to the first declared constructor.
        var constructor = type.Constructors
            .Where(c => !c.IsStatic)
            .OrderByDescending(c => c.Parameters.Length)
            .FirstOrDefault();

        if (constructor is null)
            return (parameters, services.Values.ToList(), repositories.Values.ToList(), classificationMap);

        // Returns the same Lazy for every call with this list instance, so the full type scan runs
        // at most once per list.
        var allTypes = LazyAllTypes(allCompilations);

        foreach (var parameter in constructor.Parameters)
        {
            // Array, pointer and type-parameter types are not INamedTypeSymbol. They still get a
            // parameter entry, with a null Type and no implementations, but are never classified.
            var paramType = parameter.Type as INamedTypeSymbol;
            var isInterface = paramType?.TypeKind == TypeKind.Interface;

            // The parameter row and the ServiceNode share this same list instance.
            var implementations = ResolveImplementations(paramType, isInterface, allTypes.Value);

            parameters.Add(new DependencyParameter
            {
                ParameterName = parameter.Name,
                Type = paramType?.ToDisplayString(),
                IsInterface = isInterface,
                ResolvedImplementations = implementations,
            });

            // The parameter is recorded before this check so the parameter list keeps one entry
            // per constructor parameter, even for types that cannot be classified.
            if (paramType is null)
                continue;

            ClassifyAndRecord(paramType, implementations, classificationMap, services, repositories, allTypes.Value);
        }

        return (parameters, services.Values.ToList(), repositories.Values.ToList(), classificationMap);
    }

    /// <summary>
    /// Classifies every parameter symbol (e.g. of an endpoint handler) through the same
    /// <see cref="ClassifyAndRecord"/> path the constructor parameters go through, so each
    /// dependency ends up in the shared <paramref name="services"/>/<paramref name="repositories"/>
    /// dictionaries with its classification recorded in <paramref name="classificationMap"/>.
    /// </summary>
    public static void ClassifyHandlerParameters(
        IEnumerable<IParameterSymbol> parameters,
        IReadOnlyList<Compilation> allCompilations,
        ServiceClassificationMap classificationMap,
        Dictionary<string, ServiceNode> services,
        Dictionary<string, ServiceNode> repositories)
    {
        var allTypes = LazyAllTypes(allCompilations);

        foreach (var parameter in parameters)
        {
            // Unlike the constructor path, parameters that are not named types are dropped here
            // with no record at all.
            if (parameter.Type is not INamedTypeSymbol paramType)
                continue;

            var isInterface = paramType.TypeKind == TypeKind.Interface;
            var implementations = ResolveImplementations(paramType, isInterface, allTypes.Value);
            ClassifyAndRecord(paramType, implementations, classificationMap, services, repositories, allTypes.Value);
        }
    }

    /// <summary>
    /// For an interface, every concrete, non-abstract class among the collected types that
    /// implements it; for a concrete class, just its own fully-qualified name.
    /// </summary>
    private static List<string> ResolveImplementations(
        INamedTypeSymbol? paramType,
        bool isInterface,
        List<INamedTypeSymbol> allTypes)
    {
        var implementations = new List<string>();

        if (paramType is null)
            return implementations;

        if (isInterface)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var type in allTypes)
            {
                // Structs, records declared as struct, and abstract classes are skipped. Only
                // classes that can be instantiated count as implementations.
                if (type.TypeKind != TypeKind.Class || type.IsAbstract)
                    continue;

                // The metadata name is recomputed for every candidate type. A generic interface
                // such as IRepository<T> yields "Ns.IRepository`1", and the match depends on how
                // ImplementsInterface compares that string.
                if (!AttributeHelpers.ImplementsInterface(type, FullyQualifiedMetadataName(paramType)))
                    continue;

                var fqn = type.ToDisplayString();

                // The display string, not symbol identity, decides duplicates, so the same class
                // from two compilations appears once.
                if (seen.Add(fqn))
                {
                    implementations.Add(fqn);
                }
            }
        }
        else if (paramType.TypeKind == TypeKind.Class)
        {
            // Structs, enums and delegates fall through both branches and get an empty list.
            implementations.Add(paramType.ToDisplayString());
        }

        return implementations;
    }

    /// <summary>
    /// Classifies one dependency via <see cref="ClassifyDependency"/> (the dependency type
    /// itself, then its implementations), adds the resulting <see cref="ServiceNode"/> to the
    /// shared <paramref name="services"/> or <paramref name="repositories"/> dictionary, and
    /// propagates the classification in <paramref name="classificationMap"/> to the dependency
    /// type itself plus its ancestor chain, and to every implementation and ITS ancestor chain.
    /// </summary>
    private static void ClassifyAndRecord(
        INamedTypeSymbol paramType,
        List<string> implementations,
        ServiceClassificationMap classificationMap,
        Dictionary<string, ServiceNode> services,
        Dictionary<string, ServiceNode> repositories,
        List<INamedTypeSymbol> allTypes)
    {
        var (classification, evidence) = ClassifyDependency(paramType, implementations, allTypes);
        var fullyQualifiedName = paramType.ToDisplayString();
        var isInterface = paramType.TypeKind == TypeKind.Interface;

        // Only the dependency type's own members are listed; inherited interface methods are not.
        // Distinct runs before Take, so overloads that display identically count once toward the
        // 50 cap.
        var node = new ServiceNode
        {
            InterfaceName = isInterface ? fullyQualifiedName : null,
            Implementations = implementations,
            Classification = classification,
            ClassificationEvidence = evidence,
            FilePath = FirstDeclaringFilePath(paramType),
            Methods = paramType.GetMembers()
                .OfType<IMethodSymbol>()
                .Where(m =>
                    m.DeclaredAccessibility == Accessibility.Public &&
                    m.MethodKind == MethodKind.Ordinary)
                .Select(m => m.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat))
                .Distinct()
                .Take(50)
                .ToList(),
            DomainEntityType = ResolveDomainEntityType(paramType),
        };

        if (classification == "repository")
        {
            // First writer wins. A later parameter of the same type does not replace the node, and
            // its evidence and implementations are discarded.
            if (!repositories.ContainsKey(fullyQualifiedName))
                repositories[fullyQualifiedName] = node;
        }
        else
        {
            if (!services.ContainsKey(fullyQualifiedName))
                services[fullyQualifiedName] = node;
        }

        // The map is updated even when the node was not stored above, so a later classification of
        // a shared ancestor overwrites an earlier one.
        SetClassificationForTypeAndAncestors(paramType, classification, classificationMap);

        foreach (var implName in implementations)
        {
            // Matching is by display string, so a class with that name in several compilations is
            // marked in each one.
            foreach (var implSymbol in allTypes.Where(t => t.ToDisplayString() == implName))
            {
                SetClassificationForTypeAndAncestors(implSymbol, classification, classificationMap);
            }
        }
    }

    /// <summary>
    /// Records <paramref name="classification"/> for the type itself and for every interface
    /// and base type in its <see cref="ITypeSymbol.AllInterfaces"/>/<see cref="ITypeSymbol.BaseType"/>
    /// chain, stopping before the universal <c>object</c> root.
    /// </summary>
    private static void SetClassificationForTypeAndAncestors(ITypeSymbol type, string classification,
        ServiceClassificationMap classificationMap)
    {
        classificationMap.Set(type, classification);

        foreach (var iface in type.AllInterfaces)
        {
            classificationMap.Set(iface, classification);
        }

        var current = type.BaseType;

        // Interfaces have a null BaseType, so for them this loop does nothing and only
        // AllInterfaces applies.
        while (current is not null && current.SpecialType != SpecialType.System_Object)
        {
            classificationMap.Set(current, classification);
            current = current.BaseType;
        }
    }

    /// <summary>
    /// Classifies a dependency: <c>repository</c> when the dependency type itself derives from
    /// <c>Microsoft.EntityFrameworkCore.DbContext</c>, or at least one of its resolved
    /// implementations has a constructor parameter or a field whose type derives from it;
    /// otherwise <c>service</c>.
    /// </summary>
    private static (string Classification, string? Evidence) ClassifyDependency(
        INamedTypeSymbol dependencyType,
        List<string> implementationNames,
        List<INamedTypeSymbol> allTypes)
    {
        // A DbContext injected directly, or a class derived from it, is classified as a repository
        // without looking at any implementation.
        if (AttributeHelpers.IsOrDerivesFrom(dependencyType, WellKnownSymbols.DbContext))
        {
            return ("repository", "dependency type itself derives from Microsoft.EntityFrameworkCore.DbContext");
        }

        foreach (var implName in implementationNames)
        {
            // Only the first symbol with this display name is inspected. A same-named class in a
            // later compilation is never examined.
            var implSymbol = allTypes.FirstOrDefault(t => t.ToDisplayString() == implName);

            if (implSymbol is null)
                continue;

            // Every constructor counts, static ones and non-public ones included. The first match
            // decides, so the evidence names the earliest hit in declaration order.
            foreach (var implCtor in implSymbol.Constructors)
            {
                foreach (var implParam in implCtor.Parameters)
                {
                    if (implParam.Type is INamedTypeSymbol namedImplParam &&
                        AttributeHelpers.IsOrDerivesFrom(namedImplParam, WellKnownSymbols.DbContext))
                    {
                        return ("repository", $"implementation '{implName}' has a constructor dependency on a DbContext-derived type ('{namedImplParam.ToDisplayString()}')");
                    }
                }
            }

            // Inherited fields are not scanned, because GetMembers returns only declared members.
            // Compiler-generated backing fields of auto-properties are included, so a
            // DbContext-typed property also counts.
            foreach (var field in implSymbol.GetMembers().OfType<IFieldSymbol>())
            {
                if (field.Type is INamedTypeSymbol fieldType &&
                    AttributeHelpers.IsOrDerivesFrom(fieldType, WellKnownSymbols.DbContext))
                {
                    return ("repository", $"implementation '{implName}' has a field of a DbContext-derived type ('{fieldType.ToDisplayString()}')");
                }
            }
        }

        return ("service", null);
    }

    /// <summary>
    /// When the parameter type is generic with a single type argument that is itself declared
    /// in source (e.g. <c>IRepository&lt;T&gt;</c>, in contrast to <c>List&lt;string&gt;</c>
    /// where the argument is a metadata-only framework type), returns the type argument's
    /// fully-qualified name; otherwise null.
    /// </summary>
    private static string? ResolveDomainEntityType(INamedTypeSymbol paramType)
    {
        // IsGenericType is true for any generic type, including a constructed one. For
        // IRepository<Order>, where Order is declared in source, this returns the Order name; for
        // Dictionary<K,V> it returns null because there are two type arguments.
        if (!paramType.IsGenericType || paramType.TypeArguments.Length != 1)
            return null;

        if (paramType.TypeArguments[0] is not INamedTypeSymbol typeArg)
            return null;

        // A type argument that has no source declaration, such as string, is not treated as a
        // domain entity.
        if (typeArg.DeclaringSyntaxReferences.IsEmpty)
            return null;

        return typeArg.ToDisplayString();
    }

    /// <summary>
    /// The containing namespace joined with the type's <c>MetadataName</c>
    /// (<c>Namespace.Type</c>), or just the <c>MetadataName</c> in the global namespace —
    /// the form passed to <c>AttributeHelpers.ImplementsInterface</c>.
    /// </summary>
    private static string FullyQualifiedMetadataName(INamedTypeSymbol type)
    {
        var ns = type.ContainingNamespace;

        if (ns is not null && !ns.IsGlobalNamespace)
        {
            // MetadataName keeps the arity suffix, for example IRepository`1. The containing type
            // of a nested interface is not included.
            return ns.ToDisplayString() + "." + type.MetadataName;
        }

        return type.MetadataName;
    }

    /// <summary>
    /// Source file path of the first declaring syntax reference, or null
    /// (e.g. for a metadata-only framework type).
    /// </summary>
    private static string? FirstDeclaringFilePath(INamedTypeSymbol type)
    {
        // A declaration whose path is empty, for example an in-memory syntax tree, is reported as
        // null instead of "".
        return type.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath is { Length: > 0 } path
            ? path
            : null;
    }

    /// <summary>
    /// Lazily collects the distinct named types of all compilations, cached per compilation list.
    /// </summary>
    private static Lazy<List<INamedTypeSymbol>> LazyAllTypes(IReadOnlyList<Compilation> compilations)
    {
        if (_cache.TryGetValue(compilations, out var cached))
            return cached;

        var lazy = new Lazy<List<INamedTypeSymbol>>(() =>
        {
            // Types are deduplicated by symbol, and earlier compilations keep their position.
            // Because the project comes first, its types are matched first.
            var seen = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);
            var allTypes = new List<INamedTypeSymbol>();

            foreach (var compilation in compilations)
            {
                var collected = new List<INamedTypeSymbol>();
                CollectNamedTypes(compilation.GlobalNamespace, collected);

                foreach (var type in collected)
                {
                    if (seen.Add(type))
                        allTypes.Add(type);
                }
            }

            return allTypes;
        });

        _cache[compilations] = lazy;
        return lazy;
    }

    /// <summary>
    /// Walks the namespaces below <paramref name="container"/>, adding every type declared in
    /// source plus the nested types of each type found.
    /// </summary>
    private static void CollectNamedTypes(INamespaceOrTypeSymbol container, List<INamedTypeSymbol> result)
    {
        foreach (var member in container.GetMembers())
        {
            if (member is INamespaceSymbol ns)
            {
                CollectNamedTypes(ns, result);
            }
            else if (member is INamedTypeSymbol type)
            {
                // Metadata-only types are skipped with their nested types; the nested types of a
                // source type are collected at every depth.
                if (!type.DeclaringSyntaxReferences.IsEmpty)
                {
                    result.Add(type);
                    CollectNamedTypes(type, result);
                }
            }
        }
    }
}
