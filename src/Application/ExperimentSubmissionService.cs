/*
 * Handles a student's experiment declaration inside a retriable transaction. The student row is
 * found first, outside the transaction. Inside, the project row is locked with FOR UPDATE, so
 * concurrent submissions for the same project run one after another; this stops the per-project
 * count behind the serial number from handing two declarations the same number. The checks run in
 * a fixed order, and the first failure throws and leaves the transaction without saving.
 */
using System.Text.Json;
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Application;

/// <summary>
/// A student's experiment declaration, in one transaction that holds the project's row: the
/// project must be in the student's catalogue; then the duplicate checks (the same project, then
/// another project of the same course, either not rejected), the form score inside the rule's
/// range, the project's task on the student's course card (roster), a serial number counted per
/// project, and a snapshot of the project as it stands. Refusals are ProblemException (400/404/409).
/// </summary>
public sealed class ExperimentSubmissionService(AppDbContext db, ICurrentCampus campus)
{
    public async Task<ExperimentRuleDto> GetRuleAsync(CancellationToken cancellationToken)
    {
        // When there is no rule row, a default ExperimentRule supplies the range.
        var rule = await db.ExperimentRules.AsNoTracking().FirstOrDefaultAsync(cancellationToken) ?? new ExperimentRule();
        return new(rule.FormScoreMin, rule.FormScoreMax);
    }

    public async Task<ExperimentRequestDetailDto> SubmitAsync(Guid? userId, SubmitExperimentDto dto, CancellationToken cancellationToken)
    {
        var student = await db.Students.AsNoTracking().FirstOrDefaultAsync(x => x.UserId == userId, cancellationToken)
            ?? throw new ProblemException(StatusCodes.Status409Conflict, "当前账号未关联有效学生档案。");
        var campusId = await campus.GetCampusIdAsync(cancellationToken);
        var id = await db.ExecuteInRetriableTransactionAsync(async transaction =>
        {
            // Locks the project row until commit; an unknown id locks nothing, and the catalogue
            // lookup below then reports a 404.
            await db.Database.ExecuteSqlAsync(
                $"""SELECT 1 FROM "ExperimentProjects" WHERE "Id" = {dto.ExperimentProjectId} FOR UPDATE""", cancellationToken);
            var project = await ExperimentDeclarationQueries.Catalog(db, campusId).AsNoTracking()
                .Include(x => x.TeachingTask.Course).Include(x => x.TeachingTask.AcademicTerm)
                .FirstOrDefaultAsync(x => x.Id == dto.ExperimentProjectId, cancellationToken)
                ?? throw new ProblemException(StatusCodes.Status404NotFound, "实验项目不存在或未发布。");
            // Rejected declarations are ignored by both duplicate checks, so a student may declare
            // again after a rejection.
            var declared = db.ExperimentDeclarations.Where(x => x.StudentId == student.Id && x.Status != ApprovalStatus.Rejected);
            if (await declared.AnyAsync(x => x.ExperimentProjectId == project.Id, cancellationToken))
            {
                throw new ProblemException(StatusCodes.Status409Conflict, "已申报过该实验项目。");
            }

            // This second check also blocks declaring a different project of the same course.
            if (await declared.AnyAsync(x => x.ExperimentProject.TeachingTask.CourseId == project.TeachingTask.CourseId, cancellationToken))
            {
                throw new ProblemException(StatusCodes.Status409Conflict, "同一课程已有实验申报。");
            }

            var rule = await GetRuleAsync(cancellationToken);
            // Both ends are inclusive: if the rule were 60 to 100, then 60 and 100 would pass and
            // 101 would be refused.
            if (dto.FormScore < rule.FormScoreMin || dto.FormScore > rule.FormScoreMax)
            {
                throw new ProblemException(StatusCodes.Status400BadRequest, $"形式分须在 {rule.FormScoreMin} 与 {rule.FormScoreMax} 之间。");
            }

            if (!await TeachingTaskRosterQuery.TaskIdsForStudent(db, student.Id).ContainsAsync(project.TeachingTaskId, cancellationToken))
            {
                throw new ProblemException(StatusCodes.Status409Conflict, "该实验的课程不在本人的课程卡中。");
            }

            if (dto.ExperimentTypeId is { } typeId && !await db.ExperimentTypes.AnyAsync(x => x.Id == typeId && x.IsEnabled, cancellationToken))
            {
                throw new ProblemException(StatusCodes.Status400BadRequest, "实验类型不存在。");
            }

            // Counts every declaration of the project, rejected ones included. For example, three
            // existing declarations make this the fourth, with serial EXP-{code}-0004.
            var number = await db.ExperimentDeclarations.CountAsync(x => x.ExperimentProjectId == project.Id, cancellationToken) + 1;
            var task = project.TeachingTask;
            var declaration = new ExperimentDeclaration
            {
                SerialNumber = $"EXP-{project.Code}-{number:D4}",
                StudentId = student.Id,
                ExperimentProjectId = project.Id,
                ExperimentTypeId = dto.ExperimentTypeId,
                Category = task.Course.Nature is CourseNature.MajorElective or CourseNature.GeneralElective
                    ? CurriculumCourseType.Elective
                    : CurriculumCourseType.Required,
                FormScore = dto.FormScore,
                Snapshot = JsonSerializer.Serialize(new
                {
                    project.Code, project.Name, project.ArrangementMode, project.Description, project.Requirements,
                    project.StartDate, project.EndDate, task.TaskNumber, TermName = task.AcademicTerm.Name,
                    CourseCode = task.Course.Code, CourseName = task.Course.Name
                }),
                Status = ApprovalStatus.Submitted
            };
            db.ExperimentDeclarations.Add(declaration);
            await db.SaveChangesAsync(cancellationToken);
            // The commit happens inside the delegate, right after the save.
            await transaction.CommitAsync(cancellationToken);
            return declaration.Id;
        }, cancellationToken);
        // Rereads after the transaction through the full declaration query to build the returned
        // detail.
        return ExperimentDeclarationQueries.ToDetail(
            await ExperimentDeclarationQueries.Declarations(db).FirstAsync(x => x.Id == id, cancellationToken));
    }
}
