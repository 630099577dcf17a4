namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A student's declaration (申报) of an experiment project: its serial number, the snapshot of
/// the project taken at submission, the form score the student declared and the teacher's review.
/// </summary>
public sealed class ExperimentDeclaration
{
    public Guid Id { get; set; }
    public string SerialNumber { get; set; } = string.Empty;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public Guid ExperimentProjectId { get; set; }
    public ExperimentProject ExperimentProject { get; set; } = null!;
    public Guid? ExperimentTypeId { get; set; }
    public ExperimentType? ExperimentType { get; set; }
    public CurriculumCourseType Category { get; set; }
    public decimal FormScore { get; set; }
    public decimal? Score { get; set; }
    public string Snapshot { get; set; } = string.Empty;
    public ApprovalStatus Status { get; set; }
    public string? ReviewComment { get; set; }
    public Guid? ReviewedBy { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
