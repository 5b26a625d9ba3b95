/*
 * Book data returned by the books endpoint; its text fields default to empty strings.
 */
namespace Jalralor.API.Models;

public class Book
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
}
