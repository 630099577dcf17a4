/*
 * Reads and edits curriculum plans through the database context, always loading a plan with its
 * modules, their courses and each linked course row, so the DTO mapping can read course code, name
 * and credits. Each mutation finds the plan tracked, checks that it is still Draft, changes the
 * graph and saves. It then rereads the plan untracked to return a fresh DTO. Cloning copies the
 * whole module and course tree into a new Draft plan of the same major.
 */
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application.Academic;

/// <summary>
/// Curriculum plans with their modules and courses. Only a Draft plan takes new modules and
/// courses; freezing publishes it. Refusals are thrown as ProblemException (404/409).
/// </summary>
public sealed class CurriculumService(AppDbContext db)
{
    public async Task<IReadOnlyList<CurriculumPlanDto>> ListAsync(CancellationToken cancellationToken)
    {
        // Sorts newest effective grade first, then by name and version; the sort runs in the
        // database and the DTO mapping runs in memory afterwards.
        var plans = await Plans().AsNoTracking()
            .OrderByDescending(x => x.EffectiveGrade).ThenBy(x => x.Name).ThenBy(x => x.Version)
            .ToListAsync(cancellationToken);
        return plans.Select(ToDto).ToList();
    }

    public async Task<CurriculumPlanDto?> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        // Returns null for an unknown id; the mutating methods reread what they just saved through
        // this method, which is why they apply the null-forgiving operator to its result.
        var plan = await Plans().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        return plan is null ? null : ToDto(plan);
    }

    public async Task<CurriculumPlanDto> CloneAsync(CloneCurriculumPlanRequestDto request, Guid userId, CancellationToken cancellationToken)
    {
        var source = await FindAsync(request.PlanId, cancellationToken);
        // The copy takes its name, version and grade from the request and its major from the
        // source. No ids or creation fields are copied, so every module and course becomes a new
        // row. Status is reset to Draft even when the source is Published.
        var clone = new CurriculumPlan
        {
            Name = request.Name,
            Version = request.Version,
            EffectiveGrade = request.EffectiveGrade,
            MajorId = source.MajorId,
            Status = CurriculumPlanStatus.Draft,
            CreatedBy = userId,
            Modules = source.Modules.Select(module => new CurriculumModule
            {
                Code = module.Code,
                Name = module.Name,
                RequiredCredits = module.RequiredCredits,
                SortOrder = module.SortOrder,
                Courses = module.Courses.Select(course => new CurriculumCourse
                {
                    CourseId = course.CourseId,
                    RecommendedSemester = course.RecommendedSemester,
                    Type = course.Type,
                    Notes = course.Notes
                }).ToList()
            }).ToList()
        };
        db.CurriculumPlans.Add(clone);
        await db.SaveChangesAsync(cancellationToken);
        // Rereads through GetAsync so the returned DTO carries the course details of the copied
        // entries.
        return (await GetAsync(clone.Id, cancellationToken))!;
    }

    public async Task<CurriculumPlanDto> AddModuleAsync(AddCurriculumModuleRequestDto request, CancellationToken cancellationToken)
    {
        var plan = await FindDraftAsync(request.PlanId, cancellationToken);
        // The module is added to the tracked plan's collection, so SaveChanges inserts it with
        // this plan as its parent.
        plan.Modules.Add(new CurriculumModule
        {
            Code = request.Code,
            Name = request.Name,
            RequiredCredits = request.RequiredCredits,
            SortOrder = request.SortOrder
        });
        await db.SaveChangesAsync(cancellationToken);
        return (await GetAsync(plan.Id, cancellationToken))!;
    }

    public async Task<CurriculumPlanDto> AddCourseAsync(AddCurriculumCourseRequestDto request, CancellationToken cancellationToken)
    {
        var plan = await FindDraftAsync(request.PlanId, cancellationToken);
        // The module is searched only among this plan's loaded modules, so a module id that
        // belongs to another plan is reported as missing.
        var module = plan.Modules.FirstOrDefault(x => x.Id == request.ModuleId)
            ?? throw new ProblemException(StatusCodes.Status404NotFound, "培养方案中没有该模块。");
        // The course must exist, must not be soft-deleted and must be enabled; otherwise the
        // result is a 409, not a 404.
        if (!await db.Courses.AnyAsync(x => x.Id == request.CourseId && x.DeletedAt == null && x.IsEnabled, cancellationToken))
        {
            throw new ProblemException(StatusCodes.Status409Conflict, "课程不存在或已停用。");
        }
        // A course may appear only once in the whole plan, across all modules and not just in the
        // target module.
        if (plan.Modules.SelectMany(x => x.Courses).Any(x => x.CourseId == request.CourseId))
        {
            throw new ProblemException(StatusCodes.Status409Conflict, "该课程已在培养方案中。");
        }

        module.Courses.Add(new CurriculumCourse
        {
            CourseId = request.CourseId,
            RecommendedSemester = request.RecommendedSemester,
            Type = request.Type,
            Notes = request.Notes
        });
        await db.SaveChangesAsync(cancellationToken);
        return (await GetAsync(plan.Id, cancellationToken))!;
    }

    public async Task<CurriculumPlanDto> FreezeAsync(Guid id, CancellationToken cancellationToken)
    {
        // Freezing is allowed only from Draft, so freezing a plan a second time gets a 409 from
        // FindDraftAsync.
        var plan = await FindDraftAsync(id, cancellationToken);
        plan.Status = CurriculumPlanStatus.Published;
        await db.SaveChangesAsync(cancellationToken);
        return (await GetAsync(plan.Id, cancellationToken))!;
    }

    /// <summary>
    /// Every reader and finder goes through this include chain, and ToDto depends on the Course row
    /// of each entry being loaded.
    /// </summary>
    private IQueryable<CurriculumPlan> Plans() =>
        db.CurriculumPlans.Include(x => x.Modules).ThenInclude(x => x.Courses).ThenInclude(x => x.Course);

    /// <summary>
    /// The plan is tracked by default, so callers can change the returned plan and save it.
    /// </summary>
    private async Task<CurriculumPlan> FindAsync(Guid id, CancellationToken cancellationToken) =>
        await Plans().FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
        ?? throw new ProblemException(StatusCodes.Status404NotFound, "培养方案不存在。");

    private async Task<CurriculumPlan> FindDraftAsync(Guid id, CancellationToken cancellationToken)
    {
        var plan = await FindAsync(id, cancellationToken);
        return plan.Status == CurriculumPlanStatus.Draft
            ? plan
            : throw new ProblemException(StatusCodes.Status409Conflict, "培养方案已冻结，不能再修改。");
    }

    /// <summary>
    /// Modules sort by SortOrder then Code, and courses by recommended semester then course code.
    /// For example, semester 1 MATH101 comes before semester 1 PHYS101, which comes before any
    /// semester 2 course.
    /// </summary>
    private static CurriculumPlanDto ToDto(CurriculumPlan plan) => new(
        plan.Id,
        plan.Name,
        plan.Version,
        plan.EffectiveGrade,
        plan.MajorId,
        plan.Status,
        plan.CreatedBy,
        plan.CreatedAt,
        plan.Modules.OrderBy(x => x.SortOrder).ThenBy(x => x.Code).Select(module => new CurriculumModuleDto(
            module.Id,
            module.Code,
            module.Name,
            module.RequiredCredits,
            module.SortOrder,
            module.Courses.OrderBy(x => x.RecommendedSemester).ThenBy(x => x.Course.Code).Select(course => new CurriculumCourseDto(
                course.Id,
                course.CourseId,
                course.Course.Code,
                course.Course.Name,
                course.Course.Credits,
                course.RecommendedSemester,
                course.Type,
                course.Notes)).ToList())).ToList());
}
