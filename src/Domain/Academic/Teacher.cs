/*
 * A teacher with a number, name, optional title, home college and status, plus an optional user
 * link.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class Teacher
{
    public Guid Id { get; set; }
    /// <summary>
    /// This is nullable, so a teacher record can exist without a user.
    /// </summary>
    public Guid? UserId { get; set; }
    public string TeacherNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Title { get; set; }
    public Guid CollegeId { get; set; }
    public College College { get; set; } = null!;
    public TeacherStatus Status { get; set; }
}
