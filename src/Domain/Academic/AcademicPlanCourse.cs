namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// One course of a student's manual academic plan, placed in a semester (1–30). The rows stored
/// for a student replace the placement from the curriculum plan; CreatedAt and UpdatedAt are
/// stamped by AppDbContext.
/// </summary>
public sealed class AcademicPlanCourse
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public int Semester { get; set; }
    public Guid CourseId { get; set; }
    public Course Course { get; set; } = null!;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
