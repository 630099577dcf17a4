namespace Jiaowu.Api.Controllers;

/// <summary>
/// The id of a row that an action created.
/// </summary>
public sealed record IdResponse<T>(T Id);
