/*
 * One page of results plus the total match count, echoing the requested page and size.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class PagedResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = [];
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
}
