/*
 * Plain data classes for the sample shop; the [Required] title and the [Range(1, 100)] page size
 * are the data annotations that the validation-flow analysis reports.
 */
using System.ComponentModel.DataAnnotations;

namespace Shop.Core;

public class Book
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public decimal Price { get; set; }
}

public class BookDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Book has no Currency, so List fills this from the price feed.
    /// </summary>
    public string? Currency { get; set; }
}

public class CreateBookRequest
{
    [Required]
    public string Title { get; set; } = "";
    public decimal Price { get; set; }
}

public class Page<T>
{
    public List<T> Items { get; set; } = new();
    [Range(1, 100)]
    public int Size { get; set; }
}

public class ShelfQuery
{
    public int Size { get; set; }
}

public class ShopOptions
{
    public int PageSize { get; set; }
}
