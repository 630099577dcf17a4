/*
 * One student's grade on a grade sheet: total, grade point, regular and final scores, per-item
 * scores, exam status and notes.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class GradeRecord
{
    public Guid Id { get; set; }
    public Guid GradeSheetId { get; set; }
    public GradeSheet GradeSheet { get; set; } = null!;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    /// <summary>
    /// All score fields are nullable, so a record can exist with no score entered.
    /// </summary>
    public decimal? TotalScore { get; set; }
    public decimal? GradePoint { get; set; }
    public decimal? RegularScore { get; set; }
    public decimal? FinalScore { get; set; }
    public ICollection<GradeItemScore> ItemScores { get; set; } = [];
    /// <summary>
    /// New records start with an ExamStatus of Normal.
    /// </summary>
    public GradeExamStatus ExamStatus { get; set; } = GradeExamStatus.Normal;
    public string? Notes { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
