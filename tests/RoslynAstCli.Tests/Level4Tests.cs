/*
 * Checks the level 4 section that the shared fixture built from the sample shop: call graph,
 * database and cross-file flows, data and control flow, validation points and the request
 * pipeline. Each test only reads the one payload created when the "sample" collection starts, so
 * the sample is never analysed again per test. Expectations are exact symbol strings from the
 * sample sources, so renaming a sample member or changing its signature changes what these tests
 * must match.
 */
using Xunit;

namespace RoslynAstCli.Tests;

/// <summary>Jobs 11 to 15, the level 4 section.</summary>
[Collection("sample")]
public class Level4Tests(SampleFixture sample)
{
    /// <summary>
    /// The null-forgiving operator relies on the fixture analysing at level 5; below level 4 the
    /// section is left out of the output.
    /// </summary>
    private Model.Level4Section Level4 => sample.Payload.Level4!;

    [Fact]
    public void CallGraphResolvesDirectVirtualAndInterfaceDispatch()
    {
        var graph = Level4.CallGraph;
        Assert.True(Assert.Single(graph.Nodes, n => n.Id == "Shop.Web.BooksController.Get(int)").IsEntryPoint);

        // The edge names the concrete callee, BookService.GetAsync, although the controller calls
        // through IBookService; the interface is kept in InterfaceSymbol, and the resolved list
        // must hold exactly that one implementation.
        var toService = Assert.Single(graph.Edges, e => e.Caller == "Shop.Web.BooksController.Get(int)" && e.Callee == "Shop.Core.BookService.GetAsync(int)");
        Assert.Equal("interface-dispatch", toService.InvocationKind);
        Assert.Equal("Shop.Core.IBookService", toService.InterfaceSymbol);
        Assert.Equal(["Shop.Core.BookService.GetAsync(int)"], toService.ResolvedImplementationSymbols);
        Assert.Contains(graph.Edges, e => e is { Caller: "Shop.Web.BooksController.List(int, string?, string)", Callee: "Shop.Core.PriceFeed.LatestAsync()", InvocationKind: "direct", IsAwaited: true });
        // SaveChangesAsync is reached through the DbContext base, so the edge is virtual-dispatch;
        // matching on Contains avoids pinning the callee's full signature.
        Assert.Contains(graph.Edges, e => e.Caller == "Shop.Core.BookRepository.AddAsync(Shop.Core.Book)" && e.InvocationKind == "virtual-dispatch" && e.Callee.Contains("SaveChangesAsync"));
        Assert.Equal("Shop.Core", Assert.Single(graph.Nodes, n => n.Id == "Shop.Core.BookService.GetAsync(int)").TargetProject);
    }

    [Fact]
    public void LambdaHandlersEachHaveTheirOwnEntryNode()
    {
        var graph = Level4.CallGraph;
        // The two lambdas are the MapGet and MapPost handlers in Program.cs; MapDelete passes
        // BookEndpoints.Remove as a method group, so that handler appears under its method name
        // instead, as the next assertion checks.
        var lambdas = graph.Nodes.Where(n => n.IsEntryPoint && n.Id.StartsWith("lambda expression")).ToList();

        Assert.Equal(2, lambdas.Count);
        Assert.Contains(graph.Nodes, n => n is { Id: "Shop.Web.BookEndpoints.Remove(int, Shop.Core.IRepository<Shop.Core.Book>)", IsEntryPoint: true });
    }

