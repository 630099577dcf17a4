/*
 * A catalog entry for a course: its codes and names, owning college and category, credit and hour
 * figures, nature and assessment method, prerequisite and target links, and timestamps.
 */
namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// CreatedAt and UpdatedAt are stamped by AppDbContext when the course is saved.
/// </summary>
public sealed class Course
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? EnglishName { get; set; }
    /// <summary>
    /// CollegeId is required but the College navigation is nullable, so code that reads College
    /// must allow null even though an id is always present.
    /// </summary>
    public Guid CollegeId { get; set; }
    public College? College { get; set; }
    public Guid CourseCategoryId { get; set; }
    public CourseCategory CourseCategory { get; set; } = null!;
    public decimal Credits { get; set; }
    public int TotalHours { get; set; }
    /// <summary>
    /// TotalHours, LectureHours and PracticeHours are stored separately. Nothing here makes the
    /// total equal the sum of the other two: for example, 48, 32 and 10 stay exactly as set.
    /// </summary>
    public int LectureHours { get; set; }
    public int PracticeHours { get; set; }
    public CourseNature Nature { get; set; }
    public AssessmentMethod AssessmentMethod { get; set; }
    public string? Description { get; set; }
    public bool IsEnabled { get; set; }
    public int SortOrder { get; set; }
    public ICollection<CoursePrerequisite> PrerequisiteLinks { get; set; } = [];
    public ICollection<CourseTarget> Targets { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}
