/*
 * Builds a dashboard summary for the signed-in user, scoped to the current academic term and,
 * unless the user's data scope is All, to a single college. Get resolves the scope and the current
 * term, composes filtered queries for students, teachers, courses, teaching tasks, grade sheets
 * and enrollments, and runs each count in turn. LoadPendingAsync adds counts of approval items
 * awaiting the user, chosen by role. BuildAudience picks the heading texts from the user's
 * highest-ranked role. The results go back as one DashboardResponse.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/dashboard")]
public sealed class DashboardController(AppDbContext db, ICurrentUserDataScope currentUserDataScope) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<DashboardResponse>> Get(CancellationToken cancellationToken)
    {
        var scope = currentUserDataScope.Current;
        // A null restriction means every college is visible. Any narrower scope always yields a
        // value, falling back to Guid.Empty when the scope has no college id, so the college
        // filters below stay applied instead of widening to all colleges.
        Guid? restrictedCollegeId = scope.Scope == Domain.Identity.DataScope.All ? null : scope.CollegeId ?? Guid.Empty;
        // The name lookup runs only for a real college id; a college that is not found, or an
        // unrestricted scope, leaves the name null and BuildAudience falls back to a generic
        // label.
        var collegeName = restrictedCollegeId.HasValue && restrictedCollegeId.Value != Guid.Empty
            ? await db.Colleges.AsNoTracking()
                .Where(x => x.Id == restrictedCollegeId.Value)
                .Select(x => x.Name)
                .FirstOrDefaultAsync(cancellationToken)
            : null;
        // Takes the first term marked current, or null when none is marked, which makes every
        // term-bound count below come out as zero.
        var currentTerm = await db.AcademicTerms.AsNoTracking()
            .Where(x => x.IsCurrent)
            .Select(x => new DashboardTerm(x.Id, x.Name, x.StartDate, x.EndDate))
            .FirstOrDefaultAsync(cancellationToken);
        var currentTermId = currentTerm?.Id;
        // These queries are only composed here and run later at each CountAsync; the "!HasValue
        // ||" pattern turns the college filter into a no-op for unrestricted scopes.
        var students = db.Students.AsNoTracking()
            .Where(x => !restrictedCollegeId.HasValue || x.AdministrativeClass.Major.CollegeId == restrictedCollegeId.Value);
        var teachers = db.Teachers.AsNoTracking()
            .Where(x => !restrictedCollegeId.HasValue || x.CollegeId == restrictedCollegeId.Value);
        var courses = db.Courses.AsNoTracking()
            .Where(x => !restrictedCollegeId.HasValue || x.CollegeId == restrictedCollegeId.Value);
        // currentTermId.HasValue is part of the predicate, so with no current term the query
        // matches nothing rather than failing on .Value.
        var teachingTasks = db.TeachingTasks.AsNoTracking()
            .Where(x => currentTermId.HasValue &&
                        x.AcademicTermId == currentTermId.Value &&
                        (!restrictedCollegeId.HasValue || x.Course.CollegeId == restrictedCollegeId.Value));
        var gradeSheets = db.GradeSheets.AsNoTracking()
            .Where(x => currentTermId.HasValue &&
                        x.TeachingTask.AcademicTermId == currentTermId.Value &&
                        (!restrictedCollegeId.HasValue || x.TeachingTask.Course.CollegeId == restrictedCollegeId.Value));
        // Only enrollments still in Enrolled status count, reached through the offering's
        // selection round, which ties them to the current term.
        var enrollments = db.CourseEnrollments.AsNoTracking()
            .Where(x => currentTermId.HasValue &&
                        x.Status == CourseEnrollmentStatus.Enrolled &&
                        x.CourseSelectionOffering.CourseSelectionRound.AcademicTermId == currentTermId.Value &&
                        (!restrictedCollegeId.HasValue || x.CourseSelectionOffering.TeachingTask.Course.CollegeId == restrictedCollegeId.Value));

        // Counts are awaited one at a time because a single EF Core DbContext does not support
        // concurrent operations.
        var taskCount = await teachingTasks.CountAsync(cancellationToken);
        var publishedTaskCount = await teachingTasks.CountAsync(x => x.Status == TeachingTaskStatus.Published, cancellationToken);
        // Counts distinct teaching tasks that have entries in a published plan for the current
        // term; a task with three schedule entries counts once.
        var scheduledTaskCount = currentTermId.HasValue
            ? await db.ScheduleEntries.AsNoTracking()
                .Where(x => x.SchedulePlan.AcademicTermId == currentTermId.Value &&
                            x.SchedulePlan.Status == SchedulePlanStatus.Published &&
                            (!restrictedCollegeId.HasValue || x.TeachingTask.Course.CollegeId == restrictedCollegeId.Value))
                .Select(x => x.TeachingTaskId)
                .Distinct()
                .CountAsync(cancellationToken)
            : 0;
        var gradeSheetCount = await gradeSheets.CountAsync(cancellationToken);
        var publishedGradeSheetCount = await gradeSheets.CountAsync(x => x.Status == GradeSheetStatus.Published, cancellationToken);

        // The arguments are positional and must match the DashboardCounts constructor order; the
        // last one counts open course selection rounds in the current term.
        var counts = new DashboardCounts(
            await students.CountAsync(x => x.Status == StudentStatus.Active, cancellationToken),
            await teachers.CountAsync(x => x.Status == TeacherStatus.Active, cancellationToken),
            await courses.CountAsync(x => x.IsEnabled, cancellationToken),
            taskCount,
            publishedTaskCount,
            scheduledTaskCount,
            await enrollments.CountAsync(cancellationToken),
            gradeSheetCount,
            publishedGradeSheetCount,
            await gradeSheets.CountAsync(x => x.Status == GradeSheetStatus.Submitted, cancellationToken),
            currentTermId.HasValue
                ? await db.CourseSelectionRounds.AsNoTracking()
                    .CountAsync(x => x.AcademicTermId == currentTermId.Value && x.Status == CourseSelectionRoundStatus.Open, cancellationToken)
                : 0);

        var pending = await LoadPendingAsync(scope, restrictedCollegeId, cancellationToken);
        return Ok(new DashboardResponse(
            BuildAudience(scope, collegeName),
            currentTerm,
            counts,
            pending,
            DateTime.UtcNow));
    }

    /// <summary>
    /// Returns counts of items waiting for the user's review. College admins get the college-level
    /// approval step and school admins the step after it, with restrictedCollegeId narrowing every
    /// count.
    /// </summary>
    private async Task<DashboardPending> LoadPendingAsync(
        CurrentUserScope scope,
        Guid? restrictedCollegeId,
        CancellationToken cancellationToken)
    {
        var isSchoolAdmin = scope.IsInRole("SuperAdmin") || scope.IsInRole("AcademicAdmin");
        // School admin roles take precedence, so a user who is also CollegeAdmin is treated as a
        // school admin.
        var isCollegeManager = !isSchoolAdmin && scope.IsInRole("CollegeAdmin");
        if (!isSchoolAdmin && !isCollegeManager)
        {
            // Any other role gets all zeros without running a query.
            return new DashboardPending(0, 0, 0, 0, 0, 0, 0);
        }

        var teacherApplications = db.TeacherCourseApplications.AsNoTracking()
            .Where(x => x.Status == TeacherCourseApplicationStatus.Pending &&
                        (!restrictedCollegeId.HasValue || x.Teacher.CollegeId == restrictedCollegeId.Value));
        var gradeSheets = db.GradeSheets.AsNoTracking()
            .Where(x => x.Status == GradeSheetStatus.Submitted &&
                        (!restrictedCollegeId.HasValue || x.TeachingTask.Course.CollegeId == restrictedCollegeId.Value));
        var courseAdjustments = db.CourseAdjustments.AsNoTracking()
            .Where(x => x.Status == CourseAdjustmentStatus.Submitted &&
                        (!restrictedCollegeId.HasValue || x.TeachingTask.Course.CollegeId == restrictedCollegeId.Value));
        // The awaited state depends on the reviewer's step: college managers see changes already
        // approved by a counselor, and school admins see those the college has approved.
        var studentStatusChanges = db.StudentStatusChanges.AsNoTracking()
            .Where(x => x.State == (isCollegeManager
                    ? StudentStatusChangeState.CounselorApproved
                    : StudentStatusChangeState.CollegeApproved) &&
                        (!restrictedCollegeId.HasValue || x.Student.AdministrativeClass.Major.CollegeId == restrictedCollegeId.Value));
        // Same two-step chain: college managers act on teacher-submitted modifications, and school
        // admins act on college-approved ones.
        var gradeModifications = db.GradeModifications.AsNoTracking()
            .Where(x => x.Status == (isCollegeManager
                    ? GradeModificationStatus.TeacherSubmitted
                    : GradeModificationStatus.CollegeApproved) &&
                        (!restrictedCollegeId.HasValue || x.GradeRecord.GradeSheet.TeachingTask.Course.CollegeId == restrictedCollegeId.Value));
        var exemptionApprovals = await db.CourseExemptions.AsNoTracking()
            .Where(x => x.Status == ApprovalStatus.Submitted &&
                        (!restrictedCollegeId.HasValue || x.TeachingTask.Course.CollegeId == restrictedCollegeId.Value))
            .CountAsync(cancellationToken);
        var deferredExamApprovals = await db.DeferredExams.AsNoTracking()
            .Where(x => x.Status == ApprovalStatus.Submitted &&
                        (!restrictedCollegeId.HasValue || x.TeachingTask.Course.CollegeId == restrictedCollegeId.Value))
            .CountAsync(cancellationToken);
        // Sums four kinds of submitted requests into one figure: exemptions, deferred exams,
        // course substitutions and pending attendance appeals. The last two are matched by the
        // student's college and the first two by the course's college.
        var generalApprovals = exemptionApprovals + deferredExamApprovals +
            await db.CourseSubstitutions.AsNoTracking()
                .Where(x => x.Status == ApprovalStatus.Submitted &&
                            (!restrictedCollegeId.HasValue || x.Student.AdministrativeClass.Major.CollegeId == restrictedCollegeId.Value))
                .CountAsync(cancellationToken) +
            await db.AttendanceRecords.AsNoTracking()
                .Where(x => x.AppealStatus == AttendanceAppealStatus.Pending &&
                            (!restrictedCollegeId.HasValue || x.Student.AdministrativeClass.Major.CollegeId == restrictedCollegeId.Value))
                .CountAsync(cancellationToken);
        // Only a college manager with a college restriction sees reservation requests, matched by
        // applicant college; school admins always get 0 here.
        var classroomReservations = isCollegeManager && restrictedCollegeId.HasValue
            ? await db.ClassroomReservations.AsNoTracking()
                .CountAsync(x => x.Status == ClassroomReservationStatus.Submitted &&
                                 x.ApplicantCollegeId == restrictedCollegeId.Value,
                    cancellationToken)
            : 0;

        // The positional order must match the DashboardPending constructor: teacher applications,
        // grade sheets, course adjustments, status changes, grade modifications, reservations,
        // then general approvals.
        return new DashboardPending(
            await teacherApplications.CountAsync(cancellationToken),
            await gradeSheets.CountAsync(cancellationToken),
            await courseAdjustments.CountAsync(cancellationToken),
            await studentStatusChanges.CountAsync(cancellationToken),
            await gradeModifications.CountAsync(cancellationToken),
            classroomReservations,
            generalApprovals);
    }

    /// <summary>
    /// Checks roles in a fixed order and returns the first match: SuperAdmin, AcademicAdmin,
    /// CollegeAdmin, Leader, Counselor, then a teaching default. The first field is a stable key
    /// and the Chinese strings are display text.
    /// </summary>
    private static DashboardAudience BuildAudience(CurrentUserScope scope, string? collegeName)
    {
        if (scope.IsInRole("SuperAdmin"))
        {
            return new DashboardAudience(
                "System",
                "全域教务工作台",
                "全校",
                "统筹基础数据、教学运行与系统治理");
        }
        if (scope.IsInRole("AcademicAdmin"))
        {
            return new DashboardAudience(
                "School",
                "校级教务工作台",
                "全校",
                "聚焦跨学院教学运行与校级审核");
        }
        if (scope.IsInRole("CollegeAdmin"))
        {
            // When the college name is null the display falls back to a fixed label, as it does
            // for the counselor and teaching audiences below.
            return new DashboardAudience(
                "College",
                "学院教务工作台",
                collegeName ?? "本学院",
                "聚焦本学院教学准备、过程审核与成绩归档");
        }
        if (scope.IsInRole("Leader"))
        {
            return new DashboardAudience(
                "Leadership",
                "教学运行观察台",
                "全校",
                "查看全校教学运行与质量数据");
        }
        if (scope.IsInRole("Counselor"))
        {
            return new DashboardAudience(
                "Counselor",
                "班级工作台",
                collegeName ?? "所辖班级",
                "处理学生过程管理与学业支持");
        }

        // Any user without the listed roles falls through to the teaching audience.
        return new DashboardAudience(
            "Teaching",
            "教学工作台",
            collegeName ?? "个人教学",
            "查看课程运行并进入日常教学工作");
    }
}

/// <summary>
/// GeneratedAt carries DateTime.UtcNow from Get; CurrentTerm is null when no term is marked
/// current.
/// </summary>
public sealed record DashboardResponse(
    DashboardAudience Audience,
    DashboardTerm? CurrentTerm,
    DashboardCounts Counts,
    DashboardPending Pending,
    DateTime GeneratedAt);
