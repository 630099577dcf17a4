/*
 * A coded block of a curriculum plan with required credits, a sort order and its list of courses.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class CurriculumModule
{
    public Guid Id { get; set; }
    /// <summary>
    /// Only an id links the module to its plan, with no navigation beside it.
    /// </summary>
    public Guid CurriculumPlanId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal RequiredCredits { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// This is declared as a List rather than the ICollection used elsewhere, and it starts empty.
    /// </summary>
    public List<CurriculumCourse> Courses { get; set; } = [];
}
