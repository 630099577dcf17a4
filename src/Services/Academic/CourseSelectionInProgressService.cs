using Jiaowu.Api.Domain.Time;
using Jiaowu.Api.Infrastructure.CourseSelection;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Services.Academic;

public sealed class CourseSelectionInProgressService(AppDbContext dbContext, IClock clock)
{
    /// <summary>
    /// Whether a round of the term is open for selection now; with no term, none is.
    /// </summary>
    public async Task<bool> IsRoundInProgressAsync(Guid? academicTermId) =>
        academicTermId is not null &&
        (await dbContext.CourseSelectionRounds.AsNoTracking().Where(x => x.AcademicTermId == academicTermId).ToListAsync())
            .Any(x => CourseSelectionRules.IsSelectionOpen(x, clock.UtcNow));
}
