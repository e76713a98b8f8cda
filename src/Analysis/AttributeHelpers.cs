/*
 * Resolves attributes, base types and interfaces on Roslyn symbols by comparing a
 * namespace-qualified name string rather than symbol identity. Each candidate name is the
 * namespace display string, a dot and the type's MetadataName, or the bare MetadataName in the
 * global namespace; generic types therefore carry their arity suffix, as in
 * System.Collections.Generic.List`1. The literal-argument readers pull string, int or string-array
 * constants out of an attribute found this way. They return null or an empty list whenever the
 * argument's shape does not match.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Attribute and type lookup helpers matching by fully qualified name.
/// </summary>
public static class AttributeHelpers
{
    public static bool HasAttribute(ISymbol symbol, string fullyQualifiedAttributeName)
        => GetAttribute(symbol, fullyQualifiedAttributeName) is not null;

    /// <summary>
    /// Returns the first match in GetAttributes order; later matching attributes on the same symbol
    /// are ignored here but are all yielded by GetAttributes.
    /// </summary>
    public static AttributeData? GetAttribute(ISymbol symbol, string fullyQualifiedAttributeName)
    {
        foreach (var a in symbol.GetAttributes())
            if (MatchesType(a.AttributeClass, fullyQualifiedAttributeName))
                return a;

        return null;
    }

    public static IEnumerable<AttributeData> GetAttributes(ISymbol symbol, string fullyQualifiedAttributeName)
        => symbol.GetAttributes().Where(a => MatchesType(a.AttributeClass, fullyQualifiedAttributeName));

    /// <summary>
    /// Walks the attribute class and then each base class, so an attribute deriving from the named
    /// one also matches; a null attribute class yields false.
    /// </summary>
    private static bool MatchesType(INamedTypeSymbol? type, string fullyQualifiedName)
    {
        for (var t = type; t is not null; t = t.BaseType)
            if (t.ContainingNamespace is { IsGlobalNamespace: false } ns
                ? $"{ns.ToDisplayString()}.{t.MetadataName}" == fullyQualifiedName
                : t.MetadataName == fullyQualifiedName)
                return true;

        return false;
    }

    /// <summary>
    /// Checks the type itself and its base classes only; implemented interfaces are never visited,
    /// which is what ImplementsInterface covers.
    /// </summary>
    public static bool IsOrDerivesFrom(ITypeSymbol type, string fullyQualifiedTypeName)
    {
        for (var t = type; t is not null; t = t.BaseType)
        {
            var fqn = t.ContainingNamespace is { IsGlobalNamespace: false } ns
                ? $"{ns.ToDisplayString()}.{t.MetadataName}"
                : t.MetadataName;

            if (fqn == fullyQualifiedTypeName)
                return true;
        }

        return false;
    }

    /// <summary>
    /// AllInterfaces includes interfaces inherited through base types and through other interfaces.
    /// </summary>
    public static bool ImplementsInterface(ITypeSymbol? type, string fullyQualifiedInterfaceName)
    {
        if (type is null)
            return false;

        foreach (var iface in type.AllInterfaces)
        {
            var fqn = iface.ContainingNamespace is { IsGlobalNamespace: false } ns
                ? $"{ns.ToDisplayString()}.{iface.MetadataName}"
                : iface.MetadataName;

            if (fqn == fullyQualifiedInterfaceName)
                return true;
        }

        return false;
    }

    public static string? GetFirstLiteralStringArg(AttributeData attr)
    {
        if (attr.ConstructorArguments.Length == 0)
            return null;

        var arg = attr.ConstructorArguments[0];
        // A null literal, or a primitive of another type such as an int, gives null.
        return arg.Kind == TypedConstantKind.Primitive ? arg.Value as string : null;
    }

    public static string? GetNamedLiteralStringArg(AttributeData attr, string name)
    {
        foreach (var kvp in attr.NamedArguments)
        {
            if (kvp.Key != name)
                continue;

            if (kvp.Value.Kind == TypedConstantKind.Primitive)
                return kvp.Value.Value as string;
        }

        return null;
    }

    public static int? GetFirstLiteralIntArg(AttributeData attr)
    {
        if (attr.ConstructorArguments.Length == 0)
            return null;

        var arg = attr.ConstructorArguments[0];
        // Only a boxed int matches, so a long or short constructor argument returns null.
        return arg.Kind == TypedConstantKind.Primitive && arg.Value is int i ? i : null;
    }

    public static List<string> GetLiteralStringArrayArg(AttributeData attr, int constructorIndex)
    {
        var result = new List<string>();
        // An index past the last constructor argument, e.g. 1 when there is a single argument,
        // gives an empty list instead of throwing.
        if (attr.ConstructorArguments.Length <= constructorIndex)
            return result;

        var arg = attr.ConstructorArguments[constructorIndex];
        if (arg.Kind != TypedConstantKind.Array)
            return result;

        // Non-string or null array elements are skipped, so the list can be shorter than the
        // array.
        foreach (var item in arg.Values)
            if (item.Kind == TypedConstantKind.Primitive && item.Value is string s)
                result.Add(s);

        return result;
    }
}
