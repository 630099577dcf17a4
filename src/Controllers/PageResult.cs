namespace Jiaowu.Api.Controllers;

/// <summary>
/// One page of a list: its items, the count of all matching rows, the page number and its size.
/// </summary>
public sealed record PageResult<T>(IReadOnlyList<T> Items, int Total, int Page, int PageSize)
{
    /// <summary>
    /// An empty first page, for callers that set the members by name.
    /// </summary>
    public PageResult() : this([], 0, 1, 0)
    {
    }
}
