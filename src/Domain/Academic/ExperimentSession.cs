/*
 * One scheduled sitting of an experiment project in a classroom on a given date, with its own
 * capacity and reserved count.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ExperimentSession
{
    public Guid Id { get; set; }
    public Guid ExperimentProjectId { get; set; }
    public ExperimentProject ExperimentProject { get; set; } = null!;
    public ExperimentSessionStatus Status { get; set; }
    public DateOnly SessionDate { get; set; }
    public int StartPeriod { get; set; }
    public int PeriodCount { get; set; }
    public Guid ClassroomId { get; set; }
    public Classroom Classroom { get; set; } = null!;
    public int Capacity { get; set; }
    /// <summary>
    /// A stored count kept beside Capacity; nothing in this class recomputes it or bounds it by
    /// Capacity.
    /// </summary>
    public int ReservedCount { get; set; }
    public string? Notes { get; set; }
}
