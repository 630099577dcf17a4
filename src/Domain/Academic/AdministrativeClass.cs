namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// An administrative class (行政班); Grade is its students' enrolment year.
/// </summary>
public sealed class AdministrativeClass
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Grade { get; set; }
    public Guid MajorId { get; set; }
    public Major Major { get; set; } = null!;
    public bool IsEnabled { get; set; }
    public ICollection<Student> Students { get; set; } = [];
}
