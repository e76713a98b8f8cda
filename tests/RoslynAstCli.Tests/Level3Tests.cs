/*
 * Runs the Level 3 analysis against a sample web project and checks each section of the payload.
 * These cover project metadata, controllers and their actions, parameter binding, authorization,
 * response types, minimal API endpoints, services and repositories, DI registrations, models,
 * execution flows and the component hierarchy. All tests in the "sample" collection share one
 * fixture, so the payload is read rather than rebuilt per test. They look entries up through the
 * fixture's Action(name) and Endpoint(verb, route) helpers. RouteHelperTests, at the end, call the
 * pure route functions directly without the fixture.
 */
using RoslynAstCli.Analysis;
using Xunit;

namespace RoslynAstCli.Tests;

/// <summary>Jobs 4 to 10, the baseline sections, and the binding and response rules they rest on.</summary>
[Collection("sample")]
public class Level3Tests(SampleFixture sample)
{
    [Fact]
    public void ProjectMetadata()
    {
        var project = sample.Payload.Project;

        Assert.Equal("Shop.Web", project.Name);
        Assert.EndsWith("Shop.Web.csproj", project.Path);
        Assert.Equal(["net10.0"], project.TargetFrameworks);
        Assert.Equal(["Shop.Core"], project.ProjectReferences);
        Assert.Equal(["Shop.Core", "Shop.Web"], project.Namespaces);
        Assert.Equal("Microsoft.NET.Sdk.Web", project.Sdk);
    }

    [Fact]
    public void ControllersAndActions()
    {
        // The sample has exactly one controller. Its roles come from the controller-level
        // attribute.
        var controller = Assert.Single(sample.Payload.Controllers);
        Assert.Equal("base-type+attribute", controller.DiscoveredVia);
        Assert.Equal(["Admin", "Editor"], controller.Authorization.Roles);
        Assert.Equal(6, controller.ConstructorDependencies.Count);

        var get = sample.Action("Get");
        // The action route is the controller prefix combined with the action template, with
        // [controller] resolved to "Books".
        Assert.Equal("/api/Books/{id:int}", get.Route);
        Assert.Equal(["GET"], get.HttpMethods);
        Assert.Equal("int", Assert.Single(get.RouteParameters).Type);
        Assert.Contains(get.ResponseTypes, r => r is { StatusCode: 404, Source: "ProducesResponseType" });
        // A 401 is added by authorization inference alongside the declared 404.
        Assert.Contains(get.ResponseTypes, r => r is { StatusCode: 401, Source: "authorization-inference" });
        Assert.Contains(get.Invocations, i => i is { MethodName: "GetAsync", TargetKind: "service", IsAwaited: true });
        // The null check on the service result is recorded as a guard clause, and its service
        // branch points back at the awaited GetAsync call.
        Assert.Equal("book == null", Assert.Single(get.Branches, b => b.Kind == "guard-clause").ConditionText);
        Assert.Equal("_books.GetAsync", Assert.Single(get.ServiceBranches).GuardedInvocation.Expression);

        Assert.Equal("/api/Books/{id:int}/Details", sample.Action("Details").Route);
        Assert.Equal(["CanDelete"], sample.Action("Delete").Authorization.Policies);
        Assert.Contains(sample.Action("Delete").Exceptions, e => e is { Kind: "throw", ExceptionType: "System.UnauthorizedAccessException" });
        // Branch kinds keep source order, so try comes before catch, and catch before finally.
        Assert.Equal(["try", "catch", "finally"], sample.Action("Create").Branches.Select(b => b.Kind).Where(k => k is "try" or "catch" or "finally"));
        Assert.Equal(["switch-case", "switch-default"], sample.Action("Delete").Branches.Select(b => b.Kind).Where(k => k.StartsWith("switch")));

        // "~/" is absolute, "?" is no part of the constraint, the guard's own condition calls the
        // service, and the private ToPage mapper is no response.
        var shelf = sample.Action("Shelf");
        Assert.Equal("/shelves/{id:int?}", shelf.Route);
        Assert.Equal("int", Assert.Single(shelf.RouteParameters).Constraint);
        Assert.Equal("_books.ExistsAsync", Assert.Single(shelf.ServiceBranches).GuardedInvocation.Expression);
        // The order is asserted exactly: 404 and 200 first, then 401 and 403.
        Assert.Equal([404, 200, 401, 403], shelf.ResponseTypes.Select(r => r.StatusCode));
    }

