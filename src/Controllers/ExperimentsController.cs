/*
 * Serves a read-only list of experiment projects, starting from the query that ScopedProjects
 * returns, narrowed by optional term, arrangement mode and status filters. Each project is
 * flattened into an anonymous shape with its term, course, college, teacher and class names, and
 * its sessions with classroom, building and campus names.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExperimentsController : ControllerBase
{
    [HttpGet("projects")]
    public async Task<ActionResult> Projects(
        Guid? academicTermId,
        ExperimentArrangementMode? arrangementMode,
        ExperimentProjectStatus? status,
        CancellationToken cancellationToken)
    {
        // Change tracking is skipped because the rows are only projected and returned, never
        // saved.
        var query = ScopedProjects().AsNoTracking();
        // A parameter left null adds no filter; the filters that are given all apply together.
        if (academicTermId.HasValue) query = query.Where(x => x.TeachingTask.AcademicTermId == academicTermId.Value);
        if (arrangementMode.HasValue) query = query.Where(x => x.ArrangementMode == arrangementMode.Value);
        if (status.HasValue) query = query.Where(x => x.Status == status.Value);

        // Descending order on the boolean puts published projects first (true sorts after false).
        // Ties are broken by start date, then code. Primary teachers are listed first, and class
        // names follow class code order.
        var projects = await query
            .OrderByDescending(x => x.Status == ExperimentProjectStatus.Published)
            .ThenBy(x => x.StartDate)
            .ThenBy(x => x.Code)
            .Select(x => new
            {
                x.Id,
                x.TeachingTaskId,
                x.Code,
                x.Name,
                x.ArrangementMode,
                x.Description,
                x.Requirements,
                x.StartDate,
                x.EndDate,
                x.Status,
                x.PublishedAt,
                x.ClosedAt,
                x.TeachingTask.AcademicTermId,
                TermName = x.TeachingTask.AcademicTerm.Name,
                x.TeachingTask.TaskNumber,
                CourseCode = x.TeachingTask.Course.Code,
                CourseName = x.TeachingTask.Course.Name,
                CollegeName = x.TeachingTask.Course.College.Name,
                TeacherNames = x.TeachingTask.Teachers.OrderByDescending(item => item.IsPrimary).Select(item => item.Teacher.Name),
                ClassNames = x.TeachingTask.Classes.OrderBy(item => item.AdministrativeClass.Code).Select(item => item.AdministrativeClass.Name),
                Sessions = x.Sessions
                    .OrderBy(item => item.SessionDate)
                    .ThenBy(item => item.StartPeriod)
                    // 当前点击详情后的页面必须能直接展示时间、位置、周期和容量，
                    // 所以首屏列表就带出最小的实验时段摘要。
                    .Select(item => new
                    {
                        item.Id,
                        item.SessionDate,
                        item.StartPeriod,
                        item.PeriodCount,
                        item.Capacity,
                        item.ReservedCount,
                        item.Notes,
                        item.Status,
                        item.ClassroomId,
                        ClassroomName = item.Classroom.Name,
                        BuildingName = item.Classroom.Building.Name,
                        CampusName = item.Classroom.Building.Campus.Name
                    })
            })
            .ToListAsync(cancellationToken);
        // Responds 200 with a JSON array, which is empty when nothing matches.
        return Ok(projects);
    }
}
