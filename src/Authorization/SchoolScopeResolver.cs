using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Identity;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Authorization;

public interface ISchoolScopeResolver
{
    /// <summary>
    /// The school (a college) with this id when it lies inside the caller's data scope, else null.
    /// </summary>
    Task<College?> ResolveAsync(Guid schoolId);
}

/// <summary>
/// A school is a college: an All scope reaches every college, a College scope its own college,
/// narrower scopes none.
/// </summary>
public sealed class SchoolScopeResolver(AppDbContext db, CurrentUserScope currentUser) : ISchoolScopeResolver
{
    public async Task<College?> ResolveAsync(Guid schoolId)
    {
        var inScope = currentUser.Scope == DataScope.All
            || (currentUser.Scope == DataScope.College && currentUser.RestrictedCollegeId == schoolId);
        return inScope
            ? await db.Colleges.AsNoTracking().FirstOrDefaultAsync(x => x.Id == schoolId && x.DeletedAt == null)
            : null;
    }
}
