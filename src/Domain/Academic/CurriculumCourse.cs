/*
 * Places one course in a curriculum module, with a recommended semester, a course type and
 * optional notes.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class CurriculumCourse
{
    public Guid Id { get; set; }
    public Guid CurriculumModuleId { get; set; }
    public CurriculumModule CurriculumModule { get; set; } = null!;
    public Guid CourseId { get; set; }
    public Course Course { get; set; } = null!;
    /// <summary>
    /// A plain integer whose range is not checked here.
    /// </summary>
    public int RecommendedSemester { get; set; }
    public CurriculumCourseType Type { get; set; }
    public string? Notes { get; set; }
}
