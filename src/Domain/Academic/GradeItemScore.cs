namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A grade record's score on one item of its sheet; null until it is entered.
/// </summary>
public sealed class GradeItemScore
{
    public Guid Id { get; set; }
    public Guid GradeRecordId { get; set; }
    public Guid GradeItemId { get; set; }
    public GradeItem GradeItem { get; set; } = null!;
    public decimal? Score { get; set; }
}
