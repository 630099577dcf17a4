namespace Jiaowu.Api.Domain.Academic;

public sealed class ScheduleEntry
{
    public Guid Id { get; set; }
    public Guid SchedulePlanId { get; set; }
    public SchedulePlan SchedulePlan { get; set; } = null!;
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
}
