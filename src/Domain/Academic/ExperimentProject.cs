namespace Jiaowu.Api.Domain.Academic;

public sealed class ExperimentProject
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public ExperimentProjectStatus Status { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ExperimentArrangementMode ArrangementMode { get; set; }
    public string? Description { get; set; }
    public string? Requirements { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public ICollection<ExperimentSession> Sessions { get; set; } = [];
    public ICollection<ExperimentBooking> Bookings { get; set; } = [];
}
