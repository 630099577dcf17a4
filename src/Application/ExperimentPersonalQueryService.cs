using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

/// <summary>
/// The caller's own declaration records: a student's declarations (optionally by experiment
/// name), and the personal record of those declared in a date range, which for a teacher are the
/// declarations they reviewed.
/// </summary>
public sealed class ExperimentPersonalQueryService(AppDbContext db)
{
    public async Task<List<ExperimentRequestListItemDto>> GetMyRequestsAsync(Guid? userId, string? keyword, CancellationToken cancellationToken)
    {
        var query = ExperimentDeclarationQueries.Declarations(db).Where(x => x.Student.UserId == userId);
        if (!string.IsNullOrWhiteSpace(keyword)) query = query.Where(x => x.ExperimentProject.Name.Contains(keyword));
        var rows = await query.OrderByDescending(x => x.CreatedAt).ToListAsync(cancellationToken);
        return rows.Select(ExperimentDeclarationQueries.ToListItem).ToList();
    }

    public Task<PageResult<ExperimentRequestListItemDto>> GetPersonalRecordAsync(
        Guid? userId, bool isTeacher, DateOnly from, DateOnly to, int page, int pageSize, CancellationToken cancellationToken)
    {
        var start = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var end = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var declarations = ExperimentDeclarationQueries.Declarations(db).Where(x => x.CreatedAt >= start && x.CreatedAt < end);
        var query = isTeacher ? declarations.Where(x => x.ReviewedBy == userId) : declarations.Where(x => x.Student.UserId == userId);
        return ExperimentDeclarationQueries.PageAsync(query, page, pageSize, cancellationToken);
    }
}
