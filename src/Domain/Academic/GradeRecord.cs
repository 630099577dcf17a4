namespace Jiaowu.Api.Domain.Academic;

public sealed class GradeRecord
{
    public Guid Id { get; set; }
    public Guid GradeSheetId { get; set; }
    public GradeSheet GradeSheet { get; set; } = null!;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public decimal? TotalScore { get; set; }
    public decimal? GradePoint { get; set; }
}
