/*
 * Helpers on the experiments controller that read the signed-in user through the campus: the
 * campus user's managed projects, the caller's student row, and a 409 problem response with a
 * fixed title.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExperimentsController
{
    private CurrentUserScope CurrentUser => campus.User;

    private IQueryable<ExperimentProject> ScopedProjects() => TeachingTaskScope.ManagedProjects(db, CurrentUser);

    /// <summary>
    /// The student row of the signed-in account, or null when it has none.
    /// </summary>
    private Task<Student?> CurrentStudentAsync(CancellationToken cancellationToken)
    {
        var userId = CurrentUser.UserId;
        return db.Students.AsNoTracking().FirstOrDefaultAsync(x => x.UserId == userId, cancellationToken);
    }

    private ActionResult ConflictProblem(string detail) =>
        Conflict(new ProblemDetails { Title = "无法查询实验项目", Detail = detail, Status = StatusCodes.Status409Conflict });
}
