using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Grades;

public sealed record ExperimentGradeAggregateProject(Guid ExperimentProjectId, string Code, string Name, decimal ContributionWeight, DateTimeOffset? PublishedAt);

/// <summary>
/// Scores holds every student asked for: their summary score, or null when they have none.
/// </summary>
public sealed record ExperimentGradeAggregate(
    int PublishedProjectCount,
    IReadOnlyList<ExperimentGradeAggregateProject> Projects,
    IReadOnlyDictionary<Guid, decimal?> Scores);

public static class ExperimentGradeAggregationService
{
    /// <summary>
    /// A teaching task's experiment summary, from the published grade sheets of its projects: a
    /// student's score is the mean of their totals weighted by each sheet's ContributionWeight,
    /// to one place; a sheet where the student has no total is left out.
    /// </summary>
    public static async Task<ExperimentGradeAggregate> CalculateAsync(
        AppDbContext db, Guid teachingTaskId, IReadOnlyCollection<Guid> studentIds, CancellationToken cancellationToken)
    {
        var sheets = await db.ExperimentGradeSheets.AsNoTracking()
            .Where(x => x.ExperimentProject.TeachingTaskId == teachingTaskId && x.Status == ExperimentGradeSheetStatus.Published)
            .OrderBy(x => x.ExperimentProject.Code)
            .Select(x => new
            {
                Project = new ExperimentGradeAggregateProject(x.ExperimentProjectId, x.ExperimentProject.Code, x.ExperimentProject.Name, x.ContributionWeight, x.PublishedAt),
                Totals = x.Records.Where(r => r.TotalScore != null).Select(r => new { r.StudentId, Score = r.TotalScore!.Value }).ToList()
            })
            .ToListAsync(cancellationToken);
        var scores = studentIds.Distinct().ToDictionary(id => id, id =>
        {
            var totals = sheets.SelectMany(x => x.Totals.Where(t => t.StudentId == id).Select(t => (t.Score, x.Project.ContributionWeight))).ToList();
            return totals.Count == 0 ? (decimal?)null
                : Math.Round(totals.Sum(t => t.Score * t.ContributionWeight) / totals.Sum(t => t.ContributionWeight), 1);
        });
        return new(sheets.Count, sheets.Select(x => x.Project).ToList(), scores);
    }
}
