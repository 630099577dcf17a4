using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

/// <summary>
/// What the experiment declaration services share: the declarations with the rows their lists
/// show, the list and detail rows, one page of a list, the caller's own teaching tasks and the
/// catalogue's projects.
/// </summary>
internal static class ExperimentDeclarationQueries
{
    public static IQueryable<ExperimentDeclaration> Declarations(AppDbContext db) => db.ExperimentDeclarations.AsNoTracking()
        .Include(x => x.Student.AdministrativeClass)
        .Include(x => x.ExperimentProject.TeachingTask.Course)
        .Include(x => x.ExperimentType);

    public static ExperimentRequestListItemDto ToListItem(ExperimentDeclaration x) => new(
        x.Id, x.SerialNumber, x.Student.StudentNumber, x.Student.Name, x.Student.AdministrativeClass.Code,
        x.ExperimentProject.TeachingTask.Course.Code, x.ExperimentProject.Name, x.Category, x.ExperimentType?.Name,
        x.FormScore, x.Score, x.Status, x.CreatedAt);

    public static ExperimentRequestDetailDto ToDetail(ExperimentDeclaration x) => new(ToListItem(x), x.Snapshot, x.ReviewComment, x.ReviewedAt);

    /// <summary>
    /// One page of declarations, the newest first.
    /// </summary>
    public static async Task<PageResult<ExperimentRequestListItemDto>> PageAsync(
        IQueryable<ExperimentDeclaration> query, int page, int pageSize, CancellationToken cancellationToken)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 100);
        var rows = await query.OrderByDescending(x => x.CreatedAt).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
        return new(rows.Select(ToListItem).ToList(), await query.CountAsync(cancellationToken), page, pageSize);
    }

    /// <summary>
    /// The teaching tasks the user teaches and those on the roster of the user's student row.
    /// </summary>
    public static IQueryable<Guid> CallerTaskIds(AppDbContext db, Guid? userId) =>
        db.TeachingTaskTeachers.Where(x => x.Teacher.UserId == userId).Select(x => x.TeachingTaskId)
            .Union(TeachingTaskRosterQuery.Entries(db)
                .Where(x => db.Students.Any(student => student.Id == x.StudentId && student.UserId == userId))
                .Select(x => x.TeachingTaskId));

    /// <summary>
    /// The published projects, those of the tasks taught on the campus when there is one.
    /// </summary>
    public static IQueryable<ExperimentProject> Catalog(AppDbContext db, Guid? campusId) => db.ExperimentProjects.Where(x =>
        x.Status == ExperimentProjectStatus.Published
        && (campusId == null || x.TeachingTask.Schedules.Any(schedule => schedule.CampusId == campusId)));
}
