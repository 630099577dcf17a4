/*
 * Adds a 409 problem-details helper to the makeup exams controller; the caller supplies the detail
 * text and the title is fixed.
 */
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

public sealed partial class MakeupExamsController(AppDbContext dbContext, ICurrentUserDataScope currentUserScopeAccessor)
{
    private ActionResult ConflictProblem(string detail) =>
        Conflict(new ProblemDetails { Title = "无法查询补考安排", Detail = detail, Status = StatusCodes.Status409Conflict });
}
