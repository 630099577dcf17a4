namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A grade (enrolment year) whose students may select in the round.
/// </summary>
public sealed class CourseSelectionRoundGrade
{
    public Guid Id { get; set; }
    public Guid CourseSelectionRoundId { get; set; }
    public int Grade { get; set; }
}