    [Fact]
    public void ExplicitBindingBeatsInferenceAndTheFirstComplexParameterIsTheBody()
    {
        // An explicit binding attribute makes "page" a query parameter with source
        // explicit-attribute rather than one inferred from its type.
        var list = sample.Action("List");
        Assert.Equal("explicit-attribute", Assert.Single(list.QueryParameters, p => p.Name == "page").Source);
        Assert.Equal("tenant", Assert.Single(list.HeaderParameters).Name);

        var update = sample.Action("Update");
        // In Update, the first complex parameter becomes the inferred body. The second complex
        // parameter, "previous", can't also be a body, so it lands in OtherParameters.
        Assert.Equal("request", update.BodyParameter!.Name);
        Assert.Equal("inferred-default", update.BodyParameter.Source);
        Assert.Equal("previous", Assert.Single(update.OtherParameters).Name);
        Assert.Equal("explicit-attribute", sample.Action("Create").BodyParameter!.Source);
    }

    [Fact]
    public void NullableReferenceParametersBindLikeTheirUnderlyingType()
    {
        // A string? parameter binds as a query value like string, marked optional and with its
        // nullable type text kept.
        Assert.Contains(sample.Action("List").QueryParameters, p => p is { Name: "sort", Type: "string?", IsOptional: true });
        Assert.Contains(sample.Action("Update").QueryParameters, p => p.Name == "note");
        Assert.Contains(sample.Endpoint("GET", "/books/{id:int}").QueryParameters, p => p.Name == "format");
        // Nullable strings must not be mistaken for injected services.
        Assert.DoesNotContain(sample.Payload.Services, s => s.Implementations.Contains("string?") || s.Implementations.Contains("string"));
    }

    [Fact]
    public void AllowAnonymousOverridesTheControllerAuthorizeButKeepsItsRoles()
    {
        var list = sample.Action("List");

        // AllowAnonymous turns off the requirement but keeps the controller's roles on record, and
        // no 401 or 403 is inferred.
        Assert.True(list.Authorization.AllowAnonymous);
        Assert.False(list.Authorization.RequiresAuthorization);
        Assert.Equal(["Admin", "Editor"], list.Authorization.Roles);
        Assert.DoesNotContain(list.ResponseTypes, r => r.StatusCode is 401 or 403);
    }

    [Fact]
    public void ResponseTypesCarryThePayloadTypeAndTheDeclaredStatus()
    {
        Assert.Contains(sample.Action("Get").ResponseTypes, r => r is { StatusCode: 200, Type: "Shop.Core.BookDto", Source: "ProducesResponseType" });
        Assert.Contains(sample.Action("Details").ResponseTypes, r => r is { StatusCode: 200, Type: "Shop.Core.BookDto", Source: "ProducesResponseType" });
        // Without a declared attribute, the 201 and its payload type come from the code's return
        // paths.
        Assert.Contains(sample.Action("Create").ResponseTypes, r => r is { StatusCode: 201, Type: "Shop.Core.BookDto", Source: "branch-inference" });
        Assert.Contains(sample.Action("Create").ResponseTypes, r => r is { StatusCode: 409, Type: "string" });
        Assert.Contains(sample.Endpoint("POST", "/books").ResponseTypes, r => r is { StatusCode: 201, Type: "Shop.Core.BookDto" });
    }

