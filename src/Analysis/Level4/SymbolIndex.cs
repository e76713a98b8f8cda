/*
 * Indexes the source-declared named types of a set of compilations and answers lookups over them.
 * The constructor builds AllTypes, deduplicated by symbol equality in first-seen order, and a map
 * from each syntax tree to its compilation. The implementor and method lookups fill their caches
 * lazily on first request. The caches are plain dictionaries with no locking.
 */
using Microsoft.CodeAnalysis;

namespace RoslynAstCli.Analysis.Level4;

public sealed class SymbolIndex
{
    public IReadOnlyList<Compilation> AllCompilations { get; }
    public IReadOnlyList<INamedTypeSymbol> AllTypes { get; }

    private readonly Dictionary<string, List<INamedTypeSymbol>> _implementorsByInterfaceMetadataName = new(StringComparer.Ordinal);
    private readonly Dictionary<SyntaxTree, Compilation> _treeToCompilation;
    private readonly Dictionary<IMethodSymbol, Compilation> _methodCompilationCache = new(SymbolEqualityComparer.Default);

    public SymbolIndex(IReadOnlyList<Compilation> allCompilations)
    {
        AllCompilations = allCompilations;

        var types = new List<INamedTypeSymbol>();
        var seenTypes = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);
        _treeToCompilation = new Dictionary<SyntaxTree, Compilation>();

        foreach (var compilation in allCompilations)
        {
            // If a tree appears in more than one compilation, TryAdd keeps the first compilation.
            foreach (var tree in compilation.SyntaxTrees)
                _treeToCompilation.TryAdd(tree, compilation);

            var namedTypes = new List<INamedTypeSymbol>();
            CollectNamedTypes(compilation.GlobalNamespace, namedTypes);
            foreach (var type in namedTypes)
            {
                if (seenTypes.Add(type))
                    types.Add(type);
            }
        }

        AllTypes = types;
    }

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
                // Only types declared in source are kept, with their nested types at every depth;
                // types from referenced assemblies are excluded.
                if (!type.DeclaringSyntaxReferences.IsEmpty)
                {
                    result.Add(type);
                    CollectNamedTypes(type, result);
                }
            }
        }
    }

    public IReadOnlyList<INamedTypeSymbol> ClassesImplementing(INamedTypeSymbol interfaceType)
    {
        // The key is the namespace-qualified metadata name, e.g. interface IHandler<T> in
        // namespace App.Core gives "App.Core.IHandler`1"; a type in the global namespace gives
        // just its metadata name.
        var key = FullyQualifiedMetadataName(interfaceType);
        if (_implementorsByInterfaceMetadataName.TryGetValue(key, out var cached))
            return cached;

        // Only concrete classes qualify, and the list is cached even when empty, so repeat calls
        // for the same interface return the same instance.
        var found = AllTypes
            .Where(t => t.TypeKind == TypeKind.Class && !t.IsAbstract && AttributeHelpers.ImplementsInterface(t, key))
            .ToList();
        _implementorsByInterfaceMetadataName[key] = found;
        return found;
    }

    public Compilation? FindCompilationContaining(SyntaxTree? tree)
    {
        if (tree is null) return null;
        return _treeToCompilation.TryGetValue(tree, out var compilation) ? compilation : null;
    }

    public Compilation? FindCompilationContaining(IMethodSymbol method)
    {
        if (_methodCompilationCache.TryGetValue(method, out var cached))
            return cached;

        var tree = method.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree;
        var result = FindCompilationContaining(tree);
        // A null result is cached too, so a method with no source declaration, or whose tree is
        // not indexed, is resolved only once.
        _methodCompilationCache[method] = result!;
        return result;
    }

    public static string? ProjectLabelFor(Compilation? compilation)
    {
        // The project label is the assembly name, or null when no compilation is given.
        return compilation?.AssemblyName;
    }

    private static string FullyQualifiedMetadataName(INamedTypeSymbol type)
    {
        if (type.ContainingNamespace is not null && !type.ContainingNamespace.IsGlobalNamespace)
            return $"{type.ContainingNamespace.ToDisplayString()}.{type.MetadataName}";
        return type.MetadataName;
    }
}
