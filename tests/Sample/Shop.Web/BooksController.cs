/*
 * Sample MVC controller that the analysis tests read; its actions reach Shop.Core through
 * IBookService, PriceFeed, AutoMapper, MediatR and FluentValidation. Each action keeps a shape a
 * test depends on: List's switch expression and environment read, Create's early returns with try,
 * catch and finally, and Delete's claim check and throw.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Shop.Core;

namespace Shop.Web;

[ApiController]
[Route("api/[controller]")]
[Authorize(Roles = "Admin, ,Editor")]
[ServiceFilter(typeof(AuditFilter))]
public class BooksController : ControllerBase
{
    private readonly IBookService _books;
    private readonly PriceFeed _prices;
    private readonly IMapper _mapper;
    private readonly IMediator _mediator;
    private readonly IValidator<CreateBookRequest> _validator;
    private readonly ShopOptions _options;

    public BooksController(IBookService books, PriceFeed prices, IMapper mapper, IMediator mediator,
        IValidator<CreateBookRequest> validator, IOptions<ShopOptions> options)
    {
        _books = books;
        _prices = prices;
        _mapper = mapper;
        _mediator = mediator;
        _validator = validator;
        _options = options.Value;
    }

    [HttpGet("{id:int}")]
    [ProducesResponseType(typeof(BookDto), 200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<BookDto>> Get(int id)
    {
        var book = await _books.GetAsync(id);
        // A null book returns 404 before the mapper runs; the mapping uses the Book-to-BookDto
        // profile registered in Program.cs.
        if (book == null) return NotFound();
        return Ok(_mapper.Map<BookDto>(book));
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> List([FromQuery] int page, string? sort, [FromHeader(Name = "X-Tenant")] string tenant)
    {
        var currency = await _prices.LatestAsync();
        var apiKey = Environment.GetEnvironmentVariable("SHOP_API_KEY");
        var items = new List<BookDto>();
        foreach (var dto in await _books.ListAsync())
        {
            items.Add(new BookDto { Id = dto.Id, Title = dto.Title, Currency = currency });
        }

        var ordered = sort switch
        {
            "title" => items.OrderBy(i => i.Title).ToList(),
            "id" => items.OrderBy(i => i.Id).ToList(),
            _ => items,
        };
        // Skip is page times the configured page size; Take is 10 without SHOP_API_KEY and 50 with
        // it. For page 2 with PageSize 20 and no key, items 41 to 50 are returned.
        return Ok(ordered.Skip(page * _options.PageSize).Take(apiKey is null ? 10 : 50));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateBookRequest request)
    {
        // The checks run in order: null body, model state, then the FluentValidation validator,
        // each returning before the service is called.
        if (request == null) return BadRequest();
        if (!ModelState.IsValid) return BadRequest(ModelState);
        var validation = await _validator.ValidateAsync(request);
        if (!validation.IsValid) return ValidationProblem();
        try
        {
            var created = await _books.CreateAsync(request);
            await _mediator.Publish(new BookCreated(created.Id));
            return CreatedAtAction(nameof(Get), new { id = created.Id }, created);
        }
        catch (InvalidOperationException ex)
        {
            // A duplicate title from CreateAsync becomes a 409 carrying the exception message.
            return Conflict(ex.Message);
        }
        finally
        {
            // Runs on every exit from the try, including the conflict return, so the audited
            // marker is set whether or not creation succeeded.
            HttpContext.Items["audited"] = true;
        }
    }

    [HttpGet("{id:int}/[action]")]
    [ProducesResponseType<BookDto>(200)]
    public async Task<IActionResult> Details(int id) => Ok(await _mediator.Send(new GetBookQuery(id)));

    [HttpPost("~/shelves/{id:int?}")]
    public async Task<IActionResult> Shelf(int? id, [FromBody] ShelfQuery? query)
    {
        // A missing id falls back to 1, and a missing body or size falls back to a page of 10.
        if (!await _books.ExistsAsync(id ?? 1)) return NotFound();
        return Ok(ToPage(await _books.ListAsync(), query?.Size ?? 10));
    }

    [HttpPut("{id:int}")]
    public IActionResult Update(int id, CreateBookRequest request, BookDto previous, string? note) => NoContent();

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "CanDelete")]
    public IActionResult Delete(int id)
    {
        var subject = User.FindFirst("sub")?.Value;
        // Without a sub claim the action throws instead of returning a result; otherwise id 0
        // gives 400 and any other id gives 204.
        if (subject is null) throw new UnauthorizedAccessException("no subject");
        switch (id)
        {
            case 0:
                return BadRequest();
            default:
                return NoContent();
        }
    }

    /// <summary>
    /// Size is stored as requested, not as the number of items kept.
    /// </summary>
    private static Page<BookDto> ToPage(List<BookDto> items, int size) => new() { Items = items.Take(size).ToList(), Size = size };
}