    [Fact]
    public void MinimalApiEndpoints()
    {
        var get = sample.Endpoint("GET", "/books/{id:int}");
        Assert.Equal("lambda", get.HandlerDescription);
        // The type comes from the handler parameter and the constraint from the route template;
        // here both read "int".
        Assert.Equal(("int", "int"), (Assert.Single(get.RouteParameters).Type, get.RouteParameters[0].Constraint));
        Assert.Equal(["Reader"], get.Authorization!.Policies);
        Assert.True(get.Authorization.RequiresAuthorization);
        Assert.Contains(get.ResponseTypes, r => r.StatusCode == 404);
        // The endpoint's FindAsync call targets a dependency classified as a repository.
        Assert.Contains(get.Invocations, i => i.MethodName == "FindAsync" && i.TargetKind == "repository");

        var post = sample.Endpoint("POST", "/books");
        Assert.Equal("Shop.Core.CreateBookRequest", post.BodyParameter!.Type);
        Assert.Equal("books", Assert.Single(post.OtherParameters).Name);
        // The POST endpoint has an authorization object, but it doesn't require authorization.
        Assert.False(post.Authorization!.RequiresAuthorization);
    }

    [Fact]
    public void MethodGroupEndpointIsAnalysedThroughItsMethod()
    {
        var remove = sample.Endpoint("DELETE", "/books/{id:int}");

        // A method-group handler is described as "method-group:" plus the containing type and
        // method. Its body is analysed through that method, which gives the typed route parameter
        // and the 404 then 204 responses.
        Assert.Equal("method-group:Shop.Web.BookEndpoints.Remove", remove.HandlerDescription);
        Assert.Equal("int", Assert.Single(remove.RouteParameters).Type);
        Assert.Equal([404, 204], remove.ResponseTypes.Select(r => r.StatusCode));
        Assert.Contains(remove.Invocations, i => i.MethodName == "RemoveAsync");
    }

    [Fact]
    public void ServicesAndRepositories()
    {
        var bookService = Assert.Single(sample.Payload.Services, s => s.InterfaceName == "Shop.Core.IBookService");
        Assert.Equal(["Shop.Core.BookService"], bookService.Implementations);
        Assert.Equal("service", bookService.Classification);
        // A class registered without an interface appears with a null interface name and itself as
        // the implementation.
        Assert.Contains(sample.Payload.Services, s => s.InterfaceName is null && s.Implementations.SequenceEqual(["Shop.Core.PriceFeed"]));

        var repository = Assert.Single(sample.Payload.Repositories);
        Assert.Equal("Shop.Core.IRepository<Shop.Core.Book>", repository.InterfaceName);
        Assert.Equal(["Shop.Core.BookRepository"], repository.Implementations);
        // The entity comes from the repository's generic argument. The evidence text names the
        // DbContext that marked it as a repository.
        Assert.Equal("Shop.Core.Book", repository.DomainEntityType);
        Assert.Contains("Shop.Core.ShopDbContext", repository.ClassificationEvidence);
    }

    [Fact]
    public void DependencyInjectionRegistrations()
    {
        // Registrations are compared as (service, implementation, lifetime) triples. A
        // self-registered class such as PriceFeed has the same type on both sides.
        var registrations = sample.Payload.Dependencies.Select(d => (d.ServiceType, d.ImplementationType, d.Lifetime)).ToList();

        Assert.Contains(("Shop.Core.IBookService", "Shop.Core.BookService", "Scoped"), registrations);
        Assert.Contains(("Shop.Core.IRepository<Shop.Core.Book>", "Shop.Core.BookRepository", "Scoped"), registrations);
        Assert.Contains(("Shop.Core.PriceFeed", "Shop.Core.PriceFeed", "Singleton"), registrations);
        Assert.Contains(("Shop.Web.AuditFilter", "Shop.Web.AuditFilter", "Transient"), registrations);
        Assert.All(sample.Payload.Dependencies, d => Assert.True(d.StaticallyDetermined));
    }

