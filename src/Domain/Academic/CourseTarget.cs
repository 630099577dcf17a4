namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A group of students the course is meant for: a major, a grade (enrolment year), or both. A
/// null member matches every student.
/// </summary>
public sealed class CourseTarget
{
    public Guid Id { get; set; }
    public Guid CourseId { get; set; }
    public Guid? MajorId { get; set; }
    public int? Grade { get; set; }
}
