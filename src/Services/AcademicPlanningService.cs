using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Services;

public interface IAcademicPlanningService
{
    Task<AcademicPlanningResult> BuildAsync(Guid schoolId, Guid studentId, AcademicPlanningOptions options);

    Task<AcademicPlanningResult> UpdateManualPlanAsync(Guid schoolId, Guid studentId, AcademicPlanningUpdateRequest request);
}

public sealed record AcademicPlanningOptions(decimal? TotalCredits, int RequirementSemesterOffset);

public sealed record AcademicPlanningRequestEntry(int Semester, IReadOnlyCollection<Guid> CourseIds);

public sealed record AcademicPlanningUpdateRequest(IReadOnlyCollection<AcademicPlanningRequestEntry> Entries);

public sealed record AcademicPlanningResult(
    Guid StudentId,
    Guid CurriculumPlanId,
    bool IsManual,
    decimal TotalCredits,
    decimal PlannedCredits,
    decimal EarnedCredits,
    IReadOnlyList<AcademicPlanningSemester> Semesters);

public sealed record AcademicPlanningSemester(int Semester, decimal Credits, IReadOnlyList<AcademicPlanningCourse> Courses);

public sealed record AcademicPlanningCourse(Guid CourseId, string Code, string Name, decimal Credits, bool Passed);

/// <summary>
/// A student's academic plan (学业规划) from the curriculum plan of the student's major for the
/// student's grade, the published plan before drafts. Its courses go to their recommended semester
/// shifted by the offset (never before semester 1), unless a manual plan is stored for the student;
/// a course is passed when a published grade record of the student scores 60 or more. Refusals are
/// thrown as ArgumentException.
/// </summary>
public sealed class AcademicPlanningService(AppDbContext db) : IAcademicPlanningService
{
    private const decimal PassScore = 60;

    public async Task<AcademicPlanningResult> BuildAsync(Guid schoolId, Guid studentId, AcademicPlanningOptions options)
    {
        if (options.TotalCredits < 0)
        {
            throw new ArgumentException("总学分不能为负数。");
        }

        var plan = await FindPlanAsync(schoolId, studentId);
        var manual = await db.AcademicPlanCourses.AsNoTracking().Include(x => x.Course)
            .Where(x => x.StudentId == studentId).ToListAsync();
        var placed = manual.Count > 0
            ? manual.Select(x => (x.Semester, x.Course))
            : plan.Modules.SelectMany(x => x.Courses)
                .Select(x => (Semester: Math.Max(1, x.RecommendedSemester + options.RequirementSemesterOffset), x.Course));
        var passed = (await db.GradeRecords
            .Where(x => x.StudentId == studentId && x.GradeSheet.Status == GradeSheetStatus.Published && x.TotalScore >= PassScore)
            .Select(x => x.GradeSheet.TeachingTask.CourseId).ToListAsync()).ToHashSet();

        var semesters = placed.GroupBy(x => x.Semester).OrderBy(x => x.Key).Select(semester => new AcademicPlanningSemester(
            semester.Key,
            semester.Sum(x => x.Course.Credits),
            semester.OrderBy(x => x.Course.Code).Select(x => new AcademicPlanningCourse(
                x.Course.Id, x.Course.Code, x.Course.Name, x.Course.Credits, passed.Contains(x.Course.Id))).ToList())).ToList();
        var courses = semesters.SelectMany(x => x.Courses).ToList();
        return new AcademicPlanningResult(
            studentId,
            plan.Id,
            manual.Count > 0,
            options.TotalCredits ?? plan.Modules.Sum(x => x.RequiredCredits),
            courses.Sum(x => x.Credits),
            courses.Where(x => x.Passed).Sum(x => x.Credits),
            semesters);
    }

    /// <summary>
    /// Replaces the student's manual plan with the request's courses; an empty request leaves none,
    /// so the curriculum plan's placement applies again.
    /// </summary>
    public async Task<AcademicPlanningResult> UpdateManualPlanAsync(Guid schoolId, Guid studentId, AcademicPlanningUpdateRequest request)
    {
        await FindPlanAsync(schoolId, studentId);
        var courseIds = request.Entries.SelectMany(x => x.CourseIds).ToList();
        if (courseIds.Distinct().Count() != courseIds.Count)
        {
            throw new ArgumentException("同一课程在学业规划中出现了多次。");
        }
        if (await db.Courses.CountAsync(x => courseIds.Contains(x.Id) && x.DeletedAt == null && x.IsEnabled) != courseIds.Count)
        {
            throw new ArgumentException("学业规划中有不存在或已停用的课程。");
        }

        db.AcademicPlanCourses.RemoveRange(await db.AcademicPlanCourses.Where(x => x.StudentId == studentId).ToListAsync());
        db.AcademicPlanCourses.AddRange(request.Entries.SelectMany(entry => entry.CourseIds.Select(courseId =>
            new AcademicPlanCourse { StudentId = studentId, Semester = entry.Semester, CourseId = courseId })));
        await db.SaveChangesAsync();
        return await BuildAsync(schoolId, studentId, new AcademicPlanningOptions(null, 0));
    }

    private async Task<CurriculumPlan> FindPlanAsync(Guid schoolId, Guid studentId)
    {
        var administrativeClass = await db.Students.AsNoTracking()
            .Where(x => x.Id == studentId && x.AdministrativeClass.Major.CollegeId == schoolId)
            .Select(x => x.AdministrativeClass).FirstOrDefaultAsync()
            ?? throw new ArgumentException("学生不存在或不属于该学院。");
        return await db.CurriculumPlans.AsNoTracking()
            .Include(x => x.Modules).ThenInclude(x => x.Courses).ThenInclude(x => x.Course)
            .ForClass(administrativeClass)
            .FirstOrDefaultAsync()
            ?? throw new ArgumentException("该学生的专业和年级没有培养方案。");
    }
}

public static class CurriculumPlanQueries
{
    /// <summary>
    /// The curriculum plans of the class's major for its grade, the published plan first, then the
    /// newest: the first is the plan of the class's students.
    /// </summary>
    public static IQueryable<CurriculumPlan> ForClass(this IQueryable<CurriculumPlan> plans, AdministrativeClass administrativeClass) =>
        plans.Where(x => x.MajorId == administrativeClass.MajorId && x.EffectiveGrade == administrativeClass.Grade)
            .OrderByDescending(x => x.Status == CurriculumPlanStatus.Published).ThenByDescending(x => x.CreatedAt);
}
