/*
 * Builds a student's view of the course offerings in one selection round. The current student and
 * the round are loaded first, and a missing, draft or grade-ineligible round stops the request
 * early. One database query then projects every visible offering into a DTO. The DTO carries seat
 * counts, the student's own status, a flag for the same course taken in another term, and the
 * published timetable. A second pass computes the student's waitlist rank only for offerings where
 * they are waitlisted, then patches it into the DTOs before the round and student summaries are
 * returned together.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.CourseSelection;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class CourseSelectionsController
{
    [HttpGet("rounds/{roundId}/student/offerings")]
    public async Task<ActionResult> GetStudentOfferings(
        Guid roundId,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            // A caller without a student profile gets this response before any round data is read.
            return ProfileNotFound();
        }

        var round = await dbContext.CourseSelectionRounds
            .AsNoTracking()
            .Include(x => x.EligibleGrades)
            .FirstOrDefaultAsync(x => x.Id == roundId, cancellationToken);
        // A draft round answers exactly like a missing one, so its existence is not exposed to
        // students.
        if (round is null || round.Status == CourseSelectionRoundStatus.Draft)
        {
            return NotFound();
        }

        var eligibleGrades = round.EligibleGrades
            .Select(x => x.Grade)
            .ToArray();
        // The grade comes from the student's administrative class, so the class must be loaded by
        // CurrentStudentAsync.
        if (!CourseSelectionRules.IsGradeEligible(eligibleGrades, student.AdministrativeClass.Grade))
        {
            return Forbid();
        }

        // An offering is listed only if its teaching task is published and it is either open to
        // all or linked to the student's own administrative class.
        var offerings = await dbContext.CourseSelectionOfferings
            .AsNoTracking()
            .Where(x =>
                x.CourseSelectionRoundId == roundId &&
                x.TeachingTask.Status == TeachingTaskStatus.Published &&
                (x.IsOpenToAll ||
                    x.TeachingTask.Classes.Any(item => item.AdministrativeClassId == student.AdministrativeClassId)))
            .OrderBy(x => x.TeachingTask.Course.Code)
            .Select(x => new StudentOfferingDto(
                x.Id,
                x.TeachingTaskId,
                x.TeachingTask.TaskNumber,
                x.TeachingTask.Course.Code,
                x.TeachingTask.Course.Name,
                x.TeachingTask.Course.Credits,
                x.TeachingTask.Teachers
                    .OrderByDescending(item => item.IsPrimary)
                    .Select(item => item.Teacher.Name),
                x.Capacity,
                x.Enrollments.Count(item => item.Status == CourseEnrollmentStatus.Enrolled),
                x.Enrollments.Count(item => item.Status == CourseEnrollmentStatus.Waitlisted),
                x.IsOpenToAll,
                x.Enrollments
                    .Where(item => item.StudentId == student.Id)
                    .Select(item => (CourseEnrollmentStatus?)item.Status)
                    .FirstOrDefault(),
                x.TeachingTask.SchedulingMode == TeachingTaskSchedulingMode.Flexible,
                dbContext.CourseEnrollments.Any(e =>
                    e.StudentId == student.Id &&
                    (e.Status == CourseEnrollmentStatus.Enrolled || e.Status == CourseEnrollmentStatus.Waitlisted) &&
                    e.CourseSelectionOffering.TeachingTask.CourseId == x.TeachingTask.CourseId &&
                    e.CourseSelectionOffering.CourseSelectionRound.AcademicTermId != round.AcademicTermId),
                dbContext.ScheduleEntries
                    .Where(entry =>
                        entry.TeachingTaskId == x.TeachingTaskId &&
                        entry.SchedulePlan.AcademicTermId == round.AcademicTermId &&
                        entry.SchedulePlan.Status == SchedulePlanStatus.Published)
                    .OrderBy(entry => entry.DayOfWeek)
                    .ThenBy(entry => entry.StartPeriod)
                    .Select(entry => new StudentScheduleDto(
                        entry.DayOfWeek,
                        entry.StartPeriod,
                        entry.PeriodCount,
                        entry.StartWeek,
                        entry.EndWeek,
                        entry.WeekPattern,
                        entry.Classroom == null ? "不占用教室" : entry.Classroom.Name))
                    .ToList(),
                null))
            .ToListAsync(cancellationToken);

        // Only offerings where this student is waitlisted need a rank, and the second query is
        // skipped entirely when there are none.
        var waitlistedOfferingIds = offerings
            .Where(x => x.EnrollmentStatus == CourseEnrollmentStatus.Waitlisted)
            .Select(x => x.Id)
            .ToArray();
        if (waitlistedOfferingIds.Length > 0)
        {
            // Every waitlisted entry of those offerings is fetched, not just the student's,
            // because a rank depends on who is ahead.
            var waitlistEntries = await dbContext.CourseEnrollments
                .AsNoTracking()
                .Where(x => x.Status == CourseEnrollmentStatus.Waitlisted)
                .WhereIn(waitlistedOfferingIds, x => x.CourseSelectionOfferingId)
                .Select(x => new
                {
                    x.CourseSelectionOfferingId,
                    x.StudentId,
                    x.WaitlistedAt,
                    x.CreatedAt
                })
                .ToListAsync(cancellationToken);

            // Within each offering, entries are ranked by WaitlistedAt, with CreatedAt breaking
            // ties, and counted from 1. For example, entries at 9:00 and 9:05 plus the student's
            // later-created 9:05 entry give the student position 3.
            var positions = waitlistEntries
                .GroupBy(x => x.CourseSelectionOfferingId)
                .SelectMany(group => group
                    .OrderBy(x => x.WaitlistedAt)
                    .ThenBy(x => x.CreatedAt)
                    .Select((item, index) => new
                    {
                        item.CourseSelectionOfferingId,
                        item.StudentId,
                        Position = index + 1
                    }))
                .Where(x => x.StudentId == student.Id)
                .ToDictionary(x => x.CourseSelectionOfferingId, x => (int?)x.Position);

            // The DTOs are immutable records, so each is copied with its WaitlistPosition set.
            // Offerings not in the dictionary get null.
            offerings = offerings
                .Select(x => x with { WaitlistPosition = positions.GetValueOrDefault(x.Id) })
                .ToList();
        }

        return Ok(new
        {
            Round = new
            {
                round.Id,
                round.Name,
                round.StartsAt,
                round.EndsAt,
                round.WithdrawalEndsAt,
                round.MaxCredits,
                round.MaxCourseCount,
                EligibleGrades = eligibleGrades,
                round.Status,
                IsOpen = CourseSelectionRules.IsSelectionOpen(round, DateTime.UtcNow)
            },
            Student = new
            {
                student.Id,
                student.StudentNumber,
                student.Name,
                ClassName = student.AdministrativeClass.Name,
                student.AdministrativeClass.Grade
            },
            Offerings = offerings
        });
    }
}
