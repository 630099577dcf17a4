/*
 * The grade sheet for one teaching task. It holds the weights for regular and final scores, a
 * review comment, submission, review and publication times, and its items and student records.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class GradeSheet
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public GradeSheetStatus Status { get; set; }
    /// <summary>
    /// The two weights are separate decimals. This class neither requires them to sum to any total
    /// nor applies them to GradeRecord scores.
    /// </summary>
    public decimal RegularWeight { get; set; }
    public decimal FinalWeight { get; set; }
    public string? ReviewComment { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public ICollection<GradeItem> Items { get; set; } = [];
    public ICollection<GradeRecord> Records { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
