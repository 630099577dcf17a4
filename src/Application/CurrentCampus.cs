using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

public interface ICurrentCampus
{
    /// <summary>
    /// The signed-in user whose campus this is; the experiment services built with it keep to
    /// that user's data scope.
    /// </summary>
    CurrentUserScope User { get; }

    Task<Guid?> GetCampusIdAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The signed-in user's campus: the campus that most weekly schedule rows of the user's own
/// teaching tasks (those taught, or those on a student's roster) name. A user without such rows,
/// a manager for one, has none, and the experiment catalogue is then not limited to a campus.
/// </summary>
public sealed class CurrentCampus(AppDbContext db, CurrentUserScope user) : ICurrentCampus
{
    public CurrentUserScope User => user;

    public Task<Guid?> GetCampusIdAsync(CancellationToken cancellationToken)
    {
        var taskIds = ExperimentDeclarationQueries.CallerTaskIds(db, user.UserId);
        return db.TeachingTaskSchedules
            .Where(x => x.CampusId != null && taskIds.Contains(x.TeachingTaskId))
            .GroupBy(x => x.CampusId)
            .OrderByDescending(x => x.Count())
            .Select(x => x.Key)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
