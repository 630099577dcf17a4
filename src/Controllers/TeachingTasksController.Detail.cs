/*
 * Returns one teaching task by id as a read-only projection that combines its term, course,
 * college, teachers and classes. The query starts from ScopedTasks(), so a task that query leaves
 * out gets the same 404 as an id that does not exist.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize(Roles = "SuperAdmin,AcademicAdmin,CollegeAdmin")]
[Route("api/teaching-tasks")]
public sealed partial class TeachingTasksController : ControllerBase
{
    /// <summary>
    /// The guid route constraint means a non-GUID id never reaches this action. The action answers
    /// 200 with the projection or 404.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<ActionResult> Get(Guid id, CancellationToken cancellationToken)
    {
        // The projection runs as one query and the row is never tracked.
        // CourseRegularScheduleHours is total minus practice hours, so 48 total with 16 practice
        // gives 32. Teachers sort primary first, because true sorts ahead of false in descending
        // order, then by teacher number. The cast to Guid? makes PrimaryTeacherId null, not
        // Guid.Empty, when no teacher is primary. StudentCount counts only Active students. The
        // pattern `is { } item` turns a null result into NotFound.
        return await ScopedTasks()
            .AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new
            {
                x.Id,
                x.TaskNumber,
                x.Name,
                x.AcademicTermId,
                TermName = x.AcademicTerm.Name,
                x.CourseId,
                CourseCode = x.Course.Code,
                CourseName = x.Course.Name,
                CourseNature = x.Course.Nature,
                x.Course.CollegeId,
                CollegeName = x.Course.College.Name,
                x.Capacity,
                x.StartWeek,
                x.EndWeek,
                x.WeeklyHours,
                x.SchedulingMode,
                CourseTotalHours = x.Course.TotalHours,
                CoursePracticeHours = x.Course.PracticeHours,
                CourseRegularScheduleHours = x.Course.TotalHours - x.Course.PracticeHours,
                x.GenerationBatchCode,
                x.Status,
                x.Notes,
                x.PublishedAt,
                TeacherIds = x.Teachers.Select(item => item.TeacherId),
                PrimaryTeacherId = x.Teachers.Where(item => item.IsPrimary).Select(item => (Guid?)item.TeacherId).FirstOrDefault(),
                Teachers = x.Teachers
                    .OrderByDescending(item => item.IsPrimary)
                    .ThenBy(item => item.Teacher.TeacherNumber)
                    .Select(item => new
                    {
                        item.TeacherId,
                        item.Teacher.TeacherNumber,
                        item.Teacher.Name,
                        item.Teacher.Title,
                        item.IsPrimary
                    }),
                ClassIds = x.Classes.Select(item => item.AdministrativeClassId),
                Classes = x.Classes
                    .OrderBy(item => item.AdministrativeClass.Code)
                    .Select(item => new
                    {
                        item.AdministrativeClassId,
                        item.AdministrativeClass.Code,
                        item.AdministrativeClass.Name,
                        item.AdministrativeClass.Grade,
                        StudentCount = item.AdministrativeClass.Students.Count(student => student.Status == StudentStatus.Active)
                    }),
                x.CreatedAt,
                x.UpdatedAt
            })
            .FirstOrDefaultAsync(cancellationToken) is { } item
            ? Ok(item)
            : NotFound();
    }
}
