using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Contracts;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Services;

/// <summary>
/// What is on offer for building a teaching task of a course in a term: the colleges whose
/// curriculum plans hold the course, the course's tasks in the term, the active teachers of its
/// college with the load they already carry in the term, and the classrooms that seat the course's
/// largest task in the term. An unknown term or course is refused as ProblemException (404).
/// </summary>
public sealed class TeachingTaskCourseOptionsService(AppDbContext db)
{
    /// <summary>
    /// Each college by name with the distinct courses of its majors' curriculum plans by code; with
    /// a course id, only the colleges whose plans hold that course, and only that course.
    /// </summary>
    public async Task<IReadOnlyList<DepartmentSchemeOption>> GetDepartmentSchemeOptionsAsync(
        Guid semesterId, Guid? courseId, CancellationToken cancellationToken)
    {
        await EnsureTermAsync(semesterId, cancellationToken);
        var mappings = await db.CurriculumPlans.AsNoTracking()
            .SelectMany(plan => plan.Modules.SelectMany(module => module.Courses).Select(item => new
            {
                plan.Major.CollegeId,
                CollegeName = plan.Major.College.Name,
                item.CourseId,
                item.Course.Code,
                item.Course.Name
            }))
            .Where(x => courseId == null || x.CourseId == courseId)
            .Distinct()
            .ToListAsync(cancellationToken);
        return mappings.GroupBy(x => (x.CollegeId, x.CollegeName)).OrderBy(x => x.Key.CollegeName)
            .Select(college => new DepartmentSchemeOption(college.Key.CollegeId, college.Key.CollegeName,
                college.OrderBy(x => x.Code).Select(x => new SchemeCourseMapping(x.CourseId, x.Name)).ToList()))
            .ToList();
    }

    public async Task<TeachingTaskCourseOptionsResponse> GetCourseOptionsAsync(
        Guid courseId, Guid semesterId, CancellationToken cancellationToken)
    {
        var course = await FindCourseAsync(courseId, semesterId, cancellationToken);
        var tasks = await TermTasks(courseId, semesterId)
            .Include(x => x.Classes).ThenInclude(x => x.AdministrativeClass)
            .OrderBy(x => x.TaskNumber)
            .ToListAsync(cancellationToken);
        return new TeachingTaskCourseOptionsResponse(course.Id, course.Code, course.Name, course.Nature, course.Credits, course.TotalHours,
            tasks.Select(x => new TeachingClassOption(
                x.Id, x.TaskNumber, x.Name, x.Status, x.ExpectedStudentCount, TeachingTaskManagementService.Cohorts(x))).ToList());
    }

    public async Task<IReadOnlyList<TeachingTaskTeacherOption>> GetTeacherOptionsAsync(
        Guid courseId, Guid semesterId, CancellationToken cancellationToken)
    {
        var course = await FindCourseAsync(courseId, semesterId, cancellationToken);
        return await db.Teachers.AsNoTracking()
            .Where(x => x.CollegeId == course.CollegeId && x.Status == TeacherStatus.Active)
            .OrderBy(x => x.TeacherNumber)
            .Select(x => new TeachingTaskTeacherOption(x.Id, x.TeacherNumber, x.Name, x.Title,
                db.TeachingTasks.Count(task => task.AcademicTermId == semesterId && task.Teachers.Any(link => link.TeacherId == x.Id)),
                db.TeachingTasks.Where(task => task.AcademicTermId == semesterId && task.Teachers.Any(link => link.TeacherId == x.Id))
                    .Sum(task => task.WeeklyHours)))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Rooms by capacity, then name, that seat the most students any task of the course expects in
    /// the term (every room when the course has no task there).
    /// </summary>
    public async Task<IReadOnlyList<TeachingTaskClassroomOption>> GetClassroomOptionsAsync(
        Guid courseId, Guid semesterId, CancellationToken cancellationToken)
    {
        await FindCourseAsync(courseId, semesterId, cancellationToken);
        var students = await TermTasks(courseId, semesterId).MaxAsync(x => (int?)x.ExpectedStudentCount, cancellationToken) ?? 0;
        return await db.Classrooms.AsNoTracking()
            .Where(x => x.Capacity >= students)
            .OrderBy(x => x.Capacity).ThenBy(x => x.Name)
            .Select(x => new TeachingTaskClassroomOption(x.Id, x.Name, x.Building.Name, x.Building.Campus.Name, x.Capacity))
            .ToListAsync(cancellationToken);
    }

    private IQueryable<TeachingTask> TermTasks(Guid courseId, Guid semesterId) =>
        db.TeachingTasks.AsNoTracking().Where(x => x.CourseId == courseId && x.AcademicTermId == semesterId);

    private async Task EnsureTermAsync(Guid semesterId, CancellationToken cancellationToken)
    {
        if (!await db.AcademicTerms.AnyAsync(x => x.Id == semesterId, cancellationToken))
        {
            throw new ProblemException(StatusCodes.Status404NotFound, "学期不存在。");
        }
    }

    private async Task<Course> FindCourseAsync(Guid courseId, Guid semesterId, CancellationToken cancellationToken)
    {
        await EnsureTermAsync(semesterId, cancellationToken);
        return await db.Courses.AsNoTracking().FirstOrDefaultAsync(x => x.Id == courseId && x.DeletedAt == null, cancellationToken)
            ?? throw new ProblemException(StatusCodes.Status404NotFound, "课程不存在。");
    }
}
