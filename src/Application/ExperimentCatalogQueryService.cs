/*
 * Builds the experiment project listings. ListPeriodsAsync loads the declaration periods and the
 * caller's projects separately and then matches them in memory. A project belongs to a period when
 * it is in the same term and its date range overlaps the period's, and periods with no matching
 * task are dropped. The paged list starts from the caller's managed projects and narrows them by
 * term, period and name, while the student list uses the campus catalogue.
 */
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

/// <summary>
/// The experiment catalogue: the students' list (published projects on the caller's campus), the
/// managers' paged list (the projects in the caller's data scope), the declaration periods with the caller's tasks in each, and a caller's own
/// declaration. A project is in a period when it belongs to the period's term and their dates overlap.
/// </summary>
public sealed class ExperimentCatalogQueryService(AppDbContext db, ICurrentCampus campus)
{
    public async Task<List<ExperimentPeriodDto>> ListPeriodsAsync(Guid? academicTermId, Guid? userId, CancellationToken cancellationToken)
    {
        var periods = await db.ExperimentPeriods.AsNoTracking()
            .Where(x => academicTermId == null || x.AcademicTermId == academicTermId)
            .OrderBy(x => x.StartsAt).ThenBy(x => x.PeriodNumber)
            .ToListAsync(cancellationToken);
        var taskIds = ExperimentDeclarationQueries.CallerTaskIds(db, userId);
        // Each project row carries a task summary: the names of the task's classes and the number
        // of Active students summed over those classes.
        var projects = await db.ExperimentProjects.AsNoTracking()
            .Where(x => taskIds.Contains(x.TeachingTaskId))
            .Select(x => new
            {
                x.TeachingTask.AcademicTermId,
                x.StartDate,
                x.EndDate,
                Task = new ExperimentPeriodTaskDto(
                    x.TeachingTaskId,
                    x.TeachingTask.TaskNumber,
                    x.TeachingTask.Course.Name,
                    x.TeachingTask.Classes.Select(item => item.AdministrativeClass.Name).ToList(),
                    x.TeachingTask.Classes.Sum(item => item.AdministrativeClass.Students.Count(student => student.Status == StudentStatus.Active)))
            })
            .ToListAsync(cancellationToken);
        return periods
            .Select(period => new ExperimentPeriodDto(
                period.Id,
                new ExperimentPeriodOption(period.AcademicTermId, period.PeriodNumber, period.Name,
                    period.StartsAt.ToString("yyyy-MM-dd"), period.EndsAt.ToString("yyyy-MM-dd")),
                projects
                    .Where(x => x.AcademicTermId == period.AcademicTermId && x.StartDate <= period.EndsAt && x.EndDate >= period.StartsAt)
                    .Select(x => x.Task)
                    .DistinctBy(x => x.TeachingTaskId)
                    .ToList()))
            .Where(x => x.TeachingTasks.Count > 0)
            .ToList();
    }

    public async Task<List<ExperimentCatalogDto>> QueryAsync(CancellationToken cancellationToken)
    {
        var campusId = await campus.GetCampusIdAsync(cancellationToken);
        return await Rows(ExperimentDeclarationQueries.Catalog(db, campusId)).ToListAsync(cancellationToken);
    }

    public async Task<PageResult<ExperimentCatalogDto>> QueryPageAsync(
        Guid? academicTermId, Guid? periodId, string? name, Guid? userId, int page, int pageSize, CancellationToken cancellationToken)
    {
        // A page below 1 becomes 1 and the page size is held between 10 and 100, so a pageSize of
        // 5 becomes 10 and 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 100);
        var query = TeachingTaskScope.ManagedProjects(db, campus.User);
        if (academicTermId.HasValue) query = query.Where(x => x.TeachingTask.AcademicTermId == academicTermId);
        if (periodId.HasValue)
        {
            // An unknown period id gives a 404 rather than an empty page.
            var period = await db.ExperimentPeriods.AsNoTracking().FirstOrDefaultAsync(x => x.Id == periodId, cancellationToken)
                ?? throw new ProblemException(StatusCodes.Status404NotFound, "申报期不存在。");
            // Applies the same term-and-overlap rule as ListPeriodsAsync, here translated into the
            // database query.
            query = query.Where(x =>
                x.TeachingTask.AcademicTermId == period.AcademicTermId && x.StartDate <= period.EndsAt && x.EndDate >= period.StartsAt);
        }

        if (!string.IsNullOrWhiteSpace(name)) query = query.Where(x => x.Name.Contains(name));
        // Rows applies the StartDate then Code order before Skip and Take, so paging works on a
        // fixed order. The total is counted on the filtered query without the paging.
        var items = await Rows(query).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
        return new(items, await query.CountAsync(cancellationToken), page, pageSize);
    }

    public async Task<ExperimentRequestDetailDto> ResolveRequestDetailAsync(Guid id, Guid? userId, CancellationToken cancellationToken)
    {
        // Matches on both the id and the caller's user id through the student, so another
        // student's declaration gets the same 404 as a missing one.
        var declaration = await ExperimentDeclarationQueries.Declarations(db)
            .FirstOrDefaultAsync(x => x.Id == id && x.Student.UserId == userId, cancellationToken)
            ?? throw new ProblemException(StatusCodes.Status404NotFound, "没有该申报记录。");
        return ExperimentDeclarationQueries.ToDetail(declaration);
    }

    /// <summary>
    /// An untracked projection to the catalogue DTO, ordered by start date then code.
    /// </summary>
    private static IQueryable<ExperimentCatalogDto> Rows(IQueryable<ExperimentProject> query) => query.AsNoTracking()
        .OrderBy(x => x.StartDate).ThenBy(x => x.Code)
        .Select(x => new ExperimentCatalogDto(x.Id, x.Code, x.Name, x.ArrangementMode, x.Status, x.StartDate, x.EndDate,
            x.TeachingTask.AcademicTermId, x.TeachingTask.TaskNumber, x.TeachingTask.Course.Code, x.TeachingTask.Course.Name));
}
