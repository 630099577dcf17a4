namespace Jiaowu.Api.Controllers;

/// <summary>
/// One page of a list: its items, the count of all matching rows, the page number and its size.
/// </summary>
public sealed record PageResult<T>(IReadOnlyList<T> Items, int Total, int Page, int PageSize);
