using Jiaowu.Api.Authorization;
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// A controller whose routes name a school (a college), resolved inside the caller's data scope.
/// </summary>
public abstract class ScopedControllerBase(ISchoolScopeResolver schoolScope) : ControllerBase
{
    protected Task<College?> ResolveSchoolAsync(Guid schoolId) => schoolScope.ResolveAsync(schoolId);

    protected ActionResult SchoolNotFound(Guid schoolId) =>
        NotFound(new ProblemDetails { Title = "学院不存在", Detail = $"学院 {schoolId} 不存在或不在数据范围内。", Status = StatusCodes.Status404NotFound });
}
