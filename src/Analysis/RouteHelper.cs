using System.Text.RegularExpressions;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Combines controller and action route templates per ASP.NET Core routing rules.
/// Supports the <c>[controller]</c> and <c>[action]</c> token replacement.
/// </summary>
public static class RouteHelper
{
    /// <summary>
    /// Combines controller prefix, controller name, action template, and action name into a route
    /// with a single leading slash.
    /// </summary>
    public static string? Combine(string? controllerPrefix, string controllerName, string? actionTemplate, string actionName)
    {
        // The suffix is removed regardless of case, so "UsersController" becomes "Users". A class
        // named exactly "Controller" keeps its name instead of becoming empty.
        var routeControllerName = controllerName.EndsWith("Controller", StringComparison.OrdinalIgnoreCase) && controllerName.Length > "Controller".Length
            ? controllerName[..^"Controller".Length]
            : controllerName;

        var controllerRoute = ReplaceTokens(controllerPrefix, routeControllerName, actionName);
        var actionRoute = ReplaceTokens(actionTemplate, routeControllerName, actionName);

        // An action template that starts with "/" or "~/" is absolute and ignores the controller
        // prefix.
        if (actionRoute is not null && (actionRoute.StartsWith('/') || actionRoute.StartsWith("~/")))
        {
            return Normalize(actionRoute.TrimStart('~'));
        }

        // Null means no route attribute was present at either level. An empty template is
        // different and normalizes to "/".
        if (controllerRoute is null && actionRoute is null)
        {
            return null;
        }

        // Empty parts are skipped, so prefix "api/[controller]" with action "{id}" on
        // UsersController gives "/api/Users/{id}".
        return Normalize(string.Join("/", new[] { controllerRoute, actionRoute }.Where(s => !string.IsNullOrEmpty(s))));
    }

    private static string Normalize(string route)
    {
        // Forces exactly one leading slash and no trailing slash, then collapses any doubled
        // slashes left inside the route.
        route = "/" + route.Trim('/');
        while (route.Contains("//"))
        {
            route = route.Replace("//", "/");
        }

        return route;
    }

    /// <summary>
    /// Extracts route parameter names and explicit constraints such as {id:int}, {id:guid}.
    /// </summary>
    public static List<RouteParameterNode> ExtractRouteParameters(string route)
    {
        var result = new List<RouteParameterNode>();
        if (string.IsNullOrEmpty(route))
        {
            return result;
        }

        foreach (Match match in RouteParamRegex.Matches(route))
        {
            result.Add(new RouteParameterNode
            {
                Name = match.Groups["name"].Value,
                Constraint = match.Groups["constraint"].Success ? match.Groups["constraint"].Value : null,
            });
        }

        return result;
    }

    /// <summary>Matches {name}, {name:constraint}, {name:constraint=default}, catch-all {*name}, and optional {name?}.</summary>
    private static readonly Regex RouteParamRegex = new(
        @"\{(?<catchall>\*{1,2})?(?<name>[A-Za-z_][A-Za-z0-9_]*)(?::(?<constraint>[^=}]+?))?(?:=(?<default>[^}]*))?\??\}",
        RegexOptions.Compiled);

    private static string? ReplaceTokens(string? template, string controllerName, string actionName)
    {
        if (template is null)
        {
            return null;
        }

        return template
            .Replace("[controller]", controllerName, StringComparison.OrdinalIgnoreCase)
            .Replace("[action]", actionName, StringComparison.OrdinalIgnoreCase);
    }
}
