
/*
 * Immutable record shapes for an exam auto-arrange request and the schedule entries sent back.
 */
namespace Jiaowu.Api.Controllers;

/// <summary>
/// Omitting every argument gives null SessionIds with both assignment flags set to true.
/// </summary>
public sealed record ExamAutoArrangeRequest(
    IReadOnlyCollection<Guid>? SessionIds = null,
    bool AssignClassrooms = true,
    bool AssignInvigilators = true);

/// <summary>
/// Classroom, building, seat and student count are nullable, so an entry can lack them.
/// </summary>
public sealed record ExamScheduleResponse(
    Guid Id,
    string PlanName,
    DateOnly ExamDate,
    int StartPeriod,
    int PeriodCount,
    DateTime StartsAt,
    DateTime EndsAt,
    string TaskNumber,
    string CourseCode,
    string CourseName,
    string? ClassroomName,
    string? BuildingName,
    IReadOnlyCollection<string> InvigilatorNames,
    string? SeatNumber,
    int? StudentCount,
    bool IsExam);
