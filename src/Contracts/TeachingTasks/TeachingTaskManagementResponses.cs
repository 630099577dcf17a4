using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Contracts;

/// <summary>
/// A teaching task in the list. Semester is the academic term, Department the course's college,
/// the teaching class the task itself (its number as the code), and Classes its administrative
/// classes (cohorts).
/// </summary>
public sealed record TeachingTaskResponse(
    Guid Id,
    Guid SemesterId,
    string SemesterName,
    Guid CourseId,
    string CourseCode,
    string CourseName,
    string TeachingClassCode,
    string TeachingClassName,
    CourseNature CourseNature,
    decimal CourseCredits,
    int CourseTotalHours,
    Guid DepartmentId,
    string? DepartmentName,
    int StudentCount,
    TeachingTaskSchedulingMode SchedulingMode,
    int RequiredPeriodsPerWeek,
    IReadOnlyList<TeachingTaskTeacherResponse> Teachers,
    IReadOnlyList<TeachingTaskCohortResponse> Classes,
    TeachingTaskStatus Status,
    string? Remark,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record TeachingTaskTeacherResponse(Guid TeacherId, string TeacherNumber, string Name, bool IsPrimary);

/// <summary>
/// An administrative class of a task; its grade is the enrolment year.
/// </summary>
public sealed record TeachingTaskCohortResponse(Guid CohortId, string CohortCode, string CohortName, int CohortEnrollmentYear);

/// <summary>
/// A task's teachers and allowed classrooms against what it needs: at least one of each, and rooms
/// that seat its expected students.
/// </summary>
public sealed record TeachingTaskStaffingPreviewResponse(
    Guid TeachingTaskId,
    int StudentCount,
    TeachingTaskStaffingMatchStatus TeacherStatus,
    IReadOnlyList<TeachingTaskTeacherResponse> Teachers,
    TeachingTaskStaffingMatchStatus ClassroomStatus,
    IReadOnlyList<TeachingTaskStaffingClassroomResponse> Classrooms);

public sealed record TeachingTaskStaffingClassroomResponse(Guid ClassroomId, string Name, int Capacity, bool SeatsStudents);

/// <summary>
/// A college (department) and the courses that its curriculum plans (schemes) hold.
/// </summary>
public sealed record DepartmentSchemeOption(Guid DepartmentId, string DepartmentName, IReadOnlyList<SchemeCourseMapping> SchemeCourseMappings);

public sealed record SchemeCourseMapping(Guid CourseId, string CourseName);

/// <summary>
/// A course and its teaching classes (tasks) in one term.
/// </summary>
public sealed record TeachingTaskCourseOptionsResponse(
    Guid CourseId,
    string CourseCode,
    string CourseName,
    CourseNature CourseNature,
    decimal Credits,
    int TotalHours,
    IReadOnlyList<TeachingClassOption> TeachingClasses);

public sealed record TeachingClassOption(
    Guid TeachingClassId,
    string TeachingClassCode,
    string TeachingClassName,
    TeachingTaskStatus Status,
    int StudentCount,
    IReadOnlyList<TeachingTaskCohortResponse> Classes);

/// <summary>
/// A teacher who can teach the course, with the tasks and weekly hours already theirs in the term.
/// </summary>
public sealed record TeachingTaskTeacherOption(Guid TeacherId, string TeacherNumber, string Name, string? Title, int TaskCount, int WeeklyHours);

public sealed record TeachingTaskClassroomOption(Guid ClassroomId, string Name, string BuildingName, string CampusName, int Capacity);
