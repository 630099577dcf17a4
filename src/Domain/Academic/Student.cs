/*
 * A student with a number, name, administrative class, status, gender and enrollment year,
 * optionally tied to a user.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class Student
{
    public Guid Id { get; set; }
    /// <summary>
    /// This is nullable, so a student need not have a linked user.
    /// </summary>
    public Guid? UserId { get; set; }
    public string StudentNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid AdministrativeClassId { get; set; }
    public AdministrativeClass AdministrativeClass { get; set; } = null!;
    public StudentStatus Status { get; set; }
    public Gender Gender { get; set; }
    public int EnrollmentYear { get; set; }
}
