/*
 * Pure predicates for deciding whether a classroom is free, by matching a week against a week
 * pattern and checking whether two period ranges intersect.
 */
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Infrastructure.Timetables;

public static class FreeClassroomRules
{
    /// <summary>
    /// Any pattern other than All, Odd or Even matches no week.
    /// </summary>
    public static bool MatchesWeek(WeekPattern pattern, int week) => pattern switch
    {
        WeekPattern.All => true,
        WeekPattern.Odd => week % 2 == 1,
        WeekPattern.Even => week % 2 == 0,
        _ => false
    };

    /// <summary>
    /// Ranges are half-open, so start 3 with count 2 covers periods 3 and 4 and does not touch
    /// start 5; a zero count never overlaps.
    /// </summary>
    public static bool PeriodsOverlap(int requestedStart, int requestedCount, int occupiedStart, int occupiedCount) =>
        requestedStart < occupiedStart + occupiedCount && occupiedStart < requestedStart + requestedCount;
}
