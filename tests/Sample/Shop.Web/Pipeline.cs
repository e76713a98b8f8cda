/*
 * Sample ASP.NET Core pipeline pieces: a timing middleware, an action filter with empty hooks, a
 * Book-to-BookDto AutoMapper profile, and the static handler behind the minimal API DELETE route.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc.Filters;
using Shop.Core;

namespace Shop.Web;

public class RequestTimingMiddleware : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var started = DateTime.UtcNow;
        await next(context);
        // Elapsed is stored only after the rest of the pipeline returns, so it covers everything
        // downstream of this middleware.
        context.Items["elapsed"] = DateTime.UtcNow - started;
    }
}

public class AuditFilter : IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context) { }

    public void OnActionExecuted(ActionExecutedContext context) { }
}

public class MappingProfile : Profile
{
    public MappingProfile() => CreateMap<Book, BookDto>();
}

public static class BookEndpoints
{
    public static async Task<IResult> Remove(int id, IRepository<Book> repo)
    {
        var book = await repo.FindAsync(id);
        // A missing book gives 404 without calling the repository's remove.
        if (book is null) return Results.NotFound();
        await repo.RemoveAsync(book);
        return Results.NoContent();
    }
}
