namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A classroom that a teaching task may be scheduled in (its default classrooms); a task with none
/// has no classroom assigned.
/// </summary>
public sealed class TeachingTaskAllowedClassroom
{
    public Guid TeachingTaskId { get; set; }
    public Guid ClassroomId { get; set; }
    public Classroom Classroom { get; set; } = null!;
}
