/*
 * Serves the read-only list and option endpoints for teaching tasks. The paged list turns
 * comma-separated query strings into typed filters, lets the database apply the term, department,
 * cohort, text and course-nature filters, and then loads the matches. It filters staffing status
 * in memory and pages the remaining list in memory. The option and preview endpoints pass their
 * arguments to the course-options or management service and wrap the result in a `data` envelope.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class TeachingTasksController : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<PageResult<object>>> GetPaged(
        [FromQuery(Name = "semesterId")] Guid? semesterId = null,
        [FromQuery(Name = "departmentId")] string? departmentId = null,
        [FromQuery(Name = "cohortId")] string? cohortId = null,
        [FromQuery(Name = "courseNature")] string? courseNature = null,
        [FromQuery(Name = "teacherStatus")] string? teacherStatus = null,
        [FromQuery(Name = "classRoomStatus")] string? classRoomStatus = null,
        [FromQuery(Name = "courseName")] string? courseName = null,
        [FromQuery(Name = "classCode")] string? classCode = null,
        [FromQuery(Name = "keyword")] string? keyword = null,
        [FromQuery(Name = "page")] int page = 1,
        [FromQuery(Name = "pageSize")] int pageSize = 20)
    {
        // Out-of-range paging values get a 400 with the message in the ProblemDetails title,
        // before any query runs.
        if (page < 1)
        {
            return BadRequest(new ProblemDetails { Title = "page must be greater than or equal to 1." });
        }

        if (pageSize is < 1 or > 100)
        {
            return BadRequest(new ProblemDetails { Title = "pageSize must be between 1 and 100." });
        }

        // Entries that are not GUIDs are dropped silently. If every entry is invalid, such as
        // "a,b", the list is empty rather than null, so the department filter below matches no
        // task at all.
        var parsedDepartmentIds = !string.IsNullOrWhiteSpace(departmentId)
            ? departmentId.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(id => Guid.TryParse(id.Trim(), out _))
                .Select(id => Guid.Parse(id.Trim()))
                .ToList()
            : null;

        // Unlike departments, only one cohort id is accepted, and an unparsable value turns the
        // cohort filter off.
        Guid? parsedCohortId = !string.IsNullOrWhiteSpace(cohortId)
            && Guid.TryParse(cohortId, out var cid)
            ? cid : null;

        // Works like the department list: unknown nature names are skipped, parsing ignores case,
        // and an all-invalid list yields an empty list that matches nothing.
        var parsedNatures = !string.IsNullOrWhiteSpace(courseNature)
            ? courseNature.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => Enum.TryParse<CourseNature>(s.Trim(), ignoreCase: true, out _))
                .Select(s => Enum.Parse<CourseNature>(s.Trim(), true))
                .ToList()
            : null;

        // An unrecognised status string leaves this null, so no teacher-status filtering happens.
        TeachingTaskStaffingMatchStatus? parsedTeacherStatus =
            !string.IsNullOrWhiteSpace(teacherStatus) && Enum.TryParse<TeachingTaskStaffingMatchStatus>(teacherStatus, ignoreCase: true, out var ts)
            ? ts : null;

        TeachingTaskStaffingMatchStatus? parsedClassRoomStatus =
            !string.IsNullOrWhiteSpace(classRoomStatus) && Enum.TryParse<TeachingTaskStaffingMatchStatus>(classRoomStatus, ignoreCase: true, out var crs)
            ? crs : null;

        // Course names and class codes are compared exactly later on. Entries that are blank after
        // trimming are removed so that " , " cannot add an empty match.
        var courseNames = !string.IsNullOrWhiteSpace(courseName)
            ? courseName.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
            : null;

        var classCodes = !string.IsNullOrWhiteSpace(classCode)
            ? classCode.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
            : null;

        // The three text inputs are ORed, not ANDed. For example, keyword "math" with classCode
        // "T01" keeps tasks whose course or task name contains "math" and also the task numbered
        // T01.
        var hasTextFilter = !string.IsNullOrWhiteSpace(keyword) || courseNames != null || classCodes != null;

        // Everything up to ToListAsync is translated into one database query, newest CreatedAt
        // first. The staffing filters that follow run on the loaded rows, so every row matching
        // the database filters is loaded before paging.
        var teachingTasks = (await TeachingTaskManagementService.WithDetails(ScopedTasks())
            .AsNoTracking()
            .Include(teachingTask => teachingTask.Course)
            .Where(teachingTask => semesterId == null || teachingTask.AcademicTermId == semesterId.Value)
            .Where(teachingTask => parsedDepartmentIds == null || (teachingTask.Course != null && parsedDepartmentIds.Contains(teachingTask.Course.CollegeId)))
            .Where(teachingTask => parsedCohortId == null || teachingTask.Classes.Any(member => member.AdministrativeClassId == parsedCohortId.Value))
            .Where(teachingTask =>
                !hasTextFilter
                || (!string.IsNullOrWhiteSpace(keyword)
                    && ((teachingTask.Course != null && teachingTask.Course.Name.Contains(keyword))
                        || teachingTask.Name.Contains(keyword)))
                || (courseNames != null && teachingTask.Course != null && courseNames.Contains(teachingTask.Course.Name))
                || (classCodes != null && classCodes.Contains(teachingTask.TaskNumber)))
            .Where(teachingTask => parsedNatures == null || parsedNatures.Contains(teachingTask.Course.Nature))
            .OrderByDescending(teachingTask => teachingTask.CreatedAt)
            .ToListAsync())
            .Where(teachingTask =>
            {
                // A task counts as Missing when its Teachers collection is null or empty, and as
                // Assigned otherwise. It is dropped when that derived status differs from the
                // requested one.
                if (parsedTeacherStatus != null
                    && (teachingTask.Teachers == null || teachingTask.Teachers.Count == 0
                        ? TeachingTaskStaffingMatchStatus.Missing
                        : TeachingTaskStaffingMatchStatus.Assigned) != parsedTeacherStatus.Value)
                    return false;
                // Same rule as for teachers, applied to AllowedClassrooms.
                if (parsedClassRoomStatus != null
                    && (teachingTask.AllowedClassrooms == null || teachingTask.AllowedClassrooms.Count == 0
                        ? TeachingTaskStaffingMatchStatus.Missing
                        : TeachingTaskStaffingMatchStatus.Assigned) != parsedClassRoomStatus.Value)
                    return false;
                // A task is kept when no status filter is given or when both requested statuses
                // match.
                return true;
            })
            .ToList();

        // Total is counted after the in-memory staffing filters, so it agrees with the items that
        // can actually be paged.
        var total = teachingTasks.Count;

        // Paging happens in memory. For example, page 3 with pageSize 20 skips 40 items and takes
        // up to 20. A page past the end returns empty Items while still reporting the full Total.
        var paged = teachingTasks
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(teachingTask => teachingTaskManagementService.ToResponse(teachingTask))
            .ToList();

        var pagedResult = new PageResult<object>
        {
            Items = paged,
            Total = total,
            Page = page,
            PageSize = pageSize
        };

        return Ok(pagedResult);
    }

    /// <summary>
    /// Reshapes each department entry into its id, its name and a list of course id/name pairs, and
    /// wraps the whole list under `data`.
    /// </summary>
    [HttpGet("department-scheme-options")]
    public async Task<ActionResult<object>> GetDepartmentSchemeOptions(
        [FromQuery(Name = "semesterId")] Guid semesterId,
        [FromQuery(Name = "courseId")] Guid? courseId = null,
        CancellationToken cancellationToken = default)
    {
        var result = await teachingTaskCourseOptionsService.GetDepartmentSchemeOptionsAsync(semesterId, courseId, cancellationToken);

        return Ok(new
        {
            data = result.Select(d => new
            {
                d.DepartmentId,
                d.DepartmentName,
                schemeCourseMappings = d.SchemeCourseMappings.Select(s => new { s.CourseId, s.CourseName })
            })
        });
    }

    /// <summary>
    /// The `guid` route constraint means a malformed courseId does not match this route at all. The
    /// same holds for the teacher and classroom option routes below.
    /// </summary>
    [HttpGet("courses/{courseId:guid}/options")]
    public async Task<ActionResult<object>> GetCourseOptions(
        Guid courseId,
        [FromQuery(Name = "semesterId")] Guid semesterId,
        CancellationToken cancellationToken)
    {
        var result = await teachingTaskCourseOptionsService.GetCourseOptionsAsync(courseId, semesterId, cancellationToken);
        return Ok(new { data = result });
    }

    [HttpGet("courses/{courseId:guid}/teachers")]
    public async Task<ActionResult<object>> GetTeacherOptions(
        Guid courseId,
        [FromQuery(Name = "semesterId")] Guid semesterId,
        CancellationToken cancellationToken)
    {
        // Lists teacher choices for the course in the given semester, returned unchanged inside
        // the `data` envelope.
        var result = await teachingTaskCourseOptionsService.GetTeacherOptionsAsync(courseId, semesterId, cancellationToken);
        return Ok(new { data = result });
    }

    [HttpGet("courses/{courseId:guid}/classrooms")]
    public async Task<ActionResult<object>> GetClassroomOptions(
        Guid courseId,
        [FromQuery(Name = "semesterId")] Guid semesterId,
        CancellationToken cancellationToken)
    {
        // Lists classroom choices for the course in the given semester, returned unchanged inside
        // the `data` envelope.
        var result = await teachingTaskCourseOptionsService.GetClassroomOptionsAsync(courseId, semesterId, cancellationToken);
        return Ok(new { data = result });
    }

    /// <summary>
    /// Exceptions from the preview are not caught here and reach the client.
    /// </summary>
    [HttpGet("{id:guid}/staffing-preview")]
    public async Task<ActionResult<object>> GetStaffingPreview(Guid id, CancellationToken cancellationToken)
    {
        // The preview comes back from the management service and is passed through unchanged
        // inside the `data` envelope.
        var preview = await teachingTaskManagementService.PreviewStaffingAsync(id, cancellationToken);
        return Ok(new { data = preview });
    }
}
