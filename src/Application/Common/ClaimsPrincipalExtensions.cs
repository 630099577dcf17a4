using System.Security.Claims;

namespace Jiaowu.Api.Application.Common;

public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// The signed-in user's id (the token's "sub"), or null when there is none.
    /// </summary>
    public static Guid? UserId(this ClaimsPrincipal user) => Guid.TryParse(user.FindFirstValue("sub"), out var id) ? id : null;

    public static bool IsTeacher(this ClaimsPrincipal user) => user.HasClaim("role", "Teacher");
}
