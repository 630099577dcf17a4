namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// The grade sheet of one experiment project: its scoring items, one record per participant, and
/// the review steps it has passed.
/// </summary>
public sealed class ExperimentGradeSheet
{
    public Guid Id { get; set; }
    public Guid ExperimentProjectId { get; set; }
    public ExperimentProject ExperimentProject { get; set; } = null!;
    public decimal ContributionWeight { get; set; }
    public decimal PassScore { get; set; }
    public ExperimentGradeSheetStatus Status { get; set; } = ExperimentGradeSheetStatus.Draft;
    public string? ReturnReason { get; set; }
    public Guid? SubmittedBy { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public Guid? ReviewedBy { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public ICollection<ExperimentGradeItem> Items { get; set; } = [];
    public ICollection<ExperimentGradeRecord> Records { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
