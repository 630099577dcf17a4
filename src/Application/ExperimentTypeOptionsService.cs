using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

/// <summary>
/// The experiment-type dictionary for the type dropdown: the enabled types in their order.
/// </summary>
public static class ExperimentTypeOptionsService
{
    public static Task<List<ExperimentTypeOptionDto>> ListAsync(AppDbContext db, CancellationToken cancellationToken) =>
        db.ExperimentTypes.AsNoTracking()
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .Select(x => new ExperimentTypeOptionDto(x.Id, x.Name))
            .ToListAsync(cancellationToken);
}
