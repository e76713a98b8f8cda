/*
 * Startup for the sample web app: it registers the shop services, wires the timing middleware and
 * controllers, and maps three minimal API routes, two as lambdas and one as a method group.
 */
using Shop.Core;
using Shop.Web;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddDbContext<ShopDbContext>();
builder.Services.AddScoped<IBookService, BookService>();
builder.Services.AddScoped(typeof(IRepository<Book>), typeof(BookRepository));
builder.Services.AddSingleton<PriceFeed>();
// ServiceFilter targets and IMiddleware-based middleware are resolved from the container, so both
// classes must be registered here.
builder.Services.AddTransient<AuditFilter>();
builder.Services.AddTransient<RequestTimingMiddleware>();
builder.Services.AddHttpClient("prices");
builder.Services.AddAutoMapper(cfg => cfg.AddProfile<MappingProfile>());
// Scanning the assembly that holds BookCreated picks up the Shop.Core handlers.
builder.Services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<BookCreated>());

var app = builder.Build();

app.UseMiddleware<RequestTimingMiddleware>();
app.MapControllers();

app.MapGet("/books/{id:int}", async (int id, string? format, IRepository<Book> repo) =>
{
    var book = await repo.FindAsync(id);
    return book is null ? Results.NotFound() : Results.Ok(book);
}).RequireAuthorization("Reader");

app.MapPost("/books", async (CreateBookRequest request, IBookService books) =>
{
    var dto = await books.CreateAsync(request);
    return Results.Created($"/books/{dto.Id}", dto);
});

app.MapDelete("/books/{id:int}", BookEndpoints.Remove);

app.Run();