    [Fact]
    public void Models()
    {
        var request = Assert.Single(sample.Payload.Models, m => m.Name == "CreateBookRequest");
        // Usage lists mix fully qualified action names with "VERB route" keys for endpoints.
        Assert.Contains("Shop.Web.BooksController.Create", request.UsedAsBodyIn);
        Assert.Contains("POST /books", request.UsedAsBodyIn);
        // Properties keep their declaration order: Title before Price.
        Assert.Equal(["Title", "Price"], request.Properties.Select(p => p.Name));

        var dto = Assert.Single(sample.Payload.Models, m => m.Name == "BookDto");
        Assert.Contains("Shop.Web.BooksController.Get", dto.UsedAsResponseIn);
        Assert.True(Assert.Single(dto.Properties, p => p.Name == "Currency").IsNullable);

        var book = Assert.Single(sample.Payload.Models, m => m.Name == "Book");
        Assert.Contains("Shop.Core.IRepository<Shop.Core.Book>", book.UsedAsRepositoryEntityIn);

        // A generic response type and a nullable body type are models too.
        Assert.Contains("Shop.Web.BooksController.Shelf", Assert.Single(sample.Payload.Models, m => m.FullyQualifiedName == "Shop.Core.Page<T>").UsedAsResponseIn);
        Assert.Contains("Shop.Web.BooksController.Shelf", Assert.Single(sample.Payload.Models, m => m.Name == "ShelfQuery").UsedAsBodyIn);
    }

    [Fact]
    public void ExecutionFlowsAndComponentHierarchy()
    {
        var flow = Assert.Single(sample.Payload.ExecutionFlows, f => f.Owner == "Shop.Web.BooksController.Get");
        // The operation id joins the controller class name and the action with an underscore.
        Assert.Equal("BooksController_Get", flow.SwaggerAnchors.OperationId);
        Assert.Equal("/api/Books/{id:int}", flow.SwaggerAnchors.Route);
        Assert.Contains(flow.Steps, s => s.Kind == "guard-clause" && s.ResultingResponse?.StatusCode == 404);
        Assert.Single(flow.ServiceBranches);
        // Endpoint flows are owned by their "VERB route" key and have kind "minimal-api".
        Assert.Contains(sample.Payload.ExecutionFlows, f => f is { Owner: "POST /books", Kind: "minimal-api" });

        var action = Assert.Single(sample.Payload.ComponentHierarchy, c => c.Owner == "Shop.Web.BooksController.Get");
        // For an action, the hosting component is its controller, and the dependencies carry their
        // service or repository classification.
        Assert.Equal("Shop.Web.BooksController", action.Component);
        Assert.Contains(action.Dependencies, d => d is { Type: "Shop.Core.IBookService", Classification: "service" });
        var endpoint = Assert.Single(sample.Payload.ComponentHierarchy, c => c.Owner == "GET /books/{id:int}");
        Assert.Equal("repository", Assert.Single(endpoint.Dependencies).Classification);
    }
}

/// <summary>The route rules that controller routes rest on.</summary>
public class RouteHelperTests
{
    [Fact]
    public void CombineReplacesTokensAndHonoursAbsoluteTemplates()
    {
        // Trace: [controller] becomes "Orders" (the class name without "Controller"), [action]
        // becomes "List", and a leading slash is added.
        Assert.Equal("/api/Orders/List", RouteHelper.Combine("api/[controller]", "OrdersController", "[action]", "List"));
        // A template starting with "/" ignores the controller prefix.
        Assert.Equal("/health", RouteHelper.Combine("api/[controller]", "OrdersController", "/health", "Health"));
        // A trailing slash on the prefix is dropped. A null action template leaves just the
        // prefix, and if both templates are null the result is null.
        Assert.Equal("/api/Orders", RouteHelper.Combine("api/[controller]/", "OrdersController", null, "Get"));
        Assert.Null(RouteHelper.Combine(null, "OrdersController", null, "Get"));
    }

    [Fact]
    public void RouteParametersKeepConstraintsAndHandleOptionalAndCatchAll()
    {
        // Parameter names drop the "?" and "**" markers. The constraint is taken only from text
        // after a colon, so the optional and catch-all parameters have none.
        var parameters = RouteHelper.ExtractRouteParameters("/files/{id:guid}/{version?}/{**path}");

        Assert.Equal(["id", "version", "path"], parameters.Select(p => p.Name));
        Assert.Equal(["guid", null, null], parameters.Select(p => p.Constraint));
    }
}
