/*
 * Holds fully-qualified metadata names of ASP.NET Core, EF Core, DI, MediatR, AutoMapper and
 * FluentValidation types and attributes, plus static lookup tables that map HTTP-verb attributes,
 * ControllerBase helper names, Minimal API Map calls, service-registration calls and
 * DbSet/IQueryable method names to verbs, status codes, lifetimes and operation kinds. Names use
 * the metadata form: the namespace joined by dots to the type name, with a backtick and the
 * generic arity appended for generic types. Nothing here holds mutable state. ServiceAnalyzer
 * reads only DbContext, passing it to AttributeHelpers.IsOrDerivesFrom to tell repositories from
 * services.
 */
namespace RoslynAstCli.Analysis;

/// <summary>
/// Fully-qualified metadata names for every Microsoft ASP.NET Core / EF Core / framework
/// symbol this tool needs to recognize — the bridge between the raw AST and the resolved
/// semantic model (avoids hardcoding any project's own namespaces: detection is always by
/// these Microsoft-provided base types/attributes, never by a project's own names).
/// </summary>
public static class WellKnownSymbols
{
    // Controllers & routing
    public const string ControllerBase = "Microsoft.AspNetCore.Mvc.ControllerBase";
    /// <summary>
    /// Controller derives from ControllerBase and adds view support, so a controller with views
    /// also derives from ControllerBase.
    /// </summary>
    public const string Controller = "Microsoft.AspNetCore.Mvc.Controller";
    /// <summary>
    /// In ASP.NET Core this attribute turns on API behaviours such as automatic model-validation
    /// responses and inferred binding sources.
    /// </summary>
    public const string ApiControllerAttribute = "Microsoft.AspNetCore.Mvc.ApiControllerAttribute";
    public const string ControllerAttribute = "Microsoft.AspNetCore.Mvc.ControllerAttribute";
    /// <summary>
    /// A type carrying NonController is excluded from controller discovery in ASP.NET Core even
    /// when it derives from ControllerBase.
    /// </summary>
    public const string NonControllerAttribute = "Microsoft.AspNetCore.Mvc.NonControllerAttribute";
    /// <summary>
    /// A public controller method carrying NonAction is not treated as an action by ASP.NET Core.
    /// </summary>
    public const string NonActionAttribute = "Microsoft.AspNetCore.Mvc.NonActionAttribute";

    // HTTP method attributes
    public const string HttpGetAttribute = "Microsoft.AspNetCore.Mvc.HttpGetAttribute";
    /// <summary>
    /// The seven constants from HttpGetAttribute to HttpOptionsAttribute are the keys of
    /// HttpMethodAttributeToVerb below, so changing one of their string values changes that table's
    /// key as well.
    /// </summary>
    public const string HttpPostAttribute = "Microsoft.AspNetCore.Mvc.HttpPostAttribute";
    public const string HttpPutAttribute = "Microsoft.AspNetCore.Mvc.HttpPutAttribute";
    public const string HttpDeleteAttribute = "Microsoft.AspNetCore.Mvc.HttpDeleteAttribute";
    public const string HttpPatchAttribute = "Microsoft.AspNetCore.Mvc.HttpPatchAttribute";
    public const string HttpHeadAttribute = "Microsoft.AspNetCore.Mvc.HttpHeadAttribute";
    public const string HttpOptionsAttribute = "Microsoft.AspNetCore.Mvc.HttpOptionsAttribute";
    /// <summary>
    /// AcceptVerbs has no entry in HttpMethodAttributeToVerb; its verbs are passed as constructor
    /// arguments, so no single verb follows from its name.
    /// </summary>
    public const string AcceptVerbsAttribute = "Microsoft.AspNetCore.Mvc.AcceptVerbsAttribute";
    /// <summary>
    /// Route carries a route template but no HTTP verb.
    /// </summary>
    public const string RouteAttribute = "Microsoft.AspNetCore.Mvc.RouteAttribute";

    // Parameter source attributes
    public const string FromRouteAttribute = "Microsoft.AspNetCore.Mvc.FromRouteAttribute";
    /// <summary>
    /// FromQuery and the other From*Attribute names mark where ASP.NET Core binds an action
    /// parameter from: route, query string, header, body or form.
    /// </summary>
    public const string FromQueryAttribute = "Microsoft.AspNetCore.Mvc.FromQueryAttribute";
    public const string FromHeaderAttribute = "Microsoft.AspNetCore.Mvc.FromHeaderAttribute";
    public const string FromBodyAttribute = "Microsoft.AspNetCore.Mvc.FromBodyAttribute";
    public const string FromFormAttribute = "Microsoft.AspNetCore.Mvc.FromFormAttribute";
    /// <summary>
    /// FromServices marks a parameter that is resolved from the DI container instead of from the
    /// request.
    /// </summary>
    public const string FromServicesAttribute = "Microsoft.AspNetCore.Mvc.FromServicesAttribute";
    /// <summary>
    /// ProducesResponseType declares a status code, and optionally a body type, that an action may
    /// return.
    /// </summary>
    public const string ProducesResponseTypeAttribute = "Microsoft.AspNetCore.Mvc.ProducesResponseTypeAttribute";

