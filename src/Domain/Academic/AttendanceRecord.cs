/*
 * One student's attendance result on a sheet. It carries the appeal state and, when a check-in
 * happened, its time, method and measured accuracy and distance.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class AttendanceRecord
{
    public Guid Id { get; set; }
    public Guid AttendanceSheetId { get; set; }
    public AttendanceSheet AttendanceSheet { get; set; } = null!;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public AttendanceAppealStatus AppealStatus { get; set; }
    public AttendanceStatus Status { get; set; }
    public string? Notes { get; set; }
    public DateTime? CheckInAt { get; set; }
    /// <summary>
    /// This is nullable, unlike the sheet's non-null CheckInMethod, so a record can carry no method
    /// even when its sheet has one.
    /// </summary>
    public AttendanceCheckInMethod? CheckedInMethod { get; set; }
    public double? CheckInAccuracyMeters { get; set; }
    public double? CheckInDistanceMeters { get; set; }
}
