/*
 * Serves the reviewer side of experiment declarations: listing the submitted ones, showing one for
 * review and recording the verdict. Reads are limited to declarations whose project is among the
 * campus user's managed projects. The review reloads the declaration tracked, then checks that it
 * is in scope, that it is still Submitted and that the result is Approved or Rejected. It then
 * writes score, status, comment, reviewer and time in one save.
 */
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

/// <summary>
/// The review of declarations by their teachers and the school-level admins: the pending ones of
/// the projects in the reviewer's scope (a teacher's own tasks), the review form of a student's
/// declaration for a course in that scope (the newest, or the one with the given id), and the
/// review itself, which writes its result, score and comment back to the declaration once.
/// </summary>
public sealed class ExperimentApprovalService(AppDbContext db, ICurrentCampus campus)
{
    public Task<PageResult<ExperimentRequestListItemDto>> GetPendingAsync(
        Guid? userId, string? classNo, int? experimentCategory, int page, int pageSize, CancellationToken cancellationToken)
    {
        // Only Submitted declarations count as pending, and the scope comes from the managed
        // projects of the campus user.
        var query = ScopedDeclarations().Where(x => x.Status == ApprovalStatus.Submitted);
        if (!string.IsNullOrWhiteSpace(classNo)) query = query.Where(x => x.Student.AdministrativeClass.Code == classNo);
        // The integer category is cast straight to CurriculumCourseType, so callers must send that
        // enum's numeric values.
        if (experimentCategory.HasValue) query = query.Where(x => x.Category == (CurriculumCourseType)experimentCategory.Value);
        return ExperimentDeclarationQueries.PageAsync(query, page, pageSize, cancellationToken);
    }

    public async Task<TeacherReviewDetailDto> GetTeacherReviewAsync(
        Guid? id, string studentNumber, string courseNo, CancellationToken cancellationToken) =>
        ToReview(await FindAsync(ScopedDeclarations(), id, studentNumber, courseNo, cancellationToken));

    public async Task<TeacherReviewDetailDto> ReviewAsync(
        Guid? userId, string studentNumber, string courseNo, ReviewExperimentDto dto, CancellationToken cancellationToken)
    {
        // The declaration is loaded from all declarations rather than the scoped query. An
        // out-of-scope declaration is therefore found first and then refused with a 409 by the
        // next check, instead of producing a 404.
        var declaration = await FindAsync(ExperimentDeclarationQueries.Declarations(db).AsTracking(), dto.Id, studentNumber, courseNo, cancellationToken);
        if (!await TeachingTaskScope.ManagedProjects(db, campus.User).AnyAsync(x => x.Id == declaration.ExperimentProjectId, cancellationToken))
        {
            throw new ProblemException(StatusCodes.Status409Conflict, "该学生的实验不由本人批阅。");
        }

        if (declaration.Status != ApprovalStatus.Submitted)
        {
            throw new ProblemException(StatusCodes.Status409Conflict, "该申报已批阅。");
        }

        // Only a final verdict is accepted; sending Submitted as the result gives a 400.
        if (dto.Result is not (ApprovalStatus.Approved or ApprovalStatus.Rejected))
        {
            throw new ProblemException(StatusCodes.Status400BadRequest, "批阅结果须为通过或驳回。");
        }

        // When the reviewer gives no score, the student's form score becomes the final score; for
        // example, FormScore 85 with a null Score stores 85.
        declaration.Score = dto.Score ?? declaration.FormScore;
        declaration.Status = dto.Result;
        declaration.ReviewComment = dto.Comment;
        declaration.ReviewedBy = userId;
        declaration.ReviewedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return ToReview(declaration);
    }

    private IQueryable<ExperimentDeclaration> ScopedDeclarations()
    {
        var projectIds = TeachingTaskScope.ManagedProjects(db, campus.User).Select(x => x.Id);
        return ExperimentDeclarationQueries.Declarations(db).Where(x => projectIds.Contains(x.ExperimentProjectId));
    }

    private static async Task<ExperimentDeclaration> FindAsync(
        IQueryable<ExperimentDeclaration> query, Guid? id, string studentNumber, string courseNo, CancellationToken cancellationToken) =>
        await query
            .Where(x => x.Student.StudentNumber == studentNumber && x.ExperimentProject.TeachingTask.Course.Code == courseNo)
            .Where(x => id == null || x.Id == id)
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken)
        ?? throw new ProblemException(StatusCodes.Status404NotFound, "没有该学生该课程的实验申报。");

    /// <summary>
    /// The last value falls back to the form score while no score is set, so an unreviewed
    /// declaration shows its form score as the proposed result.
    /// </summary>
    private static TeacherReviewDetailDto ToReview(ExperimentDeclaration x) =>
        new(ExperimentDeclarationQueries.ToDetail(x), x.FormScore, x.Score ?? x.FormScore);
}
