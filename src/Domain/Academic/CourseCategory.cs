namespace Jiaowu.Api.Domain.Academic;

public sealed class CourseCategory
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
