/*
 * A student's status-change request, tracked by its own state value.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class StudentStatusChange
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public StudentStatusChangeState State { get; set; }
}
