using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class CourseSelectionsController
{
    /// <summary>
    /// The signed-in user's student row (Student.UserId), with the class; null when there is none.
    /// </summary>
    private async Task<Student?> CurrentStudentAsync(CancellationToken cancellationToken)
    {
        var userId = User.UserId();
        return userId is null
            ? null
            : await dbContext.Students
                .AsNoTracking()
                .Include(x => x.AdministrativeClass)
                .FirstOrDefaultAsync(x => x.UserId == userId, cancellationToken);
    }

    /// <summary>
    /// The timetable rows of the given tasks in the term's published schedule plans.
    /// </summary>
    private Task<List<ScheduleEntry>> PublishedScheduleEntries(
        Guid academicTermId,
        IReadOnlyCollection<Guid> teachingTaskIds,
        CancellationToken cancellationToken) =>
        studentCourseSelectionService.PublishedScheduleEntries(academicTermId, teachingTaskIds, cancellationToken);

    /// <summary>
    /// Once the student holds a seat in the course, their waitlist rows for the same course in the
    /// term's other offerings expire, stamped with the time they left the list. The caller saves.
    /// </summary>
    private Task ExpireOtherWaitlistsForCourseAsync(
        Guid studentId,
        Guid courseId,
        Guid academicTermId,
        Guid keptEnrollmentId,
        DateTimeOffset now,
        CancellationToken cancellationToken) =>
        studentCourseSelectionService.ExpireOtherWaitlistsForCourseAsync(
            studentId, courseId, academicTermId, keptEnrollmentId, now, cancellationToken);

    private ActionResult ProfileNotFound() =>
        NotFound(new ProblemDetails { Title = "无法完成选课", Detail = "当前账号未关联学生档案。", Status = StatusCodes.Status404NotFound });

    private ActionResult ConflictProblem(string detail) =>
        Conflict(new ProblemDetails { Title = "无法完成选课", Detail = detail, Status = StatusCodes.Status409Conflict });
}
