namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A background check and publication of one draft SchedulePlan, reported step by step.
/// ActiveAcademicTermId is set while the job is queued or running and
/// cleared when it ends; CreatedAt and UpdatedAt are stamped by AppDbContext.
/// </summary>
public sealed class SchedulePublishJob
{
    public Guid Id { get; set; }
    public Guid SchedulePlanId { get; set; }
    public SchedulePlan SchedulePlan { get; set; } = null!;
    public Guid AcademicTermId { get; set; }
    public Guid? ActiveAcademicTermId { get; set; }
    public SchedulePublishJobStatus Status { get; set; }
    /// <summary>
    /// SchedulePlanPublisher checks and publishes in five steps.
    /// </summary>
    public int TotalSteps { get; set; } = 5;
    public int CompletedSteps { get; set; }
    public string? CurrentStep { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
