/*
 * A named set of exam sessions for one term, with a status, optional notes, a publication time and
 * a creation time.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ExamPlan
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public ExamPlanStatus Status { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Uses DateTime rather than the DateTimeOffset that Course and GradeSheet use, so comparing
    /// across them needs a conversion.
    /// </summary>
    public DateTime? PublishedAt { get; set; }
    public ICollection<ExamSession> Sessions { get; set; } = [];
    public DateTime CreatedAt { get; set; }
}
