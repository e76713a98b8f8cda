/*
 * Sample data layer for the analysed shop: an EF Core context exposing Books, a generic repository
 * interface, and a Book repository that writes by changing the DbSet and then saving through the
 * context.
 */
using Microsoft.EntityFrameworkCore;

namespace Shop.Core;

public class ShopDbContext : DbContext
{
    public ShopDbContext(DbContextOptions<ShopDbContext> options) : base(options) { }

    public DbSet<Book> Books => Set<Book>();
}

public interface IRepository<T>
{
    Task<T?> FindAsync(int id);
    IQueryable<T> Query();
    Task AddAsync(T entity);
    Task RemoveAsync(T entity);
}

public class BookRepository : IRepository<Book>
{
    private readonly ShopDbContext _db;

    public BookRepository(ShopDbContext db) => _db = db;

    public async Task<Book?> FindAsync(int id) => await _db.Books.FindAsync(id);

    public IQueryable<Book> Query() => _db.Books.AsNoTracking();

    public async Task AddAsync(Book entity)
    {
        // Each write saves at once, so every AddAsync or RemoveAsync call ends in its own
        // SaveChangesAsync.
        _db.Books.Add(entity);
        await _db.SaveChangesAsync();
    }

    public async Task RemoveAsync(Book entity)
    {
        _db.Books.Remove(entity);
        await _db.SaveChangesAsync();
    }
}
