/*
 * Sample Shop.Core services. BookService reads and writes books only through IRepository<Book>.
 * PriceFeed reads configuration and calls a named HTTP client. The MediatR and FluentValidation
 * types supply a notification with its handler, a query with its handler, and a validator. The
 * controller in Shop.Web reaches these through IBookService, PriceFeed and IMediator.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Configuration;

namespace Shop.Core;

public interface IBookService
{
    Task<Book?> GetAsync(int id);
    Task<bool> ExistsAsync(int id);
    Task<List<BookDto>> ListAsync();
    Task<BookDto> CreateAsync(CreateBookRequest request);
}

public class BookService : IBookService
{
    private readonly IRepository<Book> _repo;

    public BookService(IRepository<Book> repo) => _repo = repo;

    public Task<Book?> GetAsync(int id) => _repo.FindAsync(id);

    /// <summary>
    /// The query runs synchronously; Task.FromResult only wraps the finished result, as in
    /// ListAsync.
    /// </summary>
    public Task<bool> ExistsAsync(int id) => Task.FromResult(_repo.Query().Any(b => b.Id == id));

    public Task<List<BookDto>> ListAsync() =>
        Task.FromResult(_repo.Query().Select(b => new BookDto { Id = b.Id, Title = b.Title }).ToList());

    public async Task<BookDto> CreateAsync(CreateBookRequest request)
    {
        // A duplicate title throws InvalidOperationException before anything is added;
        // BooksController.Create turns it into a 409 Conflict.
        if (_repo.Query().Any(b => b.Title == request.Title))
        {
            throw new InvalidOperationException("duplicate title");
        }

        var book = new Book { Title = request.Title, Price = request.Price };
        await _repo.AddAsync(book);
        return new BookDto { Id = book.Id, Title = book.Title };
    }
}

public class PriceFeed
{
    private readonly IHttpClientFactory _factory;
    private readonly IConfiguration _config;

    public PriceFeed(IHttpClientFactory factory, IConfiguration config)
    {
        _factory = factory;
        _config = config;
    }

    public async Task<string> LatestAsync()
    {
        var currency = _config["Prices:Currency"];
        var section = _config.GetSection("Prices");
        // The client name matches the AddHttpClient("prices") registration in Program.cs.
        var client = _factory.CreateClient("prices");
        // The result is the response text followed by the currency value and the section path,
        // with no separator; a missing currency adds nothing, because string concatenation treats
        // null as empty.
        return await client.GetStringAsync("https://prices.example.com/latest") + currency + section.Path;
    }
}

public record BookCreated(int BookId) : INotification;

public class BookCreatedHandler : INotificationHandler<BookCreated>
{
    public Task Handle(BookCreated notification, CancellationToken cancellationToken) => Task.CompletedTask;
}

public record GetBookQuery(int Id) : IRequest<BookDto?>;

public class CreateBookRequestValidator : AbstractValidator<CreateBookRequest>
{
    public CreateBookRequestValidator()
    {
        RuleFor(r => r.Title).NotEmpty();
    }
}

public class GetBookQueryHandler : IRequestHandler<GetBookQuery, BookDto?>
{
    private readonly IBookService _books;

    public GetBookQueryHandler(IBookService books) => _books = books;

    public async Task<BookDto?> Handle(GetBookQuery request, CancellationToken cancellationToken)
    {
        var book = await _books.GetAsync(request.Id);
        // A missing book yields null, which Details passes straight to Ok.
        return book is null ? null : new BookDto { Id = book.Id, Title = book.Title };
    }
}
