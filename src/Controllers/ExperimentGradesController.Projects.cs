/*
 * Lists the published or closed experiment projects in the caller's scope, with optional term and
 * grade-sheet-status filters. It returns a read-only projection of term, course, teachers and
 * grade-sheet progress counts.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExperimentGradesController : ControllerBase
{
    [HttpGet("projects")]
    public async Task<ActionResult> Projects(
        [FromQuery] Guid? academicTermId,
        [FromQuery] ExperimentGradeSheetStatus? status,
        CancellationToken cancellationToken)
    {
        // AsNoTracking fits because the results are only projected, never saved. Projects in any
        // other status are excluded before the optional filters apply.
        var query = ScopedProjects()
            .AsNoTracking()
            .Where(x => x.Status == ExperimentProjectStatus.Published || x.Status == ExperimentProjectStatus.Closed);
        if (academicTermId.HasValue) query = query.Where(x => x.TeachingTask.AcademicTermId == academicTermId);
        // Filtering by status drops projects with no grade sheet, so those appear only when no
        // status is given.
        if (status.HasValue) query = query.Where(x => x.GradeSheet != null && x.GradeSheet.Status == status.Value);

        // Sorts newest term first, then by task number and code. Sheet is null when no grade sheet
        // exists. Records with a null IsPassed are left out of PassedCount. For example, 30
        // records with 25 not pending, 20 scored and 18 passed give 30, 25, 20 and 18.
        var items = await query
            .OrderByDescending(x => x.TeachingTask.AcademicTerm.StartDate)
            .ThenBy(x => x.TeachingTask.TaskNumber)
            .ThenBy(x => x.Code)
            .Select(x => new
            {
                x.Id,
                x.Code,
                x.Name,
                x.ArrangementMode,
                ProjectStatus = x.Status,
                x.TeachingTaskId,
                x.TeachingTask.TaskNumber,
                TaskName = x.TeachingTask.Name,
                x.TeachingTask.AcademicTermId,
                TermName = x.TeachingTask.AcademicTerm.Name,
                CourseCode = x.TeachingTask.Course.Code,
                CourseName = x.TeachingTask.Course.Name,
                CollegeName = x.TeachingTask.Course.College.Name,
                TeacherNames = x.TeachingTask.Teachers.OrderByDescending(item => item.IsPrimary).Select(item => item.Teacher.Name),
                Sheet = x.GradeSheet == null ? null : new
                {
                    x.GradeSheet.Id,
                    x.GradeSheet.Status,
                    x.GradeSheet.ContributionWeight,
                    x.GradeSheet.PassScore,
                    ItemCount = x.GradeSheet.Items.Count,
                    StudentCount = x.GradeSheet.Records.Count,
                    CompletedCount = x.GradeSheet.Records.Count(record => record.ParticipationStatus != ExperimentParticipationStatus.Pending),
                    ScoredCount = x.GradeSheet.Records.Count(record => record.TotalScore != null),
                    PassedCount = x.GradeSheet.Records.Count(record => record.IsPassed == true),
                    x.GradeSheet.SubmittedAt,
                    x.GradeSheet.ReviewedAt,
                    x.GradeSheet.PublishedAt
                }
            })
            .ToListAsync(cancellationToken);
        // When nothing matches, the response is still 200 with an empty list.
        return Ok(items);
    }
}
