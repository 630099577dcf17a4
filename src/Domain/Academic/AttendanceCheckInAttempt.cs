/*
 * Records one student's check-in try against an attendance sheet, whether it succeeded or failed,
 * along with optional device, platform, network and risk details.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class AttendanceCheckInAttempt
{
    public Guid Id { get; set; }
    public Guid AttendanceSheetId { get; set; }
    public AttendanceSheet AttendanceSheet { get; set; } = null!;
    public Guid StudentId { get; set; }
    public Student Student { get; set; } = null!;
    public bool IsSuccessful { get; set; }
    /// <summary>
    /// FailureCode is free text, and this class does not require it to be set when IsSuccessful is
    /// false.
    /// </summary>
    public string? FailureCode { get; set; }
    public string? DeviceIdentifierHash { get; set; }
    public string? DevicePlatform { get; set; }
    public string? IpAddress { get; set; }
    public string? RiskFlags { get; set; }
    public DateTime CreatedAt { get; set; }
}
