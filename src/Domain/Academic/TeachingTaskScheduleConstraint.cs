namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// What the automatic scheduler must respect for one teaching task: whether it needs a classroom,
/// the days of the week (1 = Monday) and the period range it may take. An empty day list or a
/// null bound leaves that part open; CreatedAt and UpdatedAt are stamped by AppDbContext.
/// </summary>
public sealed class TeachingTaskScheduleConstraint
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public bool RequiresClassroom { get; set; }
    public List<int> AllowedDayOfWeeks { get; set; } = [];
    public int? EarliestPeriod { get; set; }
    public int? LatestPeriod { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
