namespace Jiaowu.Api.Controllers;

/// <summary>
/// Narrows a filtered message's recipients; each criterion left null is not applied.
/// </summary>
public sealed record MessageRecipientFilter(
    Guid? CollegeId = null,
    string? Role = null,
    Guid? AdministrativeClassId = null,
    Guid? TeachingTaskId = null,
    string? Keyword = null);
