/*
 * A teacher's course application, holding only the teacher and a status.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class TeacherCourseApplication
{
    public Guid Id { get; set; }
    public Guid TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
    public TeacherCourseApplicationStatus Status { get; set; }
}
