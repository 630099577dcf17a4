namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A record's score on one item of its sheet; null until it is entered.
/// </summary>
public sealed class ExperimentGradeItemScore
{
    public Guid Id { get; set; }
    public Guid ExperimentGradeRecordId { get; set; }
    public Guid ExperimentGradeItemId { get; set; }
    public ExperimentGradeItem ExperimentGradeItem { get; set; } = null!;
    public decimal? Score { get; set; }
    public string? Comment { get; set; }
}
