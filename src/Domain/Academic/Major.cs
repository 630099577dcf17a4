/*
 * A named major that belongs to one college.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class Major
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid CollegeId { get; set; }
    public College College { get; set; } = null!;
}
