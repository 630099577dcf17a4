/*
 * One recurring slot of a teaching task in a schedule plan: a weekday, a period span, a week
 * range, a week pattern and an optional classroom.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ScheduleEntry
{
    public Guid Id { get; set; }
    public Guid SchedulePlanId { get; set; }
    public SchedulePlan SchedulePlan { get; set; } = null!;
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public Guid? ClassroomId { get; set; }
    public Classroom? Classroom { get; set; }
    /// <summary>
    /// A plain int rather than System.DayOfWeek, and this class does not bound it.
    /// </summary>
    public int DayOfWeek { get; set; }
    public int StartPeriod { get; set; }
    public int PeriodCount { get; set; }
    /// <summary>
    /// Nothing here checks that StartWeek is at most EndWeek.
    /// </summary>
    public int StartWeek { get; set; }
    public int EndWeek { get; set; }
    public WeekPattern WeekPattern { get; set; }
}
