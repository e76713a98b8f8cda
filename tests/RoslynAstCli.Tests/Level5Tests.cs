/*
 * Checks the level 5 section built from the sample shop: external HTTP calls, events, end-to-end
 * flows, advanced paths, exception and auth flow, DTO mappings, configuration reads and the symbol
 * dependency graph. Like the level 4 tests it only reads the fixture's shared payload. End-to-end
 * flows are keyed by entry point: a Namespace.Type.Method name for controller actions, a
 * verb-plus-route string for minimal API lambdas.
 */
using Xunit;

namespace RoslynAstCli.Tests;

/// <summary>Jobs 16 to 20, the level 5 section.</summary>
[Collection("sample")]
public class Level5Tests(SampleFixture sample)
{
    private Model.Level5Section Level5 => sample.Payload.Level5!;

    /// <summary>
    /// Assert.Single fails on a missing entry point and on a duplicated one alike, so each entry
    /// point must yield exactly one flow.
    /// </summary>
    private Model.EndToEndFlow Flow(string owner) => Assert.Single(Level5.EndToEndFlows, f => f.EntryPoint == owner);

    [Fact]
    public void ExternalServiceCallsAndEventFlow()
    {
        // Only PriceFeed.LatestAsync calls an HttpClient method; the URL and GET verb come from
        // its GetStringAsync call, and Owner is the declaring type, not the method.
        var http = Assert.Single(Level5.ExternalServiceCalls, c => c.ClientType == "HttpClient");
        Assert.Equal(("https://prices.example.com/latest", "GET", "Shop.Core.PriceFeed"), (http.Url, http.HttpMethod, http.Owner));
        Assert.Equal("System.Net.Http.HttpClient.GetStringAsync(string?)", http.TargetSymbol);
        // For the factory call, the client name passed to CreateClient is what lands in Url.
        Assert.Equal("prices", Assert.Single(Level5.ExternalServiceCalls, c => c.ClientType == "IHttpClientFactory").Url);

        var events = Level5.EventFlow;
        Assert.Contains(events, e => e is { Kind: "publish", MessageType: "Shop.Core.BookCreated", Owner: "Shop.Web.BooksController.Create" });
        Assert.Contains(events, e => e is { Kind: "send", MessageType: "Shop.Core.GetBookQuery", Owner: "Shop.Web.BooksController.Details" });
        Assert.Contains(events, e => e is { Kind: "handler-declaration", Owner: "Shop.Core.BookCreatedHandler", MessageType: "Shop.Core.BookCreated" });
    }

    [Fact]
    public void EndToEndFlowsFollowTheCallGraphAcrossProjects()
    {
        var get = Flow("Shop.Web.BooksController.Get");

        Assert.Equal("flow:Shop.Web.BooksController.Get", get.FlowId);
        Assert.Contains("Shop.Core.BookRepository.FindAsync(int)", get.Methods);
        // The list is compared in order: the controller's project first, then Shop.Core, which
        // holds the service and repository the flow reaches.
        Assert.Equal(["Shop.Web", "Shop.Core"], get.Projects);
        Assert.Contains("interface-dispatch", get.RelationshipTypes);
    }

    [Fact]
    public void EndToEndFlowsAreTaggedOnlyWhenTheyReachAnExternalCallOrAnEvent()
    {
        // List reaches PriceFeed.LatestAsync and so an HTTP call, but publishes nothing.
        Assert.Contains("external-http", Flow("Shop.Web.BooksController.List").RelationshipTypes);
        Assert.DoesNotContain("publishes-event", Flow("Shop.Web.BooksController.List").RelationshipTypes);
        Assert.Contains("publishes-event", Flow("Shop.Web.BooksController.Create").RelationshipTypes);
        // Details only sends a MediatR request, yet it is tagged publishes-event too, so a send
        // counts toward this tag as well as a publish.
        Assert.Contains("publishes-event", Flow("Shop.Web.BooksController.Details").RelationshipTypes);
        Assert.DoesNotContain("external-http", Flow("Shop.Web.BooksController.Create").RelationshipTypes);
        // Get reaches the service and repository and nothing else, so neither tag appears.
        Assert.Empty(Flow("Shop.Web.BooksController.Get").RelationshipTypes.Intersect(["external-http", "publishes-event"]));
    }

    [Fact]
    public void EachLambdaFlowHoldsOnlyWhatItsOwnLambdaReaches()
    {
        var get = Flow("GET /books/{id:int}");
        var post = Flow("POST /books");

        Assert.Contains("Shop.Core.BookRepository.FindAsync(int)", get.Methods);
        Assert.DoesNotContain("Shop.Core.BookService.CreateAsync(Shop.Core.CreateBookRequest)", get.Methods);
        Assert.Contains("Shop.Core.BookService.CreateAsync(Shop.Core.CreateBookRequest)", post.Methods);
        Assert.DoesNotContain("Shop.Core.BookRepository.FindAsync(int)", post.Methods);
        // The GET lambda has no try, catch or throw of its own, and it must get no exception-flow
        // entry.
        Assert.DoesNotContain(Level5.ExceptionFlow, e => e.Owner == "GET /books/{id:int}");
    }

