/*
 * Links a teaching task to an administrative class. It keeps separate copies of the class's code,
 * name and student count next to the live class link.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class TeachingTaskClass
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public Guid AdministrativeClassId { get; set; }
    public AdministrativeClass AdministrativeClass { get; set; } = null!;
    /// <summary>
    /// These copies are separate values, so they can differ from the linked class's current data.
    /// </summary>
    public string ClassCodeSnapshot { get; set; } = string.Empty;
    public string ClassNameSnapshot { get; set; } = string.Empty;
    public int StudentCountSnapshot { get; set; }
}
