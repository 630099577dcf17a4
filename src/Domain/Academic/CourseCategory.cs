/*
 * A named, coded course category with a sort position and an enabled flag.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class CourseCategory
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
}
