/*
 * Enrolls a student in a makeup exam session, with a reason and an optional score.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class MakeupExamEnrollment
{
    public Guid Id { get; set; }
    public Guid MakeupExamSessionId { get; set; }
    public MakeupExamSession MakeupExamSession { get; set; } = null!;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public MakeupReason Reason { get; set; }
    /// <summary>
    /// This stays null until a score is set.
    /// </summary>
    public decimal? MakeupScore { get; set; }
}
