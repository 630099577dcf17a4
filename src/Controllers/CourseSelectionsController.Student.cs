using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.CourseSelection;
using Jiaowu.Api.Services;
using Jiaowu.Api.Services.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// The helpers of the student's own selection (CourseSelectionsController.StudentSelection.cs).
/// Selections and withdrawals go through StudentCourseSelectionService; refusals of a whole
/// request are thrown as ProblemException.
/// </summary>
public sealed partial class CourseSelectionsController
{
    /// <summary>
    /// The terms, earliest first, with an open round for the student's grade.
    /// </summary>
    private Task<List<Guid>> ResolveSelectableAcademicTermIdsAsync(Student student, CancellationToken cancellationToken) =>
        dbContext.AcademicTerms
            .Where(term => dbContext.CourseSelectionRounds.Any(x =>
                x.AcademicTermId == term.Id &&
                x.Status == CourseSelectionRoundStatus.Open &&
                x.EligibleGrades.Any(item => item.Grade == student.AdministrativeClass.Grade)))
            .OrderBy(term => term.StartDate)
            .Select(term => term.Id)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// The requested term, else the current term when the student may select in it, else the first
    /// term the student may select in (selection for the next term opens during the current one),
    /// else the current term.
    /// </summary>
    private async Task<Guid?> ResolveRequestedOrActiveAcademicTermIdAsync(
        Guid? academicTermId,
        List<Guid> authorizedAcademicTermIds,
        CancellationToken cancellationToken)
    {
        if (academicTermId is not null)
        {
            return academicTermId;
        }

        var current = await dbContext.AcademicTerms.Where(x => x.IsCurrent).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(cancellationToken);
        return current is not null && authorizedAcademicTermIds.Contains(current.Value)
            ? current
            : authorizedAcademicTermIds.Select(x => (Guid?)x).FirstOrDefault() ?? current;
    }

    /// <summary>
    /// The offerings of the term's open rounds for the student's grade, as the round's offerings
    /// list them: published tasks open to all or taught to the student's class. None with no term.
    /// </summary>
    private async Task<List<StudentAvailableOfferingDto>> LoadAvailableCourseOfferingsForStudentAsync(
        Guid studentId,
        Guid? academicTermId,
        CancellationToken cancellationToken)
    {
        return await studentCourseSelectionService.SelectableOfferings(studentId)
            .AsNoTracking()
            .Where(x => x.CourseSelectionRound.AcademicTermId == academicTermId)
            .OrderBy(x => x.TeachingTask.Course.Code)
            .ThenBy(x => x.TeachingTask.TaskNumber)
            .Select(x => new StudentAvailableOfferingDto(
                x.Id,
                x.CourseSelectionRoundId,
                x.TeachingTaskId,
                x.TeachingTask.TaskNumber,
                x.TeachingTask.CourseId,
                x.TeachingTask.Course.Code,
                x.TeachingTask.Course.Name,
                x.TeachingTask.Course.Credits,
                x.Capacity,
                x.Enrollments.Count(item => item.Status == CourseEnrollmentStatus.Enrolled),
                x.Enrollments.Count(item => item.Status == CourseEnrollmentStatus.Waitlisted),
                x.Enrollments
                    .Where(item => item.StudentId == studentId)
                    .Select(item => (CourseEnrollmentStatus?)item.Status)
                    .FirstOrDefault()))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Every row of the student in an offering, newest first, with its times.
    /// </summary>
    private Task<List<StudentCourseSelectionHistoryItemDto>> LoadStudentCourseSelectionHistoryAsync(
        Guid studentId,
        CancellationToken cancellationToken) =>
        dbContext.CourseEnrollments
            .AsNoTracking()
            .Where(x => x.StudentId == studentId)
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => new StudentCourseSelectionHistoryItemDto(
                x.Id,
                x.CourseSelectionOfferingId,
                x.CourseSelectionOffering.CourseSelectionRound.Name,
                x.CourseSelectionOffering.CourseSelectionRound.AcademicTerm.Name,
                x.CourseSelectionOffering.TeachingTask.TaskNumber,
                x.CourseSelectionOffering.TeachingTask.Course.Code,
                x.CourseSelectionOffering.TeachingTask.Course.Name,
                x.CourseSelectionOffering.TeachingTask.Course.Credits,
                x.Status,
                x.EnrolledAt,
                x.WaitlistedAt,
                x.WithdrawnAt))
            .ToListAsync(cancellationToken);

    private Task<StudentCourseSelectionMutationResultDto> ApplyStudentSelectionMutationAsync(
        Guid studentId,
        StudentCourseSelectionMutationRequest request,
        CancellationToken cancellationToken) =>
        studentCourseSelectionService.ApplyAsync(studentId, request, cancellationToken);

