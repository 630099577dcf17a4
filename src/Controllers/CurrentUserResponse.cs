/*
 * Immutable record holding a user's id, names, roles, optional college and data scope.
 */
namespace Jiaowu.Api.Controllers;

public sealed record CurrentUserResponse(
    Guid Id,
    string UserName,
    string? DisplayName,
    IEnumerable<string> Roles,
    Guid? CollegeId,
    string EffectiveDataScope);
