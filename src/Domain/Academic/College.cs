/*
 * A named college with an optional deletion timestamp.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class College
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset? DeletedAt { get; set; }
}
