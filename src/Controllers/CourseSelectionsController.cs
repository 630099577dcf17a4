/*
 * Enrolls a batch of students into one course-selection offering on their behalf. The endpoint
 * takes a per-offering distributed lock and opens a database transaction. It loads the offering
 * together with its round, eligible grades, course targets and classes, then checks the whole
 * batch before writing anything. The checks run from the offering (course nature, round status,
 * task status) to each student (exists, active, grade, target), then to existing enrollments,
 * capacity, the same course elsewhere in the term, and each student's credit, course-count and
 * timetable limits. Only when every check passes are enrollments created or reactivated and other
 * waitlists for the course expired, and then all changes are saved and committed together.
 */
using Jiaowu.Api.Common;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Time;
using Jiaowu.Api.Infrastructure.CourseSelection;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Services.Academic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/course-selections")]
public sealed partial class CourseSelectionsController(
    AppDbContext dbContext,
    IDistributedLockProvider lockProvider,
    IClock clock,
    CourseSelectionInProgressService courseSelectionInProgressService,
    StudentCourseSelectionService studentCourseSelectionService,
    PlannedCourseImportWorkbookService plannedCourseImportWorkbookService,
    PlannedCourseImportSessionService plannedCourseImportSessionService) : ControllerBase
{
    /// <summary>
    /// Limited to manager roles. It returns 404 for an unknown offering, a validation problem for
    /// bad input, a conflict naming the first offending student for rule failures, and 200 with the
    /// enrolled count on success.
    /// </summary>
    [HttpPost("offerings/{id:guid}/admin-enroll")]
    [Authorize(Roles = RoleNames.ManagerRoles)]
    public async Task<ActionResult> EnrollStudents(
        Guid id,
        EnrollStudentsRequest request,
        CancellationToken cancellationToken)
    {
        var studentIds = request.StudentIds;
        // The batch must hold 1 to 100 ids inclusive, so an empty array or 101 ids is rejected
        // before any lock is taken.
        if (studentIds.Length == 0 || studentIds.Length > 100)
            return ProblemResponse.Validation("代选学生数量必须在 1 到 100 之间。");

        // The lock name comes from StudentCourseSelectionService.OfferingLockName, so this
        // endpoint contends with any other code that locks the same offering. The capacity count
        // below only holds while the lock is held.
        await using var offeringLock = await lockProvider.AcquireAsync(StudentCourseSelectionService.OfferingLockName(id), cancellationToken);
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken);
        // Clearing the change tracker after the lock and transaction begin drops entities tracked
        // earlier, so the reads below return current rows instead of cached ones.
        dbContext.ChangeTracker.Clear();
        var offering = await dbContext.CourseSelectionOfferings
            .Include(x => x.CourseSelectionRound)
                .ThenInclude(x => x.EligibleGrades)
            .Include(x => x.TeachingTask)
                .ThenInclude(x => x.Course)
                    .ThenInclude(x => x.Targets)
            .Include(x => x.TeachingTask)
                .ThenInclude(x => x.Classes)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (offering is null)
            return NotFound();

        var round = offering.CourseSelectionRound;
        var task = offering.TeachingTask;
        if (!CourseSelectionRules.SupportsProxyEnrollment(task.Course.Nature))
            return ConflictProblem("管理员代选仅适用于公共必修课。");
        if (round.Status == CourseSelectionRoundStatus.Draft)
            return ConflictProblem("选课批次开放后才能办理管理员代选。");
        if (task.Status != TeachingTaskStatus.Published)
            return ConflictProblem("该教学班当前不可办理代选。");

        var students = await dbContext.Students
            .Include(x => x.AdministrativeClass)
            .WhereIn(studentIds, x => x.Id)
            .OrderBy(x => x.StudentNumber)
            .ToListAsync(cancellationToken);
        // A count mismatch means some id matched no student. Duplicate ids also trip this check:
        // [a, a] loads one student against a length of 2 and fails.
        if (students.Count != studentIds.Length)
            return ValidationProblem("存在无效的学生档案。");

        var inactive = students.FirstOrDefault(x => x.Status != StudentStatus.Active);
        if (inactive is not null)
            return ConflictProblem($"学生 {inactive.StudentNumber} {inactive.Name} 当前不是在籍状态。");

        var eligibleGrades = round.EligibleGrades.Select(x => x.Grade).ToArray();
        // A student's grade comes from their administrative class. If the round lists no eligible
        // grades, every student is rejected.
        var ineligible = students.FirstOrDefault(x => !eligibleGrades.Contains(x.AdministrativeClass.Grade));
        if (ineligible is not null)
            return ConflictProblem($"学生 {ineligible.StudentNumber} {ineligible.Name} 所在年级不属于本轮选课对象。");

        var wrongTarget = students.FirstOrDefault(x =>
            !CourseSelectionRules.StudentMatchesTargets(x, task.Course, [.. task.Course.Targets]));
        if (wrongTarget is not null)
            return ConflictProblem($"学生 {wrongTarget.StudentNumber} {wrongTarget.Name} 不属于该教学班的选课对象。");

        var existing = await dbContext.CourseEnrollments
            .Where(x => x.CourseSelectionOfferingId == id)
            .WhereIn(studentIds, x => x.StudentId)
            .ToListAsync(cancellationToken);
        // Only Enrolled rows block the batch. Rows in any other status are kept in existing and
        // reused in the write loop instead of adding a second row.
        var alreadyEnrolled = existing.FirstOrDefault(x => x.Status == CourseEnrollmentStatus.Enrolled);
        if (alreadyEnrolled is not null)
        {
            var first = students.First(x => x.Id == alreadyEnrolled.StudentId);
            return ConflictProblem($"学生 {first.StudentNumber} {first.Name} 已在该教学班名单中。");
        }

        var enrolledCount = await dbContext.CourseEnrollments.CountAsync(x =>
            x.CourseSelectionOfferingId == id &&
            x.Status == CourseEnrollmentStatus.Enrolled, cancellationToken);
        // Example: capacity 40, 38 enrolled, 3 requested gives 41 > 40, and the message reports 2
        // places left. Math.Max keeps the reported figure at 0 if the offering is already over
        // capacity.
        if (enrolledCount + students.Count > offering.Capacity)
            return ConflictProblem($"教学班仅剩 {Math.Max(0, offering.Capacity - enrolledCount)} 个名额，无法完成本次代选。");

        // This spans every offering of the same course in the same academic term, not only this
        // offering, so a student already in another class of the course is rejected.
        var sameCourse = await dbContext.CourseEnrollments
            .AsNoTracking()
            .Where(x => x.Status == CourseEnrollmentStatus.Enrolled &&
                        x.CourseSelectionOffering.TeachingTask.CourseId == task.CourseId &&
                        x.CourseSelectionOffering.CourseSelectionRound.AcademicTermId == round.AcademicTermId)
            .WhereIn(studentIds, x => x.StudentId)
            .Select(x => x.StudentId)
            .Distinct()
            .ToListAsync(cancellationToken);
        if (sameCourse.Count > 0)
        {
            var first = students.First(x => sameCourse.Contains(x.Id));
            return ConflictProblem($"学生 {first.StudentNumber} {first.Name} 本学期已选择相同课程。");
        }

        // The proposed entries are loaded once and reused for every student's conflict check. When
        // the task's scheduling mode requires a published schedule, an empty result blocks the
        // whole batch.
        var proposedEntries = await PublishedScheduleEntries(round.AcademicTermId, [task.Id], cancellationToken);
        if (CourseSelectionRules.RequiresPublishedSchedule(task.SchedulingMode) && proposedEntries.Count == 0)
            return ConflictProblem("该教学班尚未发布课表，暂时不能办理代选。");

        // Every student is checked before any write, so the first failure returns before anything
        // is staged. Each student is checked against their own saved enrollments; other students
        // in the batch do not affect these limits.
        foreach (var student in students)
        {
            // The nullable cast lets SumAsync yield null when there are no rows, and ?? 0 turns
            // that into 0. Example: 20 credits used plus a 3-credit course against a 22 maximum
            // gives 23 > 22, which is rejected.
            var usedCredits = await dbContext.CourseEnrollments
                .Where(x => x.StudentId == student.Id &&
                            x.Status == CourseEnrollmentStatus.Enrolled &&
                            x.CourseSelectionOffering.CourseSelectionRoundId == round.Id)
                .SumAsync(x => (decimal?)x.CourseSelectionOffering.TeachingTask.Course.Credits, cancellationToken) ?? 0;
            if (usedCredits + task.Course.Credits > round.MaxCredits)
            {
                return ConflictProblem($"学生 {student.StudentNumber} {student.Name} 代选后将超过本轮 {round.MaxCredits:0.#} 学分上限。");
            }

            var usedCourses = await dbContext.CourseEnrollments
                .Where(x => x.StudentId == student.Id &&
                            x.Status == CourseEnrollmentStatus.Enrolled &&
                            x.CourseSelectionOffering.CourseSelectionRoundId == round.Id)
                .CountAsync(cancellationToken);
            if (CourseSelectionRules.HasReachedCourseLimit(round.MaxCourseCount, usedCourses))
            {
                return ConflictProblem($"学生 {student.StudentNumber} {student.Name} 已达到本轮最多 {round.MaxCourseCount} 门课程限制。");
            }

            // Unlike the credit and course-count checks, which use this round only, timetable
            // conflicts are checked against every enrolled task in the academic term.
            var selectedTaskIds = await dbContext.CourseEnrollments
                .AsNoTracking()
                .Where(x => x.StudentId == student.Id &&
                            x.Status == CourseEnrollmentStatus.Enrolled &&
                            x.CourseSelectionOffering.CourseSelectionRound.AcademicTermId == round.AcademicTermId)
                .Select(x => x.CourseSelectionOffering.TeachingTaskId)
                .Distinct()
                .ToArrayAsync(cancellationToken);
            var existingEntries = await PublishedScheduleEntries(round.AcademicTermId, selectedTaskIds, cancellationToken);
            if (CourseSelectionRules.HasScheduleConflict(proposedEntries, existingEntries))
            {
                return ConflictProblem($"学生 {student.StudentNumber} {student.Name} 的已选课程与该教学班时间冲突。");
            }
        }

        // One timestamp is shared, so every enrollment in the batch gets the same EnrolledAt.
        var now = DateTime.UtcNow;
        foreach (var student in students)
        {
            // Reusing an existing non-enrolled row clears its waitlist and withdrawal timestamps,
            // so it reads as a fresh enrollment made now.
            var enrollment = existing.FirstOrDefault(x => x.StudentId == student.Id);
            if (enrollment is null)
            {
                enrollment = new CourseEnrollment
                {
                    CourseSelectionOfferingId = id,
                    StudentId = student.Id,
                    Status = CourseEnrollmentStatus.Enrolled,
                    EnrolledAt = now
                };
                dbContext.CourseEnrollments.Add(enrollment);
            }
            else
            {
                enrollment.Status = CourseEnrollmentStatus.Enrolled;
                enrollment.EnrolledAt = now;
                enrollment.WaitlistedAt = null;
                enrollment.WithdrawnAt = null;
            }

            // Runs for each student after their enrollment is staged, passing the student, course,
            // term, the staged enrollment's id and the shared timestamp.
            await ExpireOtherWaitlistsForCourseAsync(
                student.Id, task.CourseId, round.AcademicTermId, enrollment.Id, now, cancellationToken);
        }

        // Save and commit happen only here. Any earlier return leaves the transaction uncommitted,
        // and EF Core rolls back an uncommitted transaction when it is disposed at the end of the
        // using scope.
        await dbContext.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return Ok(new { EnrolledCount = students.Count });
    }
}
