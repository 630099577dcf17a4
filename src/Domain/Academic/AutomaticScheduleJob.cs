namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A background run of the automatic scheduler that places a term's published teaching tasks into
/// one draft SchedulePlan. ActiveSchedulePlanId is set while the job is queued or running
/// and cleared when it ends; CreatedAt and UpdatedAt are stamped by AppDbContext.
/// </summary>
public sealed class AutomaticScheduleJob
{
    public Guid Id { get; set; }
    public Guid SchedulePlanId { get; set; }
    public SchedulePlan SchedulePlan { get; set; } = null!;
    public Guid? ActiveSchedulePlanId { get; set; }
    public AutomaticScheduleJobStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
