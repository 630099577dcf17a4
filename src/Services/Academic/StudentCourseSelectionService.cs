using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Time;
using Jiaowu.Api.Infrastructure.CourseSelection;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Services.Academic;

/// <summary>
/// Offerings a student withdraws from and offerings the student selects; withdrawals go first.
/// </summary>
public sealed record StudentCourseSelectionMutationRequest(
    IReadOnlyList<Guid>? SelectOfferingIds,
    IReadOnlyList<Guid>? WithdrawOfferingIds);

/// <summary>
/// What became of one offering: the student's status in it afterwards, and the reason when the
/// selection or withdrawal was refused (Message is null when it was done).
/// </summary>
public sealed record StudentCourseSelectionOutcomeDto(Guid OfferingId, CourseEnrollmentStatus? Status, string? Message);

/// <summary>
/// FinishedAt is set when the request finished the student's selection.
/// </summary>
public sealed record StudentCourseSelectionMutationResultDto(
    IReadOnlyList<StudentCourseSelectionOutcomeDto> Items,
    DateTimeOffset? FinishedAt);

/// <summary>
/// A student's own selections and withdrawals. Selection follows the rules of admin enrolment; a
/// seat goes to the student only while nobody waits ahead, otherwise the student joins the
/// waitlist. Waitlisted students are promoted in queue order (WaitlistedAt, then CreatedAt): the
/// first as many as there are free seats may take one by selecting the offering again. Each
/// offering is handled under its own lock, so concurrent selections cannot pass its capacity.
/// </summary>
public sealed class StudentCourseSelectionService(
    AppDbContext dbContext,
    IDistributedLockProvider lockProvider,
    IClock clock)
{
    /// <summary>
    /// The lock every change to an offering's seats holds: a student's selection and admin enrolment.
    /// </summary>
    public static string OfferingLockName(Guid offeringId) => $"course-selection-offering:{offeringId}";

    /// <summary>
    /// The offerings the student may select: of published tasks in open rounds for the grade of the
    /// student's class, open to all or taught to that class.
    /// </summary>
    public IQueryable<CourseSelectionOffering> SelectableOfferings(Guid studentId) => dbContext.CourseSelectionOfferings
        .Where(x => x.CourseSelectionRound.Status == CourseSelectionRoundStatus.Open
                    && x.TeachingTask.Status == TeachingTaskStatus.Published
                    && dbContext.Students.Any(student => student.Id == studentId
                        && x.CourseSelectionRound.EligibleGrades.Any(item => item.Grade == student.AdministrativeClass.Grade)
                        && (x.IsOpenToAll || x.TeachingTask.Classes.Any(item => item.AdministrativeClassId == student.AdministrativeClassId))));

    public async Task<StudentCourseSelectionMutationResultDto> ApplyAsync(
        Guid studentId,
        StudentCourseSelectionMutationRequest request,
        CancellationToken cancellationToken)
    {
        var student = await dbContext.Students
            .AsNoTracking()
            .Include(x => x.AdministrativeClass)
            .FirstAsync(x => x.Id == studentId, cancellationToken);
        var items = new List<StudentCourseSelectionOutcomeDto>();
        foreach (var offeringId in (request.WithdrawOfferingIds ?? []).Distinct())
        {
            items.Add(await ApplyOneAsync(student, offeringId, withdraw: true, cancellationToken));
        }

        foreach (var offeringId in (request.SelectOfferingIds ?? []).Distinct())
        {
            items.Add(await ApplyOneAsync(student, offeringId, withdraw: false, cancellationToken));
        }

        return new StudentCourseSelectionMutationResultDto(items, null);
    }

    private async Task<StudentCourseSelectionOutcomeDto> ApplyOneAsync(
        Student student,
        Guid offeringId,
        bool withdraw,
        CancellationToken cancellationToken)
    {
        await using var offeringLock = await lockProvider.AcquireAsync(OfferingLockName(offeringId), cancellationToken);
        dbContext.ChangeTracker.Clear();
        var now = clock.UtcNow;
        var offering = await dbContext.CourseSelectionOfferings
            .AsNoTracking()
            .Include(x => x.CourseSelectionRound)
                .ThenInclude(x => x.EligibleGrades)
            .Include(x => x.TeachingTask)
                .ThenInclude(x => x.Course)
                    .ThenInclude(x => x.Targets)
            .Include(x => x.TeachingTask)
                .ThenInclude(x => x.Classes)
            .FirstOrDefaultAsync(x => x.Id == offeringId, cancellationToken);
        var enrollment = await dbContext.CourseEnrollments.FirstOrDefaultAsync(
            x => x.CourseSelectionOfferingId == offeringId && x.StudentId == student.Id, cancellationToken);
        var refusal = offering is null
            ? "教学班不存在。"
            : withdraw
                ? await WithdrawalRefusalAsync(student, offering.CourseSelectionRound, enrollment, now, cancellationToken)
                : await SelectionRefusalAsync(student, offering, enrollment, now, cancellationToken);
        if (refusal is not null)
        {
            return new StudentCourseSelectionOutcomeDto(offeringId, enrollment?.Status, refusal);
        }

        if (withdraw)
        {
            enrollment!.Status = CourseEnrollmentStatus.Withdrawn;
            enrollment.WithdrawnAt = now;
        }
        else
        {
            enrollment = await SeatOrWaitlistAsync(student, offering!, enrollment, now, cancellationToken);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return new StudentCourseSelectionOutcomeDto(offeringId, enrollment.Status, null);
    }

    /// <summary>
    /// With capacity 30, 29 enrolled and one student waiting, a new student waits behind them, and
    /// the one waiting takes the seat.
    /// </summary>
    private async Task<CourseEnrollment> SeatOrWaitlistAsync(
        Student student,
        CourseSelectionOffering offering,
        CourseEnrollment? enrollment,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var queue = await dbContext.CourseEnrollments
            .Where(x => x.CourseSelectionOfferingId == offering.Id && x.Status == CourseEnrollmentStatus.Waitlisted)
            .OrderBy(x => x.WaitlistedAt)
            .ThenBy(x => x.CreatedAt)
            .Select(x => x.StudentId)
            .ToListAsync(cancellationToken);
        var ahead = queue.IndexOf(student.Id) is var place and >= 0 ? place : queue.Count;
        var enrolledCount = await dbContext.CourseEnrollments.CountAsync(x =>
            x.CourseSelectionOfferingId == offering.Id &&
            x.Status == CourseEnrollmentStatus.Enrolled, cancellationToken);
        if (enrollment is null)
        {
            enrollment = new CourseEnrollment { CourseSelectionOfferingId = offering.Id, StudentId = student.Id };
            dbContext.CourseEnrollments.Add(enrollment);
        }

        if (enrolledCount + ahead < offering.Capacity)
        {
            enrollment.Status = CourseEnrollmentStatus.Enrolled;
            enrollment.EnrolledAt = now;
            enrollment.WaitlistedAt = null;
            enrollment.WithdrawnAt = null;
            await ExpireOtherWaitlistsForCourseAsync(
                student.Id, offering.TeachingTask.CourseId, offering.CourseSelectionRound.AcademicTermId, enrollment.Id, now, cancellationToken);
        }
        else if (enrollment.Status != CourseEnrollmentStatus.Waitlisted)
        {
            enrollment.Status = CourseEnrollmentStatus.Waitlisted;
            enrollment.EnrolledAt = null;
            enrollment.WaitlistedAt = now;
            enrollment.WithdrawnAt = null;
        }

        return enrollment;
    }

    /// <summary>
    /// The rules of admin enrolment, for the student's own selection in an open round.
    /// </summary>
    private async Task<string?> SelectionRefusalAsync(
        Student student,
        CourseSelectionOffering offering,
        CourseEnrollment? enrollment,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var round = offering.CourseSelectionRound;
        var task = offering.TeachingTask;
        if (await RoundRefusalAsync(student, round, now, cancellationToken) is { } roundRefusal)
            return roundRefusal;
        if (task.Status != TeachingTaskStatus.Published)
            return "该教学班当前不可选。";
        if (student.Status != StudentStatus.Active)
            return "当前不是在籍状态，不能选课。";
        if (!CourseSelectionRules.IsGradeEligible([.. round.EligibleGrades.Select(x => x.Grade)], student.AdministrativeClass.Grade))
            return "所在年级不属于本轮选课对象。";
        if (!(offering.IsOpenToAll || task.Classes.Any(x => x.AdministrativeClassId == student.AdministrativeClassId)) ||
            !CourseSelectionRules.StudentMatchesTargets(student, task.Course, [.. task.Course.Targets]))
            return "不属于该教学班的选课对象。";
        if (enrollment?.Status == CourseEnrollmentStatus.Enrolled)
            return "已在该教学班名单中。";

        var enrolled = dbContext.CourseEnrollments.Where(x =>
            x.StudentId == student.Id &&
            x.Status == CourseEnrollmentStatus.Enrolled &&
            x.CourseSelectionOffering.CourseSelectionRound.AcademicTermId == round.AcademicTermId);
        if (await enrolled.AnyAsync(x => x.CourseSelectionOffering.TeachingTask.CourseId == task.CourseId, cancellationToken))
            return "本学期已选择相同课程。";

        // Credit and course limits count only this round; the same-course and timetable checks
        // cover every round in the term.
        var inRound = enrolled.Where(x => x.CourseSelectionOffering.CourseSelectionRoundId == round.Id);
        var usedCredits = await inRound.SumAsync(x => (decimal?)x.CourseSelectionOffering.TeachingTask.Course.Credits, cancellationToken) ?? 0;
        if (usedCredits + task.Course.Credits > round.MaxCredits)
            return $"选课后将超过本轮 {round.MaxCredits:0.#} 学分上限。";
        if (CourseSelectionRules.HasReachedCourseLimit(round.MaxCourseCount, await inRound.CountAsync(cancellationToken)))
            return $"已达到本轮最多 {round.MaxCourseCount} 门课程限制。";

        var proposedEntries = await PublishedScheduleEntries(round.AcademicTermId, [task.Id], cancellationToken);
        if (CourseSelectionRules.RequiresPublishedSchedule(task.SchedulingMode) && proposedEntries.Count == 0)
            return "该教学班尚未发布课表，暂时不能选课。";
        var selectedTaskIds = await enrolled
            .Select(x => x.CourseSelectionOffering.TeachingTaskId)
            .Distinct()
            .ToArrayAsync(cancellationToken);
        var existingEntries = await PublishedScheduleEntries(round.AcademicTermId, selectedTaskIds, cancellationToken);
        return CourseSelectionRules.HasScheduleConflict(proposedEntries, existingEntries) ? "已选课程与该教学班时间冲突。" : null;
    }

    /// <summary>
    /// A seat can be dropped until the round's withdrawal deadline; a waitlist can be left while
    /// the round is open.
    /// </summary>
    private async Task<string?> WithdrawalRefusalAsync(
        Student student,
        CourseSelectionRound round,
        CourseEnrollment? enrollment,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (enrollment?.Status is not (CourseEnrollmentStatus.Enrolled or CourseEnrollmentStatus.Waitlisted))
            return "未选该教学班。";
        if (await RoundRefusalAsync(student, round, now, cancellationToken) is { } roundRefusal)
            return roundRefusal;
        return enrollment.Status == CourseEnrollmentStatus.Enrolled && now > round.WithdrawalEndsAt
            ? "已过本轮退课截止时间。"
            : null;
    }

    private async Task<string?> RoundRefusalAsync(
        Student student,
        CourseSelectionRound round,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (!CourseSelectionRules.IsSelectionOpen(round, now))
            return "选课批次当前未开放。";
        return await dbContext.CourseSelectionCompletions.AnyAsync(
            x => x.CourseSelectionRoundId == round.Id && x.StudentId == student.Id, cancellationToken)
            ? "你已完成本轮选课，不能再更改。"
            : null;
    }

    /// <summary>
    /// The timetable rows of the given tasks in the term's published schedule plans.
    /// </summary>
    public async Task<List<ScheduleEntry>> PublishedScheduleEntries(
        Guid academicTermId,
        IReadOnlyCollection<Guid> teachingTaskIds,
        CancellationToken cancellationToken) =>
        await dbContext.ScheduleEntries
            .AsNoTracking()
            .Where(x => x.SchedulePlan.AcademicTermId == academicTermId &&
                        x.SchedulePlan.Status == SchedulePlanStatus.Published)
            .WhereIn(teachingTaskIds, x => x.TeachingTaskId)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Once the student holds a seat in the course, their waitlist rows for the same course in the
    /// term's other offerings expire, stamped with the time they left the list. The caller saves.
    /// </summary>
    public async Task ExpireOtherWaitlistsForCourseAsync(
        Guid studentId,
        Guid courseId,
        Guid academicTermId,
        Guid keptEnrollmentId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var waitlists = await dbContext.CourseEnrollments
            .Where(x => x.StudentId == studentId &&
                        x.Id != keptEnrollmentId &&
                        x.Status == CourseEnrollmentStatus.Waitlisted &&
                        x.CourseSelectionOffering.TeachingTask.CourseId == courseId &&
                        x.CourseSelectionOffering.CourseSelectionRound.AcademicTermId == academicTermId)
            .ToListAsync(cancellationToken);
        foreach (var waitlist in waitlists)
        {
            waitlist.Status = CourseEnrollmentStatus.Expired;
            waitlist.WithdrawnAt = now;
        }
    }
}
