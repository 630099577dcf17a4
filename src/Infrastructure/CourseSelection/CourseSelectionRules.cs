using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Scheduling;

namespace Jiaowu.Api.Infrastructure.CourseSelection;

/// <summary>
/// The course selection rules that admin enrolment and a student's own selection share.
/// </summary>
public static class CourseSelectionRules
{
    /// <summary>
    /// Admins enrol students on their behalf only into public required courses.
    /// </summary>
    public static bool SupportsProxyEnrollment(CourseNature nature) => nature == CourseNature.GeneralRequired;

    /// <summary>
    /// A course without targets is open to every student; otherwise the student's class must match
    /// one target's major and grade, where a target leaves either unset to match any.
    /// </summary>
    public static bool StudentMatchesTargets(Student student, Course course, IReadOnlyCollection<CourseTarget> targets) =>
        targets.Count == 0 || targets.Any(target =>
            (target.MajorId is null || target.MajorId == student.AdministrativeClass.MajorId) &&
            (target.Grade is null || target.Grade == student.AdministrativeClass.Grade));

    /// <summary>
    /// Flexible tasks are arranged outside the timetable; every other task needs a published one.
    /// </summary>
    public static bool RequiresPublishedSchedule(TeachingTaskSchedulingMode mode) => mode != TeachingTaskSchedulingMode.Flexible;

    /// <summary>
    /// With a limit of 5, a student holding 5 courses may take no more.
    /// </summary>
    public static bool HasReachedCourseLimit(int maxCourseCount, int usedCourseCount) => usedCourseCount >= maxCourseCount;

    /// <summary>
    /// Two entries clash on the same day when their periods overlap and some week in both ranges
    /// is taught by both: odd weeks never clash with even weeks.
    /// </summary>
    public static bool HasScheduleConflict(IReadOnlyCollection<ScheduleEntry> proposed, IReadOnlyCollection<ScheduleEntry> existing) =>
        proposed.Any(a => existing.Any(b => SchedulePlanPublisher.Overlaps(a, b)));

    public static bool IsGradeEligible(IReadOnlyCollection<int> eligibleGrades, int grade) => eligibleGrades.Contains(grade);

    /// <summary>
    /// An open round accepts selections from its start to its end, both included.
    /// </summary>
    public static bool IsSelectionOpen(CourseSelectionRound round, DateTimeOffset now) =>
        round.Status == CourseSelectionRoundStatus.Open && round.StartsAt <= now && now <= round.EndsAt;
}
