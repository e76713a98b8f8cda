/*
 * Sorts the parameters of one action method into the route, query, header, body and other buckets
 * of a ParameterBindingResult. Classify first records every route-template parameter, typed from
 * the method parameter of the same name compared case-insensitively. It then walks the method's
 * parameters: a binding attribute found by GetExplicitSource picks the bucket, and otherwise
 * IsSimpleType and the HTTP method pick an inferred one. ToParamNode builds each entry and tags it
 * as "explicit-attribute" or "inferred-default".
 */
using Microsoft.CodeAnalysis;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Classifies controller action parameters into route, query, header, body, and service bindings.
/// </summary>
public static class ParameterBindingAnalyzer
{
    /// <summary>
    /// Matched ordinally against a type's display string or its metadata name, so both the keyword
    /// form and the full name are listed; enums are accepted separately in IsSimpleType and need no
    /// entry here.
    /// </summary>
    private static readonly HashSet<string> SimpleTypeNames = new(StringComparer.Ordinal)
    {
        "string", "System.String",
        "int", "System.Int32",
        "long", "System.Int64",
        "short", "System.Int16",
        "byte", "System.Byte",
        "bool", "System.Boolean",
        "decimal", "System.Decimal",
        "double", "System.Double",
        "float", "System.Single",
        "System.Guid",
        "System.DateTime", "System.DateTimeOffset",
        "System.DateOnly", "System.TimeOnly",
        "char", "System.Char",
    };

    public static ParameterBindingResult Classify(
        IMethodSymbol method,
        List<RouteParameterNode> routeTemplateParams,
        string httpMethod)
    {
        var result = new ParameterBindingResult();

        // Case-insensitive, so a parameter named "Id" counts as the template's "{id}".
        var routeParamNames = new HashSet<string>(
            routeTemplateParams.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);

        // Each template parameter is emitted even when no method parameter matches it; its Type is
        // then null.
        foreach (var routeParam in routeTemplateParams)
        {
            var match = method.Parameters.FirstOrDefault(p =>
                string.Equals(p.Name, routeParam.Name, StringComparison.OrdinalIgnoreCase));
            result.RouteParameters.Add(new RouteParameterNode
            {
                Name = routeParam.Name,
                Type = match?.Type.ToDisplayString(),
                Constraint = routeParam.Constraint,
            });
        }

        foreach (var parameter in method.Parameters)
        {
            var explicitSource = GetExplicitSource(parameter);
            // An unattributed parameter named in the template was already added by the loop above,
            // so it is skipped here to avoid a second entry. An attributed one still reaches the
            // switch.
            if (explicitSource is null && routeParamNames.Contains(parameter.Name))
            {
                continue;
            }

            switch (explicitSource)
            {
                case "route":
                    // [FromRoute] on a name the template already lists adds nothing; a name the
                    // template lacks is added with no constraint.
                    if (!result.RouteParameters.Any(r =>
                        string.Equals(r.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.RouteParameters.Add(new RouteParameterNode
                        {
                            Name = parameter.Name,
                            Type = parameter.Type.ToDisplayString(),
                            Constraint = null,
                        });
                    }
                    break;
                case "query":
                    result.QueryParameters.Add(ToParamNode(parameter, "explicit-attribute"));
                    break;
                case "header":
                    result.HeaderParameters.Add(ToParamNode(parameter, "explicit-attribute"));
                    break;
                case "body":
                    // Each body or form parameter overwrites this slot, so when several carry such
                    // attributes only the last one is kept.
                    result.BodyParameter = ToParamNode(parameter, "explicit-attribute");
                    break;
                case "services":
                    result.OtherParameters.Add(ToParamNode(parameter, "explicit-attribute"));
                    break;
                default:
                    // For an unattributed parameter, a simple type goes to the query whatever the
                    // verb. A complex type becomes the body only for the exact uppercase strings
                    // POST, PUT or PATCH, and only if the body is still empty; any later complex
                    // ones go to other. Example: POST with (int page, OrderDto dto, Filter f)
                    // gives page as query, dto as body and f as other.
                    if (IsSimpleType(parameter.Type))
                    {
                        result.QueryParameters.Add(ToParamNode(parameter, "inferred-default"));
                    }
                    else if (httpMethod is "POST" or "PUT" or "PATCH")
                    {
                        if (result.BodyParameter is null)
                        {
                            result.BodyParameter = ToParamNode(parameter, "inferred-default");
                        }
                        else
                        {
                            result.OtherParameters.Add(ToParamNode(parameter, "inferred-default"));
                        }
                    }
                    else
                    {
                        result.OtherParameters.Add(ToParamNode(parameter, "inferred-default"));
                    }
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Attributes are tested in this order and the first match wins; [FromForm] also maps to
    /// "body".
    /// </summary>
    private static string? GetExplicitSource(IParameterSymbol parameter)
    {
        if (AttributeHelpers.HasAttribute(parameter, WellKnownSymbols.FromRouteAttribute))
        {
            return "route";
        }

        if (AttributeHelpers.HasAttribute(parameter, WellKnownSymbols.FromQueryAttribute))
        {
            return "query";
        }

        if (AttributeHelpers.HasAttribute(parameter, WellKnownSymbols.FromHeaderAttribute))
        {
            return "header";
        }

        if (AttributeHelpers.HasAttribute(parameter, WellKnownSymbols.FromBodyAttribute))
        {
            return "body";
        }

        if (AttributeHelpers.HasAttribute(parameter, WellKnownSymbols.FromFormAttribute))
        {
            return "body";
        }

        if (AttributeHelpers.HasAttribute(parameter, WellKnownSymbols.FromServicesAttribute))
        {
            return "services";
        }

        return null;
    }

    private static bool IsSimpleType(ITypeSymbol type)
    {
        // Nullable value types such as int? are unwrapped, and nullable reference annotations such
        // as string? dropped, so that they classify like their underlying type.
        var unwrapped = type.WithNullableAnnotation(NullableAnnotation.NotAnnotated);
        // Nullable<T> is recognised through its original definition, so that int? is classified by
        // its type argument, int.
        if (unwrapped is INamedTypeSymbol named && named.OriginalDefinition?.SpecialType == SpecialType.System_Nullable_T)
        {
            unwrapped = named.TypeArguments[0];
        }

        if (unwrapped.TypeKind == TypeKind.Enum)
        {
            return true;
        }

        // Example: Guid? unwraps to Guid, whose display string "System.Guid" is in the set.
        var displayName = unwrapped.ToDisplayString();
        return SimpleTypeNames.Contains(displayName) || SimpleTypeNames.Contains(unwrapped.MetadataName);
    }

    /// <summary>
    /// IsOptional is true for a parameter with a default value or one annotated as nullable.
    /// DefaultValue is the text of an explicit default, and null when the default itself is null.
    /// </summary>
    private static ParameterNode ToParamNode(IParameterSymbol parameter, string source)
    {
        return new ParameterNode
        {
            Name = parameter.Name,
            Type = parameter.Type.ToDisplayString(),
            Source = source,
            IsOptional = parameter.IsOptional || parameter.NullableAnnotation == NullableAnnotation.Annotated,
            DefaultValue = parameter.HasExplicitDefaultValue ? parameter.ExplicitDefaultValue?.ToString() : null,
        };
    }
}