    // Action result types (the action-method RETURN types a controller advertises its HTTP response behavior by)
    public const string IActionResult = "Microsoft.AspNetCore.Mvc.IActionResult";
    /// <summary>
    /// The backtick and 1 give the generic arity, so this names ActionResult&lt;T&gt; with one type
    /// parameter, not the non-generic ActionResult on the next line.
    /// </summary>
    public const string ActionResultOfT = "Microsoft.AspNetCore.Mvc.ActionResult`1";
    /// <summary>
    /// The non-generic ActionResult implements IActionResult.
    /// </summary>
    public const string ActionResult = "Microsoft.AspNetCore.Mvc.ActionResult";

    // Authorization
    public const string AuthorizeAttribute = "Microsoft.AspNetCore.Authorization.AuthorizeAttribute";
    /// <summary>
    /// On ASP.NET Core endpoints AllowAnonymous bypasses Authorize requirements.
    /// </summary>
    public const string AllowAnonymousAttribute = "Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute";

    // Minimal APIs
    public const string IEndpointRouteBuilder = "Microsoft.AspNetCore.Routing.IEndpointRouteBuilder";
    /// <summary>
    /// Results and TypedResults are the Minimal API static factories for responses such as Ok or
    /// NotFound; TypedResults returns concrete result types.
    /// </summary>
    public const string ResultsStaticClass = "Microsoft.AspNetCore.Http.Results";
    public const string TypedResultsStaticClass = "Microsoft.AspNetCore.Http.TypedResults";

    // DI / EF Core / HTTP / config / identity / mediator / mapper framework types
    public const string IServiceCollection = "Microsoft.Extensions.DependencyInjection.IServiceCollection";
    /// <summary>
    /// The only constant the shown ServiceAnalyzer reads: a dependency is classified as a
    /// repository when its type derives from this, or when one of its implementations has a
    /// constructor parameter or field whose type does, so changing the string changes every
    /// classification.
    /// </summary>
    public const string DbContext = "Microsoft.EntityFrameworkCore.DbContext";
    public const string SystemException = "System.Exception";
    /// <summary>
    /// DbSet`1 is DbSet&lt;TEntity&gt;, with one generic parameter.
    /// </summary>
    public const string DbSetOfT = "Microsoft.EntityFrameworkCore.DbSet`1";
    public const string DbContextOptions = "Microsoft.EntityFrameworkCore.DbContextOptions";
    public const string HttpClient = "System.Net.Http.HttpClient";
    public const string IHttpClientFactory = "System.Net.Http.IHttpClientFactory";
    public const string IConfiguration = "Microsoft.Extensions.Configuration.IConfiguration";
    /// <summary>
    /// IOptions, IOptionsSnapshot and IOptionsMonitor each take one generic parameter, the bound
    /// options type.
    /// </summary>
    public const string IOptionsOfT = "Microsoft.Extensions.Options.IOptions`1";
    public const string IOptionsSnapshotOfT = "Microsoft.Extensions.Options.IOptionsSnapshot`1";
    public const string IOptionsMonitorOfT = "Microsoft.Extensions.Options.IOptionsMonitor`1";
    public const string ClaimsPrincipal = "System.Security.Claims.ClaimsPrincipal";
    public const string MediatRSender = "MediatR.ISender";
    public const string MediatRMediator = "MediatR.IMediator";
    public const string MediatRPublisher = "MediatR.IPublisher";
    /// <summary>
    /// IRequestHandler`2 has request and response type parameters; IRequestHandler`1 on the next
    /// line takes only the request, for handlers with no response value.
    /// </summary>
    public const string MediatRRequestHandlerOfT2 = "MediatR.IRequestHandler`2";
    public const string MediatRRequestHandlerOfT1 = "MediatR.IRequestHandler`1";
    public const string MediatRNotificationHandlerOfT = "MediatR.INotificationHandler`1";
    public const string AutoMapperIMapper = "AutoMapper.IMapper";
    /// <summary>
    /// IValidator`1 is the validator for one model type.
    /// </summary>
    public const string FluentValidationIValidatorOfT = "FluentValidation.IValidator`1";

    // Middleware
    public const string IApplicationBuilder = "Microsoft.AspNetCore.Builder.IApplicationBuilder";
    /// <summary>
    /// A class implementing IMiddleware is resolved from DI and invoked through its InvokeAsync
    /// method for each request.
    /// </summary>
    public const string IMiddleware = "Microsoft.AspNetCore.Http.IMiddleware";

