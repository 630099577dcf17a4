namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A numbered declaration period (期) of a term: the experiment projects whose dates overlap
/// StartsAt..EndsAt are declared in it.
/// </summary>
public sealed class ExperimentPeriod
{
    public Guid Id { get; set; }
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public int PeriodNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateOnly StartsAt { get; set; }
    public DateOnly EndsAt { get; set; }
}
