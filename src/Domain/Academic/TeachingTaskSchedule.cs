namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A weekly schedule row of a teaching task: a weekday, a span of periods and where and by whom
/// it is taught, over the weeks that WeekText names.
/// </summary>
public sealed class TeachingTaskSchedule
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public int Weekday { get; set; }
    public int StartPeriod { get; set; }
    public int EndPeriod { get; set; }
    public int LessonCount { get; set; }
    public Guid? CampusId { get; set; }
    public string CampusName { get; set; } = string.Empty;
    public string Building { get; set; } = string.Empty;
    public string Room { get; set; } = string.Empty;
    public Guid? ClassroomId { get; set; }
    public string ClassroomName { get; set; } = string.Empty;
    public string Instructor { get; set; } = string.Empty;
    public Guid? TeacherId { get; set; }
    public string WeekText { get; set; } = string.Empty;
}
