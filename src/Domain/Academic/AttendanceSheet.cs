/*
 * The attendance roll for one teaching task on one date. It holds its records, a status, an
 * optional check-in window and an optional target location with a radius.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class AttendanceSheet
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public DateOnly AttendanceDate { get; set; }
    public AttendanceSheetStatus Status { get; set; }
    public AttendanceCheckInMethod CheckInMethod { get; set; }
    public DateTime? CheckInStartsAt { get; set; }
    public DateTime? CheckInEndsAt { get; set; }
    /// <summary>
    /// Latitude and longitude are decimals, while the distances on AttendanceRecord are doubles.
    /// All three location fields are nullable, and nothing here requires them to be set together.
    /// </summary>
    public decimal? TargetLatitude { get; set; }
    public decimal? TargetLongitude { get; set; }
    public int? LocationRadiusMeters { get; set; }
    public string? Notes { get; set; }
    public DateTime? SubmittedAt { get; set; }
    /// <summary>
    /// Starts as an empty collection, so a new sheet never has a null Records list.
    /// </summary>
    public ICollection<AttendanceRecord> Records { get; set; } = [];
}
