/*
 * One exam sitting for a teaching task within an exam plan. It holds a date, a period span,
 * explicit start and end times, an optional room, building constraints, a required invigilator
 * count, and its invigilator and room links.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ExamSession
{
    public Guid Id { get; set; }
    public Guid ExamPlanId { get; set; }
    public ExamPlan ExamPlan { get; set; } = null!;
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public Guid? ClassroomId { get; set; }
    public Classroom? Classroom { get; set; }
    public DateOnly ExamDate { get; set; }
    public int StartPeriod { get; set; }
    public int PeriodCount { get; set; }
    /// <summary>
    /// StartsAt and EndsAt are stored next to ExamDate, StartPeriod and PeriodCount, and this class
    /// does not derive one from the other.
    /// </summary>
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public Guid? RequiredBuildingId { get; set; }
    public Building? RequiredBuilding { get; set; }
    /// <summary>
    /// This is kept alongside the single RequiredBuildingId, and nothing here keeps the two in
    /// step.
    /// </summary>
    public string? RequiredBuildingIds { get; set; }
    /// <summary>
    /// Nothing in this class compares this count with the number of entries in Invigilators.
    /// </summary>
    public int RequiredInvigilatorCount { get; set; }
    public string? Notes { get; set; }
    public ICollection<ExamSessionInvigilator> Invigilators { get; set; } = [];
    public ICollection<ExamRoomSession> RoomLinks { get; set; } = [];
}
