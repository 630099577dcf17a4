namespace Jiaowu.Api.Controllers;

/// <summary>当前角色的后台输出范围说明。</summary>
public sealed record DashboardAudience(
    string Level,
    string Title,
    string ScopeName,
    string Description);

/// <summary>仪表盘统计用到的当前学期摘要。</summary>
public sealed record DashboardTerm(
    Guid Id,
    string Name,
    DateOnly StartDate,
    DateOnly EndDate);

/// <summary>首页统计计数。</summary>
public sealed record DashboardCounts(
    int Students,
    int Teachers,
    int Courses,
    int TeachingTasks,
    int PublishedTeachingTasks,
    int ScheduledTeachingTasks,
    int CourseEnrollments,
    int GradeSheets,
    int PublishedGradeSheets,
    int SubmittedGradeSheets,
    int OpenCourseSelectionRounds);

/// <summary>当前账号可处理事项计数。</summary>
public sealed record DashboardPending(
    int TeacherApplications,
    int GradeSheets,
    int CourseAdjustments,
    int StudentStatusChanges,
    int GradeModifications,
    int ClassroomReservations,
    int GeneralApprovals);
