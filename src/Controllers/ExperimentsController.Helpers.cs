using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Identity;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExperimentsController(AppDbContext db)
{
    private CurrentUserScope CurrentUser => HttpContext.RequestServices.GetRequiredService<CurrentUserScope>();

    /// <summary>
    /// The projects of the tasks in the caller's scope: every project for the school-level roles,
    /// the projects of the college's courses for a college admin, and those of a teacher's own tasks.
    /// </summary>
    private IQueryable<ExperimentProject> ScopedProjects()
    {
        var userId = CurrentUser.UserId;
        var collegeId = CurrentUser.RestrictedCollegeId;
        return CurrentUser.Scope switch
        {
            DataScope.All => db.ExperimentProjects,
            DataScope.College => db.ExperimentProjects.Where(x => x.TeachingTask.Course.CollegeId == collegeId),
            _ => db.ExperimentProjects.Where(x => x.TeachingTask.Teachers.Any(t => t.Teacher.UserId == userId))
        };
    }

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