    [Fact]
    public void AdvancedPathsExceptionFlowAndAuthFlow()
    {
        var getPaths = Assert.Single(Level5.AdvancedPaths, p => p.Owner == "Shop.Web.BooksController.Get").Paths;
        Assert.Contains(getPaths, p => p is { PathType: "not-found", Detail: "status 404" });
        // Both entries come from Get's single if (book == null) return NotFound(): one for the
        // early return, one for the 404 it produces.
        Assert.Contains(getPaths, p => p is { PathType: "early-return", Detail: "book == null" });
        Assert.Contains(Assert.Single(Level5.AdvancedPaths, p => p.Owner == "Shop.Web.BooksController.Delete").Paths,
            p => p is { PathType: "exception", Detail: "System.UnauthorizedAccessException" });

        var create = Assert.Single(Level5.ExceptionFlow, e => e.Owner == "Shop.Web.BooksController.Create");
        // Create's catch clause names InvalidOperationException, and the only called method found
        // to throw is BookService.CreateAsync, which throws it on a duplicate title.
        Assert.Equal(["System.InvalidOperationException"], create.CatchesDirectly);
        var source = Assert.Single(create.CalledMethodsThatCanThrow);
        Assert.Equal(("Shop.Core.BookService.CreateAsync(Shop.Core.CreateBookRequest)", "System.InvalidOperationException"), (source.Method, Assert.Single(source.ExceptionTypes)));

        var delete = Assert.Single(Level5.AuthFlow, a => a.Owner == "Shop.Web.BooksController.Delete");
        // Only the method-level policy is listed; the controller-level Authorize sets roles, not a
        // policy.
        Assert.Equal(["CanDelete"], delete.Authorization.Policies);
        Assert.Equal(("FindFirst", "find-first"), (Assert.Single(delete.ClaimsAccess).MemberName, delete.ClaimsAccess[0].Kind));
    }

    [Fact]
    public void DtoMappingsAndConfigDependencies()
    {
        var mappings = Level5.DtoMappings;
        // The three mappings are Id, Title and Currency in List's new BookDto initializer.
        Assert.Contains(mappings, m => m is { Kind: "object-initializer", Owner: "Shop.Web.BooksController.List", TargetType: "Shop.Core.BookDto" } && m.PropertyMappings.Count == 3);
        // The Select projection sits in BookService.ListAsync, yet its owner here is the type, not
        // the method.
        Assert.Contains(mappings, m => m is { Kind: "select-projection", Owner: "Shop.Core.BookService", SourceType: "System.Linq.IQueryable<Shop.Core.Book>", TargetType: "Shop.Core.BookDto" });
        Assert.Contains(mappings, m => m is { Kind: "automapper", Owner: "Shop.Web.BooksController.Get", TargetType: "Shop.Core.BookDto", SourceType: "Shop.Core.Book" });

        var config = Level5.ConfigDependencies;
        Assert.Contains(config, c => c is { Kind: "iconfiguration-indexer", Key: "Prices:Currency", Owner: "Shop.Core.PriceFeed" });
        Assert.Contains(config, c => c is { Kind: "iconfiguration-getsection", Key: "Prices" });
        Assert.Contains(config, c => c is { Kind: "environment-variable", Key: "SHOP_API_KEY", Owner: "Shop.Web.BooksController.List" });
        // The options injection comes from the constructor parameter IOptions<ShopOptions>, so its
        // owner is the controller type.
        Assert.Contains(config, c => c is { Kind: "ioptions-injection", OptionsType: "Shop.Core.ShopOptions", Owner: "Shop.Web.BooksController" });
    }

    [Fact]
    public void SymbolDependencyGraph()
    {
        var graph = Level5.SymbolDependencyGraph;

        Assert.Contains(graph.Nodes, n => n is { Id: "Shop.Web.BooksController", Kind: "type", Project: "Shop.Web" });
        Assert.Contains(graph.Nodes, n => n is { Id: "Shop.Core.BookService.GetAsync(int)", Kind: "method" });
        var edges = graph.Edges.Select(e => (e.From, e.To, e.RelationshipType)).ToList();
        Assert.Contains(("Shop.Core.BookService", "Shop.Core.IBookService", "implements"), edges);
        Assert.Contains(("Shop.Web.BooksController", "Microsoft.AspNetCore.Mvc.ControllerBase", "inherits"), edges);
        Assert.Contains(("Shop.Core.BookService", "Shop.Core", "belongs-to-project"), edges);
        // Calls edges use full signatures and the resolved implementation, as the level 4 call
        // graph does.
        Assert.Contains(("Shop.Web.BooksController.Get(int)", "Shop.Core.BookService.GetAsync(int)", "calls"), edges);
        Assert.Contains(("Shop.Web.BooksController", "AutoMapper.IMapper", "injects"), edges);
    }
}
