/*
 * Returns the signed-in student's published experiment projects, optionally limited to one
 * academic term. The action first resolves the caller's student record. It then builds a single
 * query over projects belonging to that student's teaching tasks. Each project is shaped into a
 * response that carries its term, course, teachers, scheduled sessions with remaining seats, and
 * the student's own active booking.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/experiments")]
public sealed partial class ExperimentsController : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult> ListMyExperimentsAsync(
        [FromQuery] Guid? academicTermId,
        CancellationToken cancellationToken)
    {
        // Every later filter uses this record's Id, so nothing is queried until the student is
        // known.
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            // A caller with no linked student record gets a conflict problem instead of an empty
            // list.
            return ConflictProblem("当前账号未关联有效学生档案。");
        }

        // The task ids come from the roster helper and restrict projects to teaching tasks this
        // student is enrolled on.
        var taskIds = TeachingTaskRosterQuery.TaskIdsForStudent(db, student.Id);
        var query = db.ExperimentProjects
            .AsNoTracking()
            .Where(x =>
                taskIds.Contains(x.TeachingTaskId)
                && x.Status == ExperimentProjectStatus.Published);

        // With no term given, projects from all terms are returned.
        if (academicTermId.HasValue)
        {
            query = query.Where(x => x.TeachingTask.AcademicTermId == academicTermId);
        }

        // Published projects sort by end date, then code. Within each project, teachers are listed
        // primary first. Only scheduled sessions are included, ordered by date and start period.
        // RemainingCount is Capacity minus ReservedCount, so 30 and 28 give 2. MyBooking is the
        // student's Booked booking for the project, or null if there is none.
        var response = await query
            .OrderByDescending(x => x.Status == ExperimentProjectStatus.Published)
            .ThenBy(x => x.EndDate)
            .ThenBy(x => x.Code)
            .Select(x => new
            {
                x.Id,
                x.Code,
                x.Name,
                x.ArrangementMode,
                x.Description,
                x.Requirements,
                x.StartDate,
                x.EndDate,
                x.Status,
                x.TeachingTask.AcademicTermId,
                TermName = x.TeachingTask.AcademicTerm.Name,
                x.TeachingTask.TaskNumber,
                CourseCode = x.TeachingTask.Course.Code,
                CourseName = x.TeachingTask.Course.Name,
                TeacherNames = x.TeachingTask.Teachers
                    .OrderByDescending(item => item.IsPrimary)
                    .Select(item => item.Teacher.Name),
                Sessions = x.Sessions
                    .Where(item => item.Status == ExperimentSessionStatus.Scheduled)
                    .OrderBy(item => item.SessionDate)
                    .ThenBy(item => item.StartPeriod)
                    .Select(item => new
                    {
                        item.Id,
                        item.SessionDate,
                        item.StartPeriod,
                        item.PeriodCount,
                        item.Capacity,
                        item.ReservedCount,
                        RemainingCount = item.Capacity - item.ReservedCount,
                        item.Notes,
                        ClassroomName = item.Classroom.Name,
                        BuildingName = item.Classroom.Building.Name,
                        CampusName = item.Classroom.Building.Campus.Name
                    }),
                MyBooking = x.Bookings
                    .Where(item => item.StudentId == student.Id && item.Status == ExperimentBookingStatus.Booked)
                    .Select(item => new
                    {
                        item.Id,
                        item.ExperimentSessionId,
                        item.BookedAt
                    })
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        return Ok(response);
    }
}
