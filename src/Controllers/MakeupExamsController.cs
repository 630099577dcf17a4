/*
 * Serves GET api/makeup-exams/my, which returns the published makeup exam sessions that concern
 * the signed-in user. Students get their own enrollments, each with a computed seat number.
 * Teachers get the sessions they invigilate, with invigilator names and headcounts. Any other
 * caller gets an empty list. The role checks run in order, so an account holding both Student and
 * Teacher roles sees only the student view.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController, Authorize, Route("api/makeup-exams")]
public sealed partial class MakeupExamsController : ControllerBase
{
    [HttpGet("my")]
    public async Task<ActionResult> My(CancellationToken cancellationToken)
    {
        var scope = currentUserScopeAccessor.Current;
        if (scope.IsInRole("Student"))
        {
            // The cast to Guid? makes FirstOrDefaultAsync yield null when no student record is
            // linked, rather than Guid.Empty.
            var studentId = await dbContext.Students.Where(x => x.UserId == scope.UserId).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(cancellationToken);
            if (studentId is null)
            {
                // A student account without a profile gets a conflict response instead of an empty
                // list.
                return ConflictProblem("当前账号未关联学生档案。");
            }

            // Only enrollments whose plan is Published are returned, sorted by exam date and then
            // by start period.
            var rows = await dbContext.MakeupExamEnrollments
                .AsNoTracking()
                .Where(x => x.StudentId == studentId && x.MakeupExamSession.MakeupExamPlan.Status == MakeupExamPlanStatus.Published)
                .OrderBy(x => x.MakeupExamSession.ExamDate)
                .ThenBy(x => x.MakeupExamSession.StartPeriod)
                .Select(x => new
                {
                    x.MakeupExamSession.Id,
                    PlanName = x.MakeupExamSession.MakeupExamPlan.Name,
                    x.MakeupExamSession.ExamDate,
                    x.MakeupExamSession.StartPeriod,
                    x.MakeupExamSession.PeriodCount,
                    x.MakeupExamSession.StartsAt,
                    x.MakeupExamSession.EndsAt,
                    TaskNumber = x.MakeupExamSession.TeachingTask.TaskNumber,
                    CourseCode = x.MakeupExamSession.TeachingTask.Course.Code,
                    CourseName = x.MakeupExamSession.TeachingTask.Course.Name,
                    ClassroomName = x.MakeupExamSession.Classroom == null ? null : x.MakeupExamSession.Classroom.Name,
                    BuildingName = x.MakeupExamSession.Classroom == null || x.MakeupExamSession.Classroom.Building == null ? null : x.MakeupExamSession.Classroom.Building.Name,
                    x.Reason,
                    x.MakeupScore,
                    IsMakeup = true,
                })
                .ToListAsync(cancellationToken);

            // Returning here means the seat query is never built with an empty session id list.
            if (rows.Count == 0)
            {
                return Ok(rows);
            }

            var sessionIds = rows.Select(x => x.Id).Distinct().ToArray();
            // This loads every enrollment in those sessions, not only this student's, because a
            // seat depends on the classmates sorted before the student.
            var seatRows = await dbContext.MakeupExamEnrollments
                .AsNoTracking()
                .WhereIn(sessionIds, x => x.MakeupExamSessionId)
                .OrderBy(x => x.Student.StudentNumber)
                .Select(x => new
                {
                    x.MakeupExamSessionId,
                    x.StudentId,
                    x.Student.StudentNumber,
                })
                .ToListAsync(cancellationToken);

            // The seat is the 1-based position by student number within a session, zero-padded to
            // three digits, so the third student gets "003". It relies on GroupBy keeping the
            // StudentNumber order. ToDictionary throws if one student has two enrollments in the
            // same session.
            var seatNumbers = seatRows
                .GroupBy(x => x.MakeupExamSessionId)
                .SelectMany(group => group.Select((row, index) => new
                {
                    row.MakeupExamSessionId,
                    row.StudentId,
                    SeatNumber = (index + 1).ToString("D3"),
                }))
                .ToDictionary(x => (x.MakeupExamSessionId, x.StudentId), x => x.SeatNumber);

            return Ok(rows.Select(row => new
            {
                row.Id,
                row.PlanName,
                row.ExamDate,
                row.StartPeriod,
                row.PeriodCount,
                row.StartsAt,
                row.EndsAt,
                row.TaskNumber,
                row.CourseCode,
                row.CourseName,
                row.ClassroomName,
                row.BuildingName,
                row.Reason,
                row.MakeupScore,
                SeatNumber = seatNumbers.GetValueOrDefault((row.Id, studentId.Value)),
                row.IsMakeup,
            }));
        }

        if (scope.IsInRole("Teacher"))
        {
            // A session is included when any of its invigilators is linked to this user's account.
            // EnrolledCount counts all students enrolled in that session.
            var rows = await dbContext.MakeupExamSessions
                .AsNoTracking()
                .Where(x => x.MakeupExamPlan.Status == MakeupExamPlanStatus.Published && x.Invigilators.Any(i => i.Teacher.UserId == scope.UserId))
                .OrderBy(x => x.ExamDate)
                .ThenBy(x => x.StartPeriod)
                .Select(x => new
                {
                    x.Id,
                    PlanName = x.MakeupExamPlan.Name,
                    x.ExamDate,
                    x.StartPeriod,
                    x.PeriodCount,
                    x.StartsAt,
                    x.EndsAt,
                    TaskNumber = x.TeachingTask.TaskNumber,
                    CourseCode = x.TeachingTask.Course.Code,
                    CourseName = x.TeachingTask.Course.Name,
                    ClassroomName = x.Classroom == null ? null : x.Classroom.Name,
                    BuildingName = x.Classroom == null || x.Classroom.Building == null ? null : x.Classroom.Building.Name,
                    InvigilatorNames = x.Invigilators.Select(i => i.Teacher.Name),
                    EnrolledCount = x.Enrollments.Count,
                    IsMakeup = true,
                })
                .ToListAsync(cancellationToken);

            return Ok(rows);
        }

        // A user with neither role gets an empty array rather than an error.
        return Ok(Array.Empty<object>());
    }
}
