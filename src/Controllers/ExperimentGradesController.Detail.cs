/*
 * Builds the detail view of one experiment grade sheet for a GET by id. It reads the sheet's
 * header, project, teaching task, course and grading items in one projection from ScopedSheets. It
 * then pages through the sheet's student records, optionally filtered by a keyword. Finally it
 * adds CanEdit, CanReview and CanPublish flags, each derived from the sheet's status plus a role
 * or scope check.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExperimentGradesController : ControllerBase
{
    [HttpGet("{id:guid}")]
    public async Task<ActionResult> GetDetail(Guid id,
        string? studentKeyword, int recordPage, int recordPageSize, CancellationToken cancellationToken)
    {
        // A missing or zero page arrives as 0 and becomes 1, so the Skip below is never negative.
        recordPage = Math.Max(1, recordPage);
        // Page size is forced into 10..100, so 0 becomes 10 and 500 becomes 100.
        recordPageSize = Math.Clamp(recordPageSize, 10, 100);
        // A blank keyword counts as no filter. Trimming stops stray spaces from defeating the
        // Contains match.
        studentKeyword = string.IsNullOrWhiteSpace(studentKeyword) ? null : studentKeyword.Trim();
        var sheet = await ScopedSheets().AsNoTracking().Where(x => x.Id == id)
            .Select(x => new
            {
                x.Id,
                x.ExperimentProjectId,
                ProjectCode = x.ExperimentProject.Code,
                ProjectName = x.ExperimentProject.Name,
                x.ExperimentProject.ArrangementMode,
                x.ExperimentProject.TeachingTaskId,
                TaskNumber = x.ExperimentProject.TeachingTask.TaskNumber,
                TaskName = x.ExperimentProject.TeachingTask.Name,
                AcademicTermId = x.ExperimentProject.TeachingTask.AcademicTermId,
                TermName = x.ExperimentProject.TeachingTask.AcademicTerm.Name,
                CourseCollegeId = x.ExperimentProject.TeachingTask.Course.CollegeId,
                CourseCollegeName = x.ExperimentProject.TeachingTask.Course.College.Name,
                CourseCode = x.ExperimentProject.TeachingTask.Course.Code,
                CourseName = x.ExperimentProject.TeachingTask.Course.Name,
                TeacherNames = x.ExperimentProject.TeachingTask.Teachers.OrderByDescending(item => item.IsPrimary).Select(item => item.Teacher.Name),
                x.ContributionWeight, x.PassScore,
                Items = x.Items.OrderBy(item => item.DisplayOrder).Select(item => new { item.Id, item.Name, item.Kind, item.Weight }),
                x.Status, ReviewComment = x.ReturnReason, x.SubmittedAt, x.ReviewedAt, x.PublishedAt, x.CreatedAt, x.UpdatedAt
            }).FirstOrDefaultAsync(cancellationToken);
        // Records are only queried after this check passes.
        if (sheet == null) return NotFound();
        // This query reads db directly, so it depends on the id having passed the ScopedSheets
        // lookup above.
        var recordScope = db.ExperimentGradeRecords.AsNoTracking().Where(x => x.ExperimentGradeSheetId == id);
        // The keyword matches any substring of student number, student name or administrative
        // class name.
        if (studentKeyword != null) recordScope = recordScope.Where(x => x.Student.StudentNumber.Contains(studentKeyword) || x.Student.Name.Contains(studentKeyword) || x.Student.AdministrativeClass.Name.Contains(studentKeyword));
        // The count uses the filtered query before paging, so RecordTotal is the number of
        // matches, not the page length.
        var total = await recordScope.CountAsync(cancellationToken);
        // Ordering by student number keeps pages stable between requests. For example, page 3 with
        // size 20 skips 40 rows and takes the next 20.
        var rows = await recordScope.OrderBy(x => x.Student.StudentNumber).Skip((recordPage - 1) * recordPageSize).Take(recordPageSize)
            .Select(x => new
            {
                x.Id, x.StudentId, x.Student.StudentNumber, x.Student.Name, ClassName = x.Student.AdministrativeClass.Name,
                x.ExperimentSessionId,
                Session = x.ExperimentSession == null ? null : new { x.ExperimentSession.SessionDate, x.ExperimentSession.StartPeriod, x.ExperimentSession.PeriodCount, ClassroomName = x.ExperimentSession.Classroom.Name },
                x.ParticipationStatus, x.TotalScore, x.IsPassed, x.SafetyViolation,
                x.AttemptNumber, x.SubmissionReference, x.SubmittedAt, x.IsLate, x.TeacherComment,
                ItemScores = x.ItemScores.OrderBy(score => score.ExperimentGradeItem.DisplayOrder).Select(score => new { score.ExperimentGradeItemId, score.ExperimentGradeItem.Name, score.Score, score.Comment }),
                x.UpdatedAt
            }).ToListAsync(cancellationToken);
        // The task and its teachers are loaded only to feed CanEdit. SingleAsync throws rather
        // than returning null if the task row is absent.
        var teachingTask = await db.TeachingTasks.AsNoTracking()
            .Include(x => x.Teachers).ThenInclude(x => x.Teacher)
            .SingleAsync(x => x.Id == sheet.TeachingTaskId, cancellationToken);
        // Reviewing is offered only while the sheet is Submitted and the caller passes the college
        // check for the course's college.
        var canReview = CanReviewCollege(sheet.CourseCollegeId) && sheet.Status == ExperimentGradeSheetStatus.Submitted;
        // CourseCollegeId is left out of the response because it is used only for the permission
        // check.
        var item = new { sheet.Id, sheet.ExperimentProjectId, sheet.ProjectCode, sheet.ProjectName, sheet.ArrangementMode, sheet.TeachingTaskId, sheet.TaskNumber, sheet.TaskName, sheet.AcademicTermId, sheet.TermName, sheet.CourseCollegeName, sheet.CourseCode, sheet.CourseName, sheet.TeacherNames, sheet.ContributionWeight, sheet.PassScore, sheet.Items, sheet.Status, sheet.ReviewComment, sheet.SubmittedAt, sheet.ReviewedAt, sheet.PublishedAt, RecordTotal = total, RecordPage = recordPage, RecordPageSize = recordPageSize, Records = rows, sheet.CreatedAt, sheet.UpdatedAt };
        // Editing is allowed only in Draft or Returned, and publishing only once the sheet is
        // Approved.
        return Ok(new { Item = item, CanEdit = CanEdit(teachingTask) && sheet.Status is ExperimentGradeSheetStatus.Draft or ExperimentGradeSheetStatus.Returned, CanReview = canReview, CanPublish = IsPublisher() && sheet.Status == ExperimentGradeSheetStatus.Approved });
    }
}
