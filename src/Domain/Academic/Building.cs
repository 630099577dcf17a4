/*
 * A named building that belongs to exactly one campus through CampusId.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class Building
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid CampusId { get; set; }
    public Campus Campus { get; set; } = null!;
}
