namespace Jiaowu.Api.Domain.Academic;

public sealed class ClassroomReservation
{
    public Guid Id { get; set; }
    public Guid ApplicantCollegeId { get; set; }
    public ClassroomReservationStatus Status { get; set; }
}