    [Fact]
    public void DatabaseFlowAndCrossFileFlows()
    {
        // For Books.Add the recorded context type is the receiver, DbSet<Book>, not the context
        // class; SaveChangesAsync is called on the context itself, hence ShopDbContext in the next
        // entry.
        Assert.Contains(Level4.DatabaseFlow, d => d is { DeclaringType: "Shop.Core.BookRepository", MethodName: "Add", Operation: "add", DbContextType: "Microsoft.EntityFrameworkCore.DbSet<Shop.Core.Book>" });
        Assert.Contains(Level4.DatabaseFlow, d => d is { MethodName: "SaveChangesAsync", Operation: "save", DbContextType: "Shop.Core.ShopDbContext" });

        var flows = Level4.CrossFileFlows;
        Assert.Contains(flows, f => f is { SourceSymbol: "Shop.Core.BookRepository", TargetSymbol: "Shop.Core.ShopDbContext", RelationshipType: "persists-via", SourceProject: "Shop.Core" });
        // Unlike call-graph edges, cross-file flows use owners without parameter lists and stop at
        // the interface the controller calls rather than the implementation.
        Assert.Contains(flows, f => f is { SourceSymbol: "Shop.Web.BooksController.Get", TargetSymbol: "Shop.Core.IBookService", RelationshipType: "calls", TargetProject: "Shop.Core" });
        Assert.Contains(flows, f => f is { SourceSymbol: "Shop.Web.BooksController", TargetSymbol: "Shop.Core.IBookService", RelationshipType: "injects", SourceProject: "Shop.Web" });
        Assert.Contains(flows, f => f is { SourceSymbol: "Shop.Core.IBookService", TargetSymbol: "Shop.Core.BookService", RelationshipType: "implements" });
    }

    [Fact]
    public void DataFlowAndControlFlow()
    {
        var get = Assert.Single(Level4.DataFlows, d => d.Owner == "Shop.Web.BooksController.Get");
        Assert.True(get.Succeeded);
        Assert.Equal(["id"], get.Parameters);
        Assert.Contains("book", get.VariablesDeclared);
        Assert.Contains("id", get.DataFlowsIn);

        var list = Assert.Single(Level4.ControlFlow, c => c.Owner == "Shop.Web.BooksController.List");
        Assert.Equal("foreach", Assert.Single(list.Loops).Kind);
        var switchExpression = Assert.Single(list.SwitchExpressions);
        // The three arms are "title", "id" and the discard.
        Assert.Equal(3, switchExpression.ArmCount);
        Assert.True(switchExpression.HasDiscardArm);
        Assert.Equal(2, Assert.Single(Level4.ControlFlow, c => c.Owner == "Shop.Web.BooksController.Create").EarlyReturnCount);
    }

    [Fact]
    public void ValidationFlow()
    {
        var entries = Level4.ValidationFlow;

        // The guard clause is Get's book == null check, described by the call whose result it
        // tests.
        Assert.Contains(entries, v => v is { Owner: "Shop.Web.BooksController.Get", Kind: "guard-clause", Detail: "guards result of _books.GetAsync" });
        Assert.Contains(entries, v => v is { Owner: "Shop.Core.CreateBookRequest", Kind: "validation-attribute", Detail: "Title: [RequiredAttribute]" });
        Assert.Contains(entries, v => v is { Owner: "Shop.Core.Page<T>", Kind: "validation-attribute", Detail: "Size: [RangeAttribute]" });
        Assert.Contains(entries, v => v is { Kind: "fluent-validator", Detail: "Shop.Core.CreateBookRequestValidator" });
        Assert.Contains(entries, v => v is { Owner: "Shop.Web.BooksController.Create", Kind: "null-check", Detail: "parameter 'request' checked against null" });
        Assert.Contains(entries, v => v is { Owner: "Shop.Web.BooksController.Create", Kind: "model-state-check" });
    }

    [Fact]
    public void Pipeline()
    {
        var pipeline = Level4.Pipeline;

        Assert.Contains(pipeline.Middleware, m => m is { Kind: "middleware-class", TypeName: "Shop.Web.RequestTimingMiddleware" });
        Assert.Contains(pipeline.Middleware, m => m is { Kind: "middleware-registration", TypeName: "Shop.Web.RequestTimingMiddleware" });
        Assert.Contains(pipeline.Filters, f => f is { Kind: "action-filter", TypeName: "Shop.Web.AuditFilter" });
        // The filter attribute is the class-level ServiceFilter(typeof(AuditFilter)), so AppliesTo
        // names the controller rather than an action.
        Assert.Contains(pipeline.Filters, f => f is { Kind: "filter-attribute", TypeName: "Shop.Web.AuditFilter", AppliesTo: "Shop.Web.BooksController" });
    }
}
