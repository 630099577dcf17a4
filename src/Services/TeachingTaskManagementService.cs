using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Contracts;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Services;

/// <summary>
/// Teaching tasks as the task list and the staffing preview show them. A task has its teachers, or
/// its classrooms, when it has at least one; a classroom seats the task when its capacity reaches
/// the task's expected students. Refusals are thrown as ProblemException (404).
/// </summary>
public sealed class TeachingTaskManagementService(AppDbContext db)
{
    /// <summary>
    /// Loads what ToResponse and the preview read: the term, the course and its college, the
    /// teachers, the classes and the allowed classrooms.
    /// </summary>
    public static IQueryable<TeachingTask> WithDetails(IQueryable<TeachingTask> tasks) => tasks
        .Include(x => x.AcademicTerm)
        .Include(x => x.Course).ThenInclude(x => x.College)
        .Include(x => x.Teachers).ThenInclude(x => x.Teacher)
        .Include(x => x.Classes).ThenInclude(x => x.AdministrativeClass)
        .Include(x => x.AllowedClassrooms).ThenInclude(x => x.Classroom)
        .AsSplitQuery();

    public Task<TeachingTask?> GetTeachingTaskWithDetailsAsync(Guid id, CancellationToken cancellationToken) =>
        WithDetails(db.TeachingTasks).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public TeachingTaskResponse ToResponse(TeachingTask task) => new(
        task.Id,
        task.AcademicTermId,
        task.AcademicTerm.Name,
        task.CourseId,
        task.Course.Code,
        task.Course.Name,
        task.TaskNumber,
        task.Name,
        task.Course.Nature,
        task.Course.Credits,
        task.Course.TotalHours,
        task.Course.CollegeId,
        task.Course.College?.Name,
        task.ExpectedStudentCount,
        task.SchedulingMode,
        task.WeeklyHours,
        Teachers(task),
        Cohorts(task),
        task.Status,
        task.Notes,
        task.CreatedAt,
        task.UpdatedAt);

    public async Task<TeachingTaskStaffingPreviewResponse> PreviewStaffingAsync(Guid id, CancellationToken cancellationToken)
    {
        var task = await GetTeachingTaskWithDetailsAsync(id, cancellationToken)
            ?? throw new ProblemException(StatusCodes.Status404NotFound, "教学任务不存在。");
        return new TeachingTaskStaffingPreviewResponse(
            task.Id,
            task.ExpectedStudentCount,
            MatchStatus(task.Teachers.Count),
            Teachers(task),
            MatchStatus(task.AllowedClassrooms.Count),
            task.AllowedClassrooms.OrderBy(x => x.Classroom.Name).Select(x => new TeachingTaskStaffingClassroomResponse(
                x.ClassroomId, x.Classroom.Name, x.Classroom.Capacity, x.Classroom.Capacity >= task.ExpectedStudentCount)).ToList());
    }

    /// <summary>
    /// The task's administrative classes by code (needs Classes with AdministrativeClass loaded).
    /// </summary>
    public static IReadOnlyList<TeachingTaskCohortResponse> Cohorts(TeachingTask task) => task.Classes
        .OrderBy(x => x.AdministrativeClass.Code)
        .Select(x => new TeachingTaskCohortResponse(
            x.AdministrativeClassId, x.AdministrativeClass.Code, x.AdministrativeClass.Name, x.AdministrativeClass.Grade))
        .ToList();

    private static IReadOnlyList<TeachingTaskTeacherResponse> Teachers(TeachingTask task) => task.Teachers
        .OrderByDescending(x => x.IsPrimary).ThenBy(x => x.Teacher.TeacherNumber)
        .Select(x => new TeachingTaskTeacherResponse(x.TeacherId, x.Teacher.TeacherNumber, x.Teacher.Name, x.IsPrimary))
        .ToList();

    private static TeachingTaskStaffingMatchStatus MatchStatus(int count) =>
        count == 0 ? TeachingTaskStaffingMatchStatus.Missing : TeachingTaskStaffingMatchStatus.Assigned;
}
