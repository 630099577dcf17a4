using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

/// <summary>
/// A teacher's review of declarations: the pending ones of the tasks the teacher teaches, the
/// review form of a student's declaration for a course (the newest, or the one with the given id),
/// and the review itself, which writes its result, score and comment back to the declaration once.
/// </summary>
public sealed class ExperimentApprovalService(AppDbContext db)
{
    public Task<PageResult<ExperimentRequestListItemDto>> GetPendingAsync(
        Guid? userId, string? classNo, int? experimentCategory, int page, int pageSize, CancellationToken cancellationToken)
    {
        var query = ExperimentDeclarationQueries.Declarations(db).Where(x =>
            x.Status == ApprovalStatus.Submitted && x.ExperimentProject.TeachingTask.Teachers.Any(item => item.Teacher.UserId == userId));
        if (!string.IsNullOrWhiteSpace(classNo)) query = query.Where(x => x.Student.AdministrativeClass.Code == classNo);
        if (experimentCategory.HasValue) query = query.Where(x => x.Category == (ExperimentCategory)experimentCategory.Value);
        return ExperimentDeclarationQueries.PageAsync(query, page, pageSize, cancellationToken);
    }

    public async Task<TeacherReviewDetailDto> GetTeacherReviewAsync(
        Guid? id, string studentNumber, string courseNo, CancellationToken cancellationToken) =>
        ToReview(await FindAsync(ExperimentDeclarationQueries.Declarations(db), id, studentNumber, courseNo, cancellationToken));

    public async Task<TeacherReviewDetailDto> ReviewAsync(
        Guid? userId, string studentNumber, string courseNo, ReviewExperimentDto dto, CancellationToken cancellationToken)
    {
        var query = ExperimentDeclarationQueries.Declarations(db).AsTracking()
            .Include(x => x.ExperimentProject.TeachingTask.Teachers).ThenInclude(x => x.Teacher);
        var declaration = await FindAsync(query, dto.Id, studentNumber, courseNo, cancellationToken);
        if (!declaration.ExperimentProject.TeachingTask.Teachers.Any(x => x.Teacher.UserId == userId))
        {
            throw new ProblemException(StatusCodes.Status409Conflict, "该学生的实验不由本人批阅。");
        }

        if (declaration.Status != ApprovalStatus.Submitted)
        {
            throw new ProblemException(StatusCodes.Status409Conflict, "该申报已批阅。");
        }

        if (dto.Result is not (ApprovalStatus.Approved or ApprovalStatus.Rejected))
        {
            throw new ProblemException(StatusCodes.Status400BadRequest, "批阅结果须为通过或驳回。");
        }

        declaration.Score = dto.Score ?? declaration.FormScore;
        declaration.Status = dto.Result;
        declaration.ReviewComment = dto.Comment;
        declaration.ReviewedBy = userId;
        declaration.ReviewedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return ToReview(declaration);
    }

    private static async Task<ExperimentDeclaration> FindAsync(
        IQueryable<ExperimentDeclaration> query, Guid? id, string studentNumber, string courseNo, CancellationToken cancellationToken) =>
        await query
            .Where(x => x.Student.StudentNumber == studentNumber && x.ExperimentProject.TeachingTask.Course.Code == courseNo)
            .Where(x => id == null || x.Id == id)
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken)
        ?? throw new ProblemException(StatusCodes.Status404NotFound, "没有该学生该课程的实验申报。");

    private static TeacherReviewDetailDto ToReview(ExperimentDeclaration x) =>
        new(ExperimentDeclarationQueries.ToDetail(x), x.FormScore, x.Score ?? x.FormScore);
}
