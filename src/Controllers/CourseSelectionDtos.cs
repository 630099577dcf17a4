using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// An offering as a student sees it in a round. EnrollmentStatus is null when the student has no
/// row for it, and WaitlistPosition (1-based) is null unless the student is waitlisted.
/// </summary>
public sealed record StudentOfferingDto(
    Guid Id,
    Guid TeachingTaskId,
    string TaskNumber,
    string CourseCode,
    string CourseName,
    decimal Credits,
    IEnumerable<string> TeacherNames,
    int Capacity,
    int EnrolledCount,
    int WaitlistedCount,
    bool IsOpenToAll,
    CourseEnrollmentStatus? EnrollmentStatus,
    bool IsFlexibleScheduling,
    bool HasEnrollmentInOtherTerm,
    IReadOnlyList<StudentScheduleDto> Schedule,
    int? WaitlistPosition);

public sealed record StudentScheduleDto(
    int DayOfWeek,
    int StartPeriod,
    int PeriodCount,
    int StartWeek,
    int EndWeek,
    WeekPattern WeekPattern,
    string ClassroomName);
