/*
 * A named room in one building, with a seating capacity kept as a plain, unchecked integer.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class Classroom
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid BuildingId { get; set; }
    public Building Building { get; set; } = null!;
    public int Capacity { get; set; }
}
