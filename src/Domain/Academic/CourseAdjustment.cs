namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// One request to reschedule, cancel, make up or hand over lessons of a teaching task. The Source*
/// fields name the lesson it moves; the target fields say where it goes.
/// </summary>
public sealed class CourseAdjustment
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public CourseAdjustmentType Type { get; set; }
    public CourseAdjustmentStatus Status { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? ReviewComment { get; set; }
    public Guid? SourceScheduleEntryId { get; set; }
    public int? SourceWeek { get; set; }
    public DateOnly? SourceDate { get; set; }
    public int? SourceStartPeriod { get; set; }
    public int? SourcePeriodCount { get; set; }
    public Guid? SourceClassroomId { get; set; }
    public DateOnly? TargetDate { get; set; }
    public int? DayOfWeek { get; set; }
    public int? StartPeriod { get; set; }
    public int? PeriodCount { get; set; }
    public Guid? ClassroomId { get; set; }
    public Classroom? Classroom { get; set; }
    public Guid? SubstituteTeacherId { get; set; }
    public Teacher? SubstituteTeacher { get; set; }
    public int? CancelWeek { get; set; }
    public DateOnly? CancelDate { get; set; }
    public Guid ApplicantUserId { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
