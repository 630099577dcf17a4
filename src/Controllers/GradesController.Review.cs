/*
 * Handles two review-stage transitions of a grade sheet: publishing an approved sheet, and
 * returning a submitted sheet to its teachers with a required comment. Each action loads the sheet
 * with its teaching task and course, then checks in turn that the sheet exists, the caller's role
 * and the current status. It then changes the status and timestamp and notifies the affected users
 * through NotificationService under the Grade category. The file also declares the request records
 * used to create grade sheets and their weighted items.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Identity;
using Jiaowu.Api.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

public sealed partial class GradesController : ControllerBase
{
    [HttpPost("{id:guid}/publish")]
    public async Task<ActionResult> Publish(Guid id, CancellationToken cancellationToken)
    {
        // The sheet is found through AccessibleSheets, so a sheet outside that query gives 404
        // before any role check. Course is loaded because the notification text uses its name.
        var sheet = await AccessibleSheets().Include(x => x.TeachingTask).ThenInclude(x => x!.Course).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet == null) return NotFound();
        if (!IsPublisher()) return Forbid();
        // Only Approved sheets can become Published, so publishing an already published sheet
        // again gives a conflict.
        if (sheet.Status != GradeSheetStatus.Approved) return ConflictProblem("只有审核通过的成绩单可以发布。");
        sheet.Status = GradeSheetStatus.Published;
        sheet.PublishedAt = DateTime.UtcNow;
        // Send to the distinct user ids of the students on this grade sheet.
        var userIds = await db.GradeRecords
            .Where(x => x.GradeSheetId == sheet.Id)
            .Select(x => x.Student.UserId)
            .Where(id => id != null)
            .Select(id => id!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);
        await NotificationService.SendToUserIdsAsync(
            db,
            userIds,
            "成绩已发布",
            $"《{sheet.TeachingTask!.Course!.Name}》成绩已正式发布，请前往成绩单查看。",
            "/grades",
            cancellationToken,
            NotificationCategory.Grade);
        return NoContent();
    }

    [HttpPost("{id:guid}/return")]
    public async Task<ActionResult> Return(Guid id, [FromBody] GradeReviewRequest request, CancellationToken cancellationToken)
    {
        // College is loaded as well, so the conflict message for an out-of-scope reviewer can name
        // the course's college.
        var sheet = await db.GradeSheets.Include(x => x.TeachingTask)
            .ThenInclude(x => x!.Course).ThenInclude(x => x!.College)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet == null) return NotFound();
        if (!IsReviewer()) return Forbid();

        // College-scoped reviewers may only return sheets for courses in their own college.
        var scope = current.Current;
        // A reviewer whose scope is anything other than College skips this check and may return
        // sheets from any college.
        if (scope.Scope == DataScope.College &&
            sheet.TeachingTask!.Course!.CollegeId != scope.RestrictedCollegeId)
            return ConflictProblem($"该课程属于{sheet.TeachingTask!.Course!.College!.Name}，您只能审核本学院课程的成绩单。");

        if (sheet.Status != GradeSheetStatus.Submitted) return ConflictProblem("只有待审核成绩单可以退回。");
        // The status is checked before the comment, so a blank comment on a sheet that is not
        // Submitted reports the status conflict instead.
        if (string.IsNullOrWhiteSpace(request.Comment)) return ValidationProblem("退回时必须填写修改意见。");
        sheet.Status = GradeSheetStatus.Returned;
        sheet.ReviewedAt = DateTime.UtcNow;
        sheet.ReviewComment = request.Comment.Trim();
        // The change is saved before teachers are notified, so the Returned state is already
        // stored if sending notifications throws.
        await db.SaveChangesAsync(cancellationToken);

        // Notify the teacher.
        var teacherUserIds = await db.TeachingTaskTeachers
            .Where(x => x.TeachingTaskId == sheet.TeachingTaskId)
            .Select(x => x.Teacher.UserId)
            .Where(id => id != null)
            .Select(id => id!.Value)
            .ToListAsync(cancellationToken);
        await NotificationService.SendToUserIdsAsync(
            db,
            teacherUserIds,
            "成绩被退回",
            $"《{sheet.TeachingTask!.Course!.Name}》成绩被退回修改：{sheet.ReviewComment}",
            "/grades",
            cancellationToken,
            NotificationCategory.Grade);
        return NoContent();
    }
}

/// <summary>
/// Each weight is range-checked to 0–100 on its own by model validation.
/// </summary>
public sealed record GradeSheetRequest(Guid TeachingTaskId, [Range(typeof(decimal), "0", "100")] decimal RegularWeight, [Range(typeof(decimal), "0", "100")] decimal FinalWeight, IReadOnlyCollection<GradeItemRequest> Items);
/// <summary>
/// Name is capped at 60 characters and Weight is limited to 0–100.
/// </summary>
public sealed record GradeItemRequest([MaxLength(60)] string Name, [Range(typeof(decimal), "0", "100")] decimal Weight);
