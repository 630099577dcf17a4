/*
 * A teaching task offered in one selection round, with its own capacity, an open-to-all flag and
 * the enrollments made against it.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class CourseSelectionOffering
{
    public Guid Id { get; set; }
    public Guid CourseSelectionRoundId { get; set; }
    public CourseSelectionRound CourseSelectionRound { get; set; } = null!;
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    /// <summary>
    /// This is separate from TeachingTask.Capacity, and this class does not tie the two together.
    /// </summary>
    public int Capacity { get; set; }
    public bool IsOpenToAll { get; set; }
    public ICollection<CourseEnrollment> Enrollments { get; set; } = [];
}
