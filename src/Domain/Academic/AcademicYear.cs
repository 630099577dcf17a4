namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// The school year of a campus that academic terms belong to.
/// </summary>
public sealed class AcademicYear
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid CampusId { get; set; }
    public Campus Campus { get; set; } = null!;
}
