using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Infrastructure.Teaching;

public static class AcademicContextResolver
{
    /// <summary>
    /// The term marked current, else the first term whose dates hold today (ByDate true), else
    /// none. Terms are taken in the caller's order.
    /// </summary>
    public static (AcademicTerm? Term, bool ByDate) ResolveActiveTerm(IReadOnlyList<AcademicTerm> terms)
    {
        if (terms.FirstOrDefault(x => x.IsCurrent) is { } current)
        {
            return (current, false);
        }

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var byDate = terms.FirstOrDefault(x => x.StartDate <= today && today <= x.EndDate);
        return (byDate, byDate is not null);
    }
}
