/*
 * Tracks a participant's experiment outcome: participation status, safety and pass flags, total
 * and per-item scores, attempt count, submission details, lateness and teacher comment.
 */
namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// One participant's grade on an experiment grade sheet, with the session they booked.
/// </summary>
public sealed class ExperimentGradeRecord
{
    public Guid Id { get; set; }
    public Guid ExperimentGradeSheetId { get; set; }
    public ExperimentGradeSheet ExperimentGradeSheet { get; set; } = null!;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    /// <summary>
    /// This is nullable, so a record need not name a session.
    /// </summary>
    public Guid? ExperimentSessionId { get; set; }
    public ExperimentSession? ExperimentSession { get; set; }
    /// <summary>
    /// New records start as Pending.
    /// </summary>
    public ExperimentParticipationStatus ParticipationStatus { get; set; } = ExperimentParticipationStatus.Pending;
    public bool SafetyViolation { get; set; }
    public decimal? TotalScore { get; set; }
    /// <summary>
    /// This is nullable, so a record can be undecided while TotalScore is also null. Nothing here
    /// derives IsPassed from the score.
    /// </summary>
    public bool? IsPassed { get; set; }
    public string? AbnormalReason { get; set; }
    /// <summary>
    /// Starts at 1 on a new record, so the first attempt is numbered 1, not 0.
    /// </summary>
    public int AttemptNumber { get; set; } = 1;
    public string? SubmissionReference { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    /// <summary>
    /// Stored as its own flag rather than computed here from SubmittedAt.
    /// </summary>
    public bool IsLate { get; set; }
    public string? TeacherComment { get; set; }
    public ICollection<ExperimentGradeItemScore> ItemScores { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
