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

/// <summary>
/// An offering the student may select in a term's open round; EnrollmentStatus is null when the
/// student has no row for it.
/// </summary>
public sealed record StudentAvailableOfferingDto(
    Guid Id,
    Guid CourseSelectionRoundId,
    Guid TeachingTaskId,
    string TaskNumber,
    Guid CourseId,
    string CourseCode,
    string CourseName,
    decimal Credits,
    int Capacity,
    int EnrolledCount,
    int WaitlistedCount,
    CourseEnrollmentStatus? EnrollmentStatus);

public sealed record StudentCourseSelectionHistoryItemDto(
    Guid Id,
    Guid OfferingId,
    string RoundName,
    string AcademicTermName,
    string TaskNumber,
    string CourseCode,
    string CourseName,
    decimal Credits,
    CourseEnrollmentStatus Status,
    DateTimeOffset? EnrolledAt,
    DateTimeOffset? WaitlistedAt,
    DateTimeOffset? WithdrawnAt);

/// <summary>
/// A waitlisted student's answer to a free seat in the offering: Accept takes it, otherwise the
/// student leaves the waitlist.
/// </summary>
public sealed record PromotedCandidateConfirmationRequest(Guid OfferingId, bool Accept);

public sealed record PromotedCandidateConfirmationResultDto(Guid OfferingId, CourseEnrollmentStatus Status);

/// <summary>
/// The courses of the student's curriculum plan to select in the term.
/// </summary>
public sealed record CourseSchemeImportAppliedRequest(Guid AcademicTermId, IReadOnlyList<Guid>? CourseIds);

/// <summary>
/// What became of one requested course: the offering selected for it and the student's status
/// there, or the reason it was not selected (Message).
/// </summary>
public sealed record CourseSchemeImportItemDto(Guid CourseId, Guid? OfferingId, CourseEnrollmentStatus? Status, string? Message);

public sealed record CourseSchemeImportAppliedResultDto(Guid CurriculumPlanId, IReadOnlyList<CourseSchemeImportItemDto> Items);