    // Filters
    public const string IActionFilter = "Microsoft.AspNetCore.Mvc.Filters.IActionFilter";
    /// <summary>
    /// Each filter kind is listed both as its synchronous interface and as its Async counterpart,
    /// since a filter may implement either.
    /// </summary>
    public const string IAsyncActionFilter = "Microsoft.AspNetCore.Mvc.Filters.IAsyncActionFilter";
    public const string IAuthorizationFilter = "Microsoft.AspNetCore.Mvc.Filters.IAuthorizationFilter";
    public const string IAsyncAuthorizationFilter = "Microsoft.AspNetCore.Mvc.Filters.IAsyncAuthorizationFilter";
    public const string IExceptionFilter = "Microsoft.AspNetCore.Mvc.Filters.IExceptionFilter";
    public const string IAsyncExceptionFilter = "Microsoft.AspNetCore.Mvc.Filters.IAsyncExceptionFilter";
    /// <summary>
    /// ServiceFilter resolves its filter type from the DI container; TypeFilter creates the filter
    /// instance, filling constructor arguments from DI.
    /// </summary>
    public const string ServiceFilterAttribute = "Microsoft.AspNetCore.Mvc.ServiceFilterAttribute";
    public const string TypeFilterAttribute = "Microsoft.AspNetCore.Mvc.TypeFilterAttribute";

    /// <summary>Maps an HTTP-verb attribute's fully-qualified name to its verb string.</summary>
    public static readonly IReadOnlyDictionary<string, string> HttpMethodAttributeToVerb =
        new Dictionary<string, string>
        {
            [HttpGetAttribute] = "GET",
            [HttpPostAttribute] = "POST",
            [HttpPutAttribute] = "PUT",
            [HttpDeleteAttribute] = "DELETE",
            [HttpPatchAttribute] = "PATCH",
            [HttpHeadAttribute] = "HEAD",
            [HttpOptionsAttribute] = "OPTIONS",
        };

    /// <summary>
    /// Maps a ControllerBase response-helper method name to its inferred status code
    /// (or -1 for <c>StatusCode()</c>, whose code only appears as a literal argument,
    /// not inferable from the method name alone).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> ControllerHelperMethodStatusCodes =
        new Dictionary<string, int>
        {
            ["Ok"] = 200,
            ["Created"] = 201,
            ["CreatedAtAction"] = 201,
            ["CreatedAtRoute"] = 201,
            ["Accepted"] = 202,
            ["AcceptedAtAction"] = 202,
            ["AcceptedAtRoute"] = 202,
            ["NoContent"] = 204,
            ["BadRequest"] = 400,
            ["ValidationProblem"] = 400,
            ["Unauthorized"] = 401,
            ["Forbid"] = 403,
            ["NotFound"] = 404,
            ["Conflict"] = 409,
            ["UnprocessableEntity"] = 422,
            // StatusCode(int) - literal code comes from its own argument, not this table.
            ["StatusCode"] = -1,
        };

    /// <summary>Minimal-APIs <c>Map&lt;Verb&gt;</c> call names → verb strings.</summary>
    public static readonly IReadOnlyDictionary<string, string> MinimalApiMapMethodToVerb =
        new Dictionary<string, string>
        {
            ["MapGet"] = "GET",
            ["MapPost"] = "POST",
            ["MapPut"] = "PUT",
            ["MapDelete"] = "DELETE",
            ["MapPatch"] = "PATCH",
        };

    /// <summary><c>IServiceCollection.Add*</c> extension-method names → lifetime strings.</summary>
    public static readonly IReadOnlyDictionary<string, string> ServiceCollectionMethodToLifetime =
        new Dictionary<string, string>
        {
            ["AddSingleton"] = "Singleton",
            ["AddScoped"] = "Scoped",
            ["AddTransient"] = "Transient",
        };

    /// <summary>
    /// Operation classification for a <c>DbSet&lt;T&gt;</c>/<c>IQueryable&lt;T&gt;</c> member
    /// invocation, for data-access enrichment.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DbOperationKindByMethodName =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Add"] = "add",
            ["AddAsync"] = "add",
            ["AddRange"] = "add",
            ["AddRangeAsync"] = "add",
            ["Update"] = "update",
            ["UpdateRange"] = "update",
            ["Remove"] = "remove",
            ["RemoveRange"] = "remove",
            ["SaveChanges"] = "save",
            ["SaveChangesAsync"] = "save",
            ["Find"] = "query",
            ["FindAsync"] = "query",
            ["Where"] = "query",
            ["FirstOrDefault"] = "query",
            ["FirstOrDefaultAsync"] = "query",
            ["SingleOrDefault"] = "query",
            ["SingleOrDefaultAsync"] = "query",
            ["ToList"] = "query",
            ["ToListAsync"] = "query",
            ["ToArray"] = "query",
            ["ToArrayAsync"] = "query",
            ["CountAsync"] = "query",
            ["Count"] = "query",
            ["AnyAsync"] = "query",
            ["Any"] = "query",
            ["Include"] = "query",
            ["AsNoTracking"] = "query",
        };
}
