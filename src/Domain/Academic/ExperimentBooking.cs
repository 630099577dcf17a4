namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A student's seat in one session of an experiment project.
/// </summary>
public sealed class ExperimentBooking
{
    public Guid Id { get; set; }
    public Guid ExperimentProjectId { get; set; }
    public Guid ExperimentSessionId { get; set; }
    public ExperimentSession ExperimentSession { get; set; } = null!;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public ExperimentBookingStatus Status { get; set; }
    public DateTimeOffset BookedAt { get; set; }
}
