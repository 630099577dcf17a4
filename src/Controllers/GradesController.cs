/*
 * Serves one grade sheet by id, together with one page of its student records and flags telling
 * the caller which actions the sheet allows. The sheet header is read first from
 * AccessibleSheets(), so an id outside that query returns 404 before any records are read. Records
 * are filtered by an optional student keyword, counted, then paged in student-number order. The
 * teaching task is then loaded with its teachers for CanEditScores. The flags combine the sheet's
 * status with the caller's role and data scope from current.Current.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class GradesController : ControllerBase
{
    [HttpGet("rosters/{id:guid}")]
    public async Task<ActionResult> Roster(
        Guid id,
        [FromQuery] int recordPage = 1,
        [FromQuery] int recordPageSize = 20,
        [FromQuery(Name = "student_keyword")] string? studentKeyword = null,
        CancellationToken cancellationToken = default)
    {
        // Page numbers of zero or below become page 1.
        recordPage = Math.Max(1, recordPage);
        // Page sizes are clamped, so 5 becomes 10 and 500 becomes 100.
        recordPageSize = Math.Clamp(recordPageSize, 10, 100);
        // A blank or whitespace-only keyword means no filter; any other keyword is trimmed, so "
        // Li " searches for "Li".
        studentKeyword = string.IsNullOrWhiteSpace(studentKeyword) ? null : studentKeyword.Trim();
        // The projection runs in the database. Teacher names list primary teachers first, and
        // grade items follow SortOrder.
        var sheet = await AccessibleSheets()
            .AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new
            {
                x.Id,
                x.TeachingTaskId,
                x.TeachingTask.TaskNumber,
                TaskName = x.TeachingTask.Name,
                x.TeachingTask.AcademicTermId,
                TermName = x.TeachingTask.AcademicTerm.Name,
                CourseCode = x.TeachingTask.Course.Code,
                CourseName = x.TeachingTask.Course.Name,
                CourseCollegeId = x.TeachingTask.Course.CollegeId,
                CourseCollegeName = x.TeachingTask.Course.College.Name,
                Credits = x.TeachingTask.Course.Credits,
                TeacherNames = x.TeachingTask.Teachers.OrderByDescending(item => item.IsPrimary).Select(item => item.Teacher.Name),
                ClassNames = x.TeachingTask.Classes.Select(item => item.AdministrativeClass.Name),
                x.RegularWeight,
                x.FinalWeight,
                Items = x.Items.OrderBy(item => item.SortOrder).Select(item =>
                    new { item.Id, item.Name, item.Weight, item.SourceType, item.SourceSnapshotAt }),
                x.Status,
                x.ReviewComment,
                x.SubmittedAt,
                x.ReviewedAt,
                x.PublishedAt,
                x.CreatedAt,
                x.UpdatedAt
            })
            .FirstOrDefaultAsync(cancellationToken);
        // Null here means no row in AccessibleSheets() has this id.
        if (sheet == null)
        {
            return NotFound();
        }

        // Records are queried by sheet id straight from db.GradeRecords, after the sheet has
        // passed the AccessibleSheets lookup above.
        var recordsQuery = db.GradeRecords
            .AsNoTracking()
            .Where(record => record.GradeSheetId == id);
        if (studentKeyword != null)
        {
            // A record matches if the keyword appears in the student's number, name or
            // administrative class name.
            recordsQuery = recordsQuery.Where(record =>
                record.Student.StudentNumber.Contains(studentKeyword) ||
                record.Student.Name.Contains(studentKeyword) ||
                record.Student.AdministrativeClass!.Name.Contains(studentKeyword));
        }

        // Counting happens before Skip/Take, so recordTotal is the filtered total across all
        // pages, not the size of this page.
        var recordTotal = await recordsQuery.CountAsync(cancellationToken);
        // Ordering by student number keeps pages stable: page 3 with size 20 skips 40 records and
        // returns the 41st to 60th. Item scores follow their grade item's SortOrder, matching
        // sheet.Items.
        var records = await recordsQuery
            .OrderBy(record => record.Student.StudentNumber)
            .Skip((recordPage - 1) * recordPageSize)
            .Take(recordPageSize)
            .Select(record => new
            {
                record.Id,
                record.StudentId,
                record.Student.StudentNumber,
                record.Student.Name,
                ClassName = record.Student.AdministrativeClass!.Name,
                record.RegularScore,
                record.FinalScore,
                ItemScores = record.ItemScores.OrderBy(itemScore => itemScore.GradeItem.SortOrder).Select(itemScore => new
                {
                    itemScore.GradeItemId,
                    itemScore.GradeItem.Name,
                    itemScore.Score
                }),
                record.TotalScore,
                record.GradePoint,
                record.ExamStatus,
                record.Notes,
                record.UpdatedAt
            })
            .ToListAsync(cancellationToken);
        // Teachers and each Teacher are loaded because CanEditScores receives the task entity
        // rather than the projection.
        var task = await db.TeachingTasks
            .AsNoTracking()
            .Include(x => x.Teachers)
            .ThenInclude(x => x.Teacher)
            .SingleAsync(x => x.Id == sheet.TeachingTaskId, cancellationToken);
        var scope = current.Current;
        // Review is offered only to reviewers whose scope is All or whose restricted college is
        // the course's college.
        var collegeReviewScope =
            IsReviewer() &&
            (scope.Scope == DataScope.All || scope.RestrictedCollegeId == sheet.CourseCollegeId);
        // Paging values and records are nested inside sheet. canEdit parses as CanEditScores(task)
        // && (Status is Draft or Returned), and each flag also requires a single matching status.
        return Ok(new
        {
            sheet = new
            {
                sheet.Id,
                sheet.TeachingTaskId,
                sheet.TaskNumber,
                sheet.TaskName,
                sheet.AcademicTermId,
                sheet.TermName,
                sheet.CourseCode,
                sheet.CourseName,
                sheet.CourseCollegeId,
                sheet.CourseCollegeName,
                sheet.Credits,
                sheet.TeacherNames,
                sheet.ClassNames,
                sheet.RegularWeight,
                sheet.FinalWeight,
                sheet.Items,
                sheet.Status,
                sheet.ReviewComment,
                sheet.SubmittedAt,
                sheet.ReviewedAt,
                sheet.PublishedAt,
                recordTotal,
                recordPage,
                recordPageSize,
                records,
                sheet.CreatedAt,
                sheet.UpdatedAt
            },
            canEdit = CanEditScores(task) && sheet.Status is GradeSheetStatus.Draft or GradeSheetStatus.Returned,
            canReview = collegeReviewScope && sheet.Status == GradeSheetStatus.Submitted,
            canPublish = IsPublisher() && sheet.Status == GradeSheetStatus.Approved,
            sheet.CourseCollegeName
        });
    }

}
