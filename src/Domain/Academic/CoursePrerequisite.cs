namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// Links a course (CourseId) to one course that must be passed before it.
/// </summary>
public sealed class CoursePrerequisite
{
    public Guid Id { get; set; }
    public Guid CourseId { get; set; }
    public Guid PrerequisiteCourseId { get; set; }
    public Course Prerequisite { get; set; } = null!;
}