    /// <summary>
    /// Accepting selects the offering again, which seats a waitlisted student whom the free seats
    /// reach in queue order; declining leaves the waitlist. 404 without a waitlist row, 409 when
    /// refused or when no seat is the student's yet.
    /// </summary>
    private async Task<PromotedCandidateConfirmationResultDto> ApplyStudentPromotedCandidateConfirmationAsync(
        Guid studentId,
        PromotedCandidateConfirmationRequest request,
        CancellationToken cancellationToken)
    {
        if (!await dbContext.CourseEnrollments.AnyAsync(x =>
                x.StudentId == studentId &&
                x.CourseSelectionOfferingId == request.OfferingId &&
                x.Status == CourseEnrollmentStatus.Waitlisted, cancellationToken))
        {
            throw new ProblemException(StatusCodes.Status404NotFound, "没有该教学班的候补记录。");
        }

        var mutation = request.Accept
            ? new StudentCourseSelectionMutationRequest([request.OfferingId], null)
            : new StudentCourseSelectionMutationRequest(null, [request.OfferingId]);
        var outcome = (await studentCourseSelectionService.ApplyAsync(studentId, mutation, cancellationToken)).Items[0];
        if (outcome.Message is not null || outcome.Status == CourseEnrollmentStatus.Waitlisted)
        {
            throw new ProblemException(StatusCodes.Status409Conflict, outcome.Message ?? "候补尚未递补到名额。");
        }

        return new PromotedCandidateConfirmationResultDto(request.OfferingId, outcome.Status!.Value);
    }

    /// <summary>
    /// Finishes the student's selection in every round of the student's grade that is open now;
    /// 409 when there is none left to finish.
    /// </summary>
    private async Task<StudentCourseSelectionMutationResultDto> FinishStudentCourseSelectionAsync(
        Guid studentId,
        CancellationToken cancellationToken)
    {
        var grade = await dbContext.Students.Where(x => x.Id == studentId).Select(x => x.AdministrativeClass.Grade).FirstAsync(cancellationToken);
        var rounds = await dbContext.CourseSelectionRounds
            .AsNoTracking()
            .Where(x =>
                x.EligibleGrades.Any(item => item.Grade == grade) &&
                !dbContext.CourseSelectionCompletions.Any(item => item.CourseSelectionRoundId == x.Id && item.StudentId == studentId))
            .ToListAsync(cancellationToken);
        var completions = rounds
            .Where(x => CourseSelectionRules.IsSelectionOpen(x, clock.UtcNow))
            .Select(x => new CourseSelectionCompletion { CourseSelectionRoundId = x.Id, StudentId = studentId })
            .ToList();
        if (completions.Count == 0)
        {
            throw new ProblemException(StatusCodes.Status409Conflict, "当前没有可以完成的选课批次。");
        }

        dbContext.CourseSelectionCompletions.AddRange(completions);
        await dbContext.SaveChangesAsync(cancellationToken);
        return new StudentCourseSelectionMutationResultDto([], completions[0].CreatedAt);
    }

    /// <summary>
    /// Selects, for each requested course of the student's curriculum plan, the course's first
    /// offering the student may select in the term (by task number). 404 when the student's major
    /// and grade have no plan.
    /// </summary>
    private async Task<CourseSchemeImportAppliedResultDto> ApplyStudentCourseSchemeImportAsync(
        Guid studentId,
        CourseSchemeImportAppliedRequest request,
        CancellationToken cancellationToken)
    {
        var administrativeClass = await dbContext.Students.Where(x => x.Id == studentId).Select(x => x.AdministrativeClass).FirstAsync(cancellationToken);
        var plan = await dbContext.CurriculumPlans
            .ForClass(administrativeClass)
            .Select(x => new { x.Id, CourseIds = x.Modules.SelectMany(module => module.Courses).Select(course => course.CourseId).ToList() })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new ProblemException(StatusCodes.Status404NotFound, "该学生的专业和年级没有培养方案。");
        var offerings = await LoadAvailableCourseOfferingsForStudentAsync(studentId, request.AcademicTermId, cancellationToken);
        var items = new List<CourseSchemeImportItemDto>();
        foreach (var courseId in (request.CourseIds ?? []).Distinct())
        {
            var offering = offerings.FirstOrDefault(x => x.CourseId == courseId);
            if (!plan.CourseIds.Contains(courseId) || offering is null)
            {
                var reason = plan.CourseIds.Contains(courseId) ? "本学期没有可选的教学班。" : "该课程不在培养方案中。";
                items.Add(new CourseSchemeImportItemDto(courseId, null, null, reason));
                continue;
            }

            var outcome = (await studentCourseSelectionService.ApplyAsync(
                studentId, new StudentCourseSelectionMutationRequest([offering.Id], null), cancellationToken)).Items[0];
            items.Add(new CourseSchemeImportItemDto(courseId, offering.Id, outcome.Status, outcome.Message));
        }

        return new CourseSchemeImportAppliedResultDto(plan.Id, items);
    }
}
