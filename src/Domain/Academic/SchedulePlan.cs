/*
 * A term's schedule plan, with a status and an optional publication time; schedule entries point
 * to it.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class SchedulePlan
{
    public Guid Id { get; set; }
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public SchedulePlanStatus Status { get; set; }
    public DateTime? PublishedAt { get; set; }
}
