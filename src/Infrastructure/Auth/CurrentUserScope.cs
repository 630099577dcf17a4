using System.Security.Claims;
using Jiaowu.Api.Domain.Identity;
using Jiaowu.Api.Infrastructure.Web;

namespace Jiaowu.Api.Infrastructure.Auth;

public interface ICurrentUserDataScope
{
    CurrentUserScope Current { get; }

    Guid UserId { get; }
}

/// <summary>
/// The signed-in user as the token's claims describe them ("role", "college_id"). A user holding
/// several roles gets the widest data scope among them; no role gives Self.
/// </summary>
public sealed class CurrentUserScope(IHttpContextAccessor httpContextAccessor) : ICurrentUserDataScope, ICurrentUser
{
    private ClaimsPrincipal User => httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal();

    public CurrentUserScope Current => this;

    /// <summary>
    /// The token's "sub"; Guid.Empty when there is none.
    /// </summary>
    public Guid UserId => Guid.TryParse(User.FindFirstValue("sub"), out var id) ? id : Guid.Empty;

    public Guid? CollegeId => Guid.TryParse(User.FindFirstValue("college_id"), out var id) ? id : null;

    /// <summary>
    /// The college a college-scoped user is held to: the same claim as CollegeId.
    /// </summary>
    public Guid? RestrictedCollegeId => CollegeId;

    public DataScope Scope => User.FindAll("role").Select(x => x.Value switch
    {
        "SuperAdmin" or "AcademicAdmin" or "Leader" => DataScope.All,
        "CollegeAdmin" => DataScope.College,
        "Counselor" => DataScope.Class,
        _ => DataScope.Self
    }).DefaultIfEmpty(DataScope.Self).Max();

    public bool IsInRole(string role) => User.HasClaim("role", role);
}
