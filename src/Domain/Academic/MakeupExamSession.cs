/*
 * One makeup exam sitting for a teaching task under a makeup plan. It has a date, a period span,
 * start and end times, an optional room, invigilators and enrolled students.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class MakeupExamSession
{
    public Guid Id { get; set; }
    public Guid MakeupExamPlanId { get; set; }
    public MakeupExamPlan MakeupExamPlan { get; set; } = null!;
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    /// <summary>
    /// This is nullable, so a session can have no room assigned.
    /// </summary>
    public Guid? ClassroomId { get; set; }
    public Classroom? Classroom { get; set; }
    public DateOnly ExamDate { get; set; }
    public int StartPeriod { get; set; }
    public int PeriodCount { get; set; }
    /// <summary>
    /// These times are stored next to ExamDate and the period fields without being derived from
    /// them here.
    /// </summary>
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public ICollection<MakeupExamSessionInvigilator> Invigilators { get; set; } = [];
    public ICollection<MakeupExamEnrollment> Enrollments { get; set; } = [];
}
