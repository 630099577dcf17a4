/*
 * Returns a paged list of published or closed teaching tasks. Each row carries its course,
 * teachers, classes and a summary of at most one grade sheet. The term, sheet-status and keyword
 * filters are applied before counting, so the total and the page come from the same query.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Time;
using Jiaowu.Api.Infrastructure.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/grades")]
public sealed partial class GradesController(AppDbContext db, ICurrentUser current, IAppClock clock) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult> List(
        [FromQuery] Guid? academicTermId,
        [FromQuery] GradeSheetStatus? status,
        [FromQuery] string? keyword,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // A page of zero or less becomes 1, which keeps the Skip offset from going negative.
        page = Math.Max(1, page);
        // Page size is forced into 10 to 50, so 5 becomes 10 and 200 becomes 50.
        pageSize = Math.Clamp(pageSize, 10, 50);
        var query = AccessibleTasks().AsNoTracking()
            .Where(x => x.Status == TeachingTaskStatus.Published || x.Status == TeachingTaskStatus.Closed);
        if (academicTermId.HasValue) query = query.Where(x => x.AcademicTermId == academicTermId);
        // Keeps a task only when at least one of its grade sheets has the requested status.
        if (status.HasValue) query = query.Where(x => db.GradeSheets.Any(sheet => sheet.TeachingTaskId == x.Id && sheet.Status == status.Value));
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // Trimming lets a padded keyword such as " math " still match.
            keyword = keyword.Trim();
            query = query.Where(x => x.TaskNumber.Contains(keyword) || x.Name.Contains(keyword) || x.Course.Code.Contains(keyword) || x.Course.Name.Contains(keyword));
        }
        // Counted before Skip and Take, so this is the full filtered total.
        var total = await query.CountAsync(cancellationToken);
        // Rows are ordered by newest term first, then by task number. With page 3 and size 20,
        // rows 41 to 60 are taken.
        var rows = await query.OrderByDescending(x => x.AcademicTerm.StartDate).ThenBy(x => x.TaskNumber)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(x => new
            {
                x.Id, x.TaskNumber, TaskName = x.Name, x.AcademicTermId, TermName = x.AcademicTerm.Name,
                CourseCode = x.Course.Code, CourseName = x.Course.Name, CollegeName = x.Course.College.Name, x.Course.Credits,
                TeacherNames = x.Teachers.OrderByDescending(item => item.IsPrimary).Select(item => item.Teacher.Name),
                ClassNames = x.Classes.Select(item => item.AdministrativeClass.Name),
                Sheet = db.GradeSheets.Where(sheet => sheet.TeachingTaskId == x.Id).Select(sheet => new
                {
                    sheet.Id, sheet.Status, sheet.RegularWeight, sheet.FinalWeight,
                    Items = sheet.Items.OrderBy(item => item.SortOrder).Select(item => new { item.Id, item.Name, item.Weight, item.SourceType, item.SourceSnapshotAt }),
                    StudentCount = sheet.Records.Count,
                    CompletedCount = sheet.Records.Count(record => record.TotalScore != null || record.ExamStatus != GradeExamStatus.Normal),
                    PassedCount = sheet.Records.Count(record => record.TotalScore >= 60),
                    sheet.SubmittedAt, sheet.ReviewedAt, sheet.PublishedAt, sheet.UpdatedAt
                }).FirstOrDefault()
            }).ToListAsync(cancellationToken);
        // A record counts as completed if it has a total score or a non-normal exam status.
        return Ok(new PageResult<object>(rows, total, page, pageSize));
    }
}
