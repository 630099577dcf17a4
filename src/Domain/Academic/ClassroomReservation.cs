/*
 * A college's booking of one classroom on one date within a term. It covers PeriodCount periods,
 * starting at StartPeriod.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ClassroomReservation
{
    public Guid Id { get; set; }
    /// <summary>
    /// Only an id is stored here, with no College navigation beside it.
    /// </summary>
    public Guid ApplicantCollegeId { get; set; }
    public ClassroomReservationStatus Status { get; set; }
    public Guid AcademicTermId { get; set; }
    public AcademicTerm AcademicTerm { get; set; } = null!;
    public Guid ClassroomId { get; set; }
    public Classroom Classroom { get; set; } = null!;
    public DateOnly ReservationDate { get; set; }
    public int StartPeriod { get; set; }
    public int PeriodCount { get; set; }
}
