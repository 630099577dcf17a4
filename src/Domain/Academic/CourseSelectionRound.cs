/*
 * A selection window within a term. It has start, end and withdrawal deadlines, credit and
 * course-count limits, and the grades that are eligible to take part.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class CourseSelectionRound
{
    public Guid Id { get; set; }
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public CourseSelectionRoundStatus Status { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    /// <summary>
    /// No ordering against StartsAt or EndsAt is enforced here.
    /// </summary>
    public DateTimeOffset WithdrawalEndsAt { get; set; }
    public decimal MaxCredits { get; set; }
    public int MaxCourseCount { get; set; }
    public ICollection<CourseSelectionRoundGrade> EligibleGrades { get; set; } = [];
}
