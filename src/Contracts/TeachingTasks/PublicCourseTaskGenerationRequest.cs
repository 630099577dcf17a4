using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Contracts;

/// <summary>
/// Generates one public-course task per administrative class for a term and course, taught over
/// weeks StartWeek–EndWeek at WeeklyHours a week in the rows of Schedules.
/// </summary>
public sealed record PublicCourseTaskGenerationRequest(
    Guid AcademicTermId,
    Guid CourseId,
    int StartWeek,
    int EndWeek,
    int WeeklyHours,
    IReadOnlyList<Guid> ClassIds,
    IReadOnlyList<PublicCourseTaskScheduleItem> Schedules,
    bool PublishToStudents,
    bool ReuseExistingTasks,
    PublicCourseCopiedTaskEditMode EditMode);

/// <summary>
/// A weekly row: Weekday (1 = Monday), periods StartPeriod–EndPeriod inclusive, and the place and
/// instructor as the client names them.
/// </summary>
public sealed record PublicCourseTaskScheduleItem(
    int Weekday,
    int StartPeriod,
    int EndPeriod,
    Guid? CampusId,
    string? CampusName,
    string? Building,
    string? Room,
    Guid? ClassroomId,
    string? ClassroomName,
    string? Instructor);
