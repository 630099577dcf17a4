/*
 * A named plan of makeup exams for one term, with a status.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class MakeupExamPlan
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public MakeupExamPlanStatus Status { get; set; }
}
