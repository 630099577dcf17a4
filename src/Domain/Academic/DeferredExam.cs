/*
 * A student's request to defer the exam of one teaching task, tracked by an approval status.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class DeferredExam
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public ApprovalStatus Status { get; set; }
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
}
