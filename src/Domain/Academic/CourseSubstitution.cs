/*
 * A student's course-substitution request, tracked only by its approval status.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class CourseSubstitution
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public ApprovalStatus Status { get; set; }
}
