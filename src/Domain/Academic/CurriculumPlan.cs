namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A major's curriculum plan (培养方案) for the students of one grade (EffectiveGrade, their
/// enrolment year). CreatedAt and UpdatedAt are stamped by AppDbContext.
/// </summary>
public sealed class CurriculumPlan
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public int EffectiveGrade { get; set; }
    public Guid MajorId { get; set; }
    public Major Major { get; set; } = null!;
    public CurriculumPlanStatus Status { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<CurriculumModule> Modules { get; set; } = [];
}
