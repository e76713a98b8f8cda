/*
 * Collects the source-declared types that the payload's controller actions, minimal API endpoints,
 * services and repositories use, one ModelNode per type. Body and response type names come from
 * actions and endpoints, and entity type names from services and repositories. Each name is
 * converted to a metadata name and resolved against the given compilation. The node is keyed by
 * the resolved symbol's display name and records which owner used it as a body, a response or a
 * repository entity. Names that do not resolve, or that resolve to non-source types, are dropped,
 * and the result is sorted by simple name.
 */
using Microsoft.CodeAnalysis;
using RoslynAstCli.Model;
using System.Collections.Generic;
using System.Linq;

namespace RoslynAstCli.Analysis;

public static class ModelAnalyzer
{
    public static List<ModelNode> CollectModels(AstPayload payload, Compilation compilation)
    {
        var byName = new Dictionary<string, ModelNode>();

        // Returns null for names that do not resolve or are not source classes, structs or
        // interfaces; otherwise it builds each type's node once and reuses it.
        ModelNode? GetOrAdd(string displayName)
        {
            var (fqn, symbol) = ResolveLeafSymbol(displayName, compilation);
            if (symbol is null || fqn is null)
            {
                return null;
            }

            if (!IsUserModelCandidate(symbol))
            {
                return null;
            }

            if (!byName.TryGetValue(fqn, out var node))
            {
                node = BuildModelNode(symbol);
                byName[fqn] = node;
            }

            return node;
        }

        void Track(string displayName, string owner, bool isBody)
        {
            var node = GetOrAdd(displayName);
            if (node is null)
            {
                return;
            }

            if (isBody)
            {
                node.UsedAsBodyIn.Add(owner);
            }
            else
            {
                node.UsedAsResponseIn.Add(owner);
            }
        }

        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                // Owners are "Namespace.Controller.Action" for actions and, for endpoints, the
                // verb and route, such as "GET /orders/{id}"; a null route leaves only the verb
                // and a space.
                var owner = $"{controller.FullyQualifiedName}.{action.Name}";
                var bodyType = action.BodyParameter?.Type;
                if (bodyType is not null)
                {
                    Track(bodyType, owner, isBody: true);
                }

                foreach (var response in action.ResponseTypes)
                {
                    if (response.Type is not null)
                    {
                        Track(response.Type, owner, isBody: false);
                    }
                }
            }
        }

        foreach (var endpoint in payload.Endpoints)
        {
            var owner = $"{endpoint.HttpMethod} {endpoint.Route}";
            var bodyType = endpoint.BodyParameter?.Type;
            if (bodyType is not null)
            {
                Track(bodyType, owner, isBody: true);
            }

            foreach (var response in endpoint.ResponseTypes)
            {
                if (response.Type is not null)
                {
                    Track(response.Type, owner, isBody: false);
                }
            }
        }

        foreach (var service in payload.Services.Concat(payload.Repositories))
        {
            if (service.DomainEntityType is not null)
            {
                var entityModel = GetOrAdd(service.DomainEntityType);
                if (entityModel is not null)
                {
                    // An entity is attributed to the service's interface name, else its first
                    // implementation, else a fixed placeholder.
                    var via = service.InterfaceName ?? service.Implementations.FirstOrDefault() ?? "unknown-dependency";
                    entityModel.UsedAsRepositoryEntityIn.Add(via);
                }
            }
        }

        // Sorting uses the simple name, so two types with the same name in different namespaces
        // both appear, adjacent, in dictionary order between them.
        return byName.Values
            .OrderBy(m => m.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Turns a type display name into its metadata name and resolves it via the shared compilation.
    /// </summary>
    private static (string? fqn, INamedTypeSymbol? symbol) ResolveLeafSymbol(string? displayName, Compilation compilation)
    {
        if (string.IsNullOrEmpty(displayName))
        {
            return (null, null);
        }

        // Only the outer type is kept; "List<Order>" resolves "List`1", which is not a source
        // type, so the element type is never tracked.
        var leaf = ToMetadataName(displayName);
        // GetTypeByMetadataName returns null both when no type matches and when several referenced
        // assemblies define the same name, and either case drops the type.
        var symbol = compilation.GetTypeByMetadataName(leaf);
        // The key is the resolved symbol's display name, so "Page<Book>" and "Page<Author>" both
        // resolve to "Page`1" and share one node.
        return symbol is null ? (null, null) : (symbol.ToDisplayString(), symbol);
    }

    /// <summary>
    /// Drops a nullable marker and replaces a generic argument list with its arity, so
    /// "Ns.Page<Ns.Book>?" becomes "Ns.Page`1".
    /// </summary>
    internal static string ToMetadataName(string displayName)
    {
        displayName = displayName.TrimEnd('?');
        var angle = displayName.IndexOf('<');
        if (angle < 0) return displayName;

        // Arity starts at one and counts only commas at depth one, so "Ns.Map<Ns.A, Ns.Pair<Ns.B,
        // Ns.C>>" gives arity 2 and "Ns.Map`2".
        int depth = 0, arity = 1;
        foreach (var c in displayName[angle..])
        {
            if (c == '<') depth++;
            else if (c == '>') depth--;
            else if (c == ',' && depth == 1) arity++;
        }
        return $"{displayName[..angle]}`{arity}";
    }

    private static bool IsUserModelCandidate(INamedTypeSymbol symbol)
    {
        // Requires source declarations, which excludes framework and package types, and accepts
        // classes, structs (records included) and interfaces.
        return !symbol.DeclaringSyntaxReferences.IsEmpty
            && symbol.TypeKind is TypeKind.Class or TypeKind.Struct or TypeKind.Interface;
    }

    private static ModelNode BuildModelNode(INamedTypeSymbol symbol)
    {
        var kind = symbol.TypeKind switch
        {
            TypeKind.Class => symbol.IsRecord ? "record" : "class",
            TypeKind.Struct => symbol.IsRecord ? "record struct" : "struct",
            TypeKind.Interface => "interface",
            TypeKind.Enum => "enum",
            _ => symbol.TypeKind.ToString()
        };

        var model = new ModelNode
        {
            Name = symbol.Name,
            FullyQualifiedName = symbol.ToDisplayString(),
            Kind = kind,
            FilePath = symbol.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath
        };

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Walks from the type up its base chain, stopping before object, with derived members
        // first. The name set keeps the most derived public property when a base declares one with
        // the same name. Interfaces have no base type, so only their own properties are collected.
        for (var current = symbol; current is not null && current.SpecialType != SpecialType.System_Object; current = current.BaseType)
        {
            foreach (var property in current.GetMembers().OfType<IPropertySymbol>())
            {
                if (property.DeclaredAccessibility != Accessibility.Public || !seen.Add(property.Name))
                {
                    continue;
                }

                model.Properties.Add(new ModelPropertyNode
                {
                    Name = property.Name,
                    Type = property.Type.ToDisplayString(),
                    IsNullable = property.NullableAnnotation == NullableAnnotation.Annotated
                                 || property.Type.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T
                });
            }
        }

        return model;
    }
}
