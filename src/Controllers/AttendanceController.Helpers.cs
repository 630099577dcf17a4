using Jiaowu.Api.Common;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/attendance")]
public sealed partial class AttendanceController(AppDbContext dbContext, CurrentUserScope currentUser) : ControllerBase
{
    private IQueryable<TeachingTask> AccessibleTasks() => TeachingTaskScope.Accessible(dbContext, currentUser);

    /// <summary>
    /// School admins manage every task, a college admin the tasks of the college's courses, and a
    /// teacher the tasks they teach.
    /// </summary>
    private Task<bool> CanManageTaskAsync(Guid teachingTaskId, CancellationToken cancellationToken)
    {
        var isSchoolAdmin = currentUser.IsInRole(RoleNames.SuperAdmin) || currentUser.IsInRole(RoleNames.AcademicAdmin);
        var adminCollegeId = currentUser.IsInRole(RoleNames.CollegeAdmin) ? currentUser.RestrictedCollegeId : null;
        var userId = currentUser.UserId;
        return dbContext.TeachingTasks.AnyAsync(x => x.Id == teachingTaskId &&
            (isSchoolAdmin || (adminCollegeId != null && x.Course.CollegeId == adminCollegeId) || x.Teachers.Any(t => t.Teacher.UserId == userId)),
            cancellationToken);
    }

    /// <summary>
    /// Students check in themselves only on a draft sheet that takes QR-code or location check-in,
    /// within its window.
    /// </summary>
    private static bool IsCheckInOpen(AttendanceSheetStatus status, AttendanceCheckInMethod method, DateTime? startsAt, DateTime? endsAt, DateTime now) =>
        status == AttendanceSheetStatus.Draft && method != AttendanceCheckInMethod.Manual &&
        startsAt <= now && now <= endsAt;
}
