namespace Jiaowu.Api.Domain.Academic;

public sealed class CourseSelectionRound
{
    public Guid Id { get; set; }
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public CourseSelectionRoundStatus Status { get; set; }
}
