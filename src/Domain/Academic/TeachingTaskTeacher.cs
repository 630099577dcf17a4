/*
 * Links a teacher to a teaching task, with IsPrimary marking the main teacher.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class TeachingTaskTeacher
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public Guid TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
    /// <summary>
    /// Nothing here limits a task to a single primary teacher.
    /// </summary>
    public bool IsPrimary { get; set; }
}
