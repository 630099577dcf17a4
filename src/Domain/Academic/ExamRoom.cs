namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A classroom taken for one exam slot of a plan; the sessions sharing it are linked through
/// ExamRoomSession and seat their students in it.
/// </summary>
public sealed class ExamRoom
{
    public Guid Id { get; set; }
    public Guid ExamPlanId { get; set; }
    public ExamPlan ExamPlan { get; set; } = null!;
    public Guid ClassroomId { get; set; }
    public Classroom Classroom { get; set; } = null!;
    public DateOnly ExamDate { get; set; }
    public int StartPeriod { get; set; }
    public int PeriodCount { get; set; }
    public ICollection<ExamRoomSeat> Seats { get; set; } = [];
    public ICollection<ExamRoomSession> SessionLinks { get; set; } = [];
    public ICollection<ExamRoomInvigilator> Invigilators { get; set; } = [];
}
