/*
 * Serves three actions on one grade sheet. Each loads the sheet through AccessibleSheets together
 * with its items, records and teaching task, and returns Forbid unless CanEditScores allows the
 * task. Importing copies aggregated experiment scores into one chosen item for every record.
 * Submitting recalculates all records and marks the sheet submitted. The template action exports
 * the current scores to an Excel workbook. Importing and submitting accept only Draft or Returned
 * sheets and save through the shared db context.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Jiaowu.Api.Infrastructure;
using Jiaowu.Api.Infrastructure.Grades;
using Jiaowu.Api.Infrastructure.Excel;

namespace Jiaowu.Api.Controllers;

public sealed partial class GradesController
{
    [HttpPost("sheets/{id:guid}/import-experiment-scores")]
    [Authorize(Roles = "SuperAdmin,AcademicAdmin,CollegeAdmin,Counselor,Teacher")]
    public async Task<ActionResult> ImportExperimentScores(Guid id, ImportExperimentScoresRequest request, CancellationToken cancellationToken)
    {
        var sheet = await AccessibleSheets().Include(x => x.Items).Include(x => x.Records).ThenInclude(x => x.ItemScores).Include(x => x.TeachingTask).ThenInclude(x => x.Teachers).ThenInclude(x => x.Teacher).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet is null) return NotFound();
        if (!CanEditScores(sheet.TeachingTask)) return Forbid();
        // Once a sheet is past Draft or Returned, its scores are fixed, so the import is rejected
        // before anything is changed.
        if (sheet.Status is not (GradeSheetStatus.Draft or GradeSheetStatus.Returned)) return ConflictProblem("成绩单提交后不能导入实验成绩。");

        var targetItem = sheet.Items.FirstOrDefault(x => x.Id == request.GradeItemId);
        if (targetItem is null) return ValidationProblem("请选择当前成绩单中的有效分项。");

        var studentIds = sheet.Records.Select(x => x.StudentId).ToArray();
        var aggregate = await ExperimentGradeAggregationService.CalculateAsync(db, sheet.TeachingTaskId, studentIds, cancellationToken);
        // With no published projects there is nothing to copy, so the request stops here and every
        // existing item score stays unchanged.
        if (aggregate.PublishedProjectCount == 0) return ConflictProblem("该教学任务尚无已发布的实验项目成绩，无法导入。");

        var imported = 0;
        var missing = 0;
        foreach (var record in sheet.Records)
        {
            // Every record must already hold an ItemScore for each item on the sheet, because
            // First throws when none matches.
            var itemScore = record.ItemScores.First(x => x.GradeItemId == targetItem.Id);
            // The same record student ids were passed to the aggregation, so each one is looked up
            // as a key. A null result still overwrites any earlier score. For example, 30 records
            // with 27 aggregated scores give imported 27 and missing 3.
            itemScore.Score = aggregate.Scores[record.StudentId];
            if (itemScore.Score.HasValue) imported++;
            else missing++;
            // Recalculating right after the item changes keeps each record's derived totals in
            // step with the new score.
            Recalculate(sheet, record);
        }

        targetItem.SourceType = GradeItemSourceType.ExperimentSummary;
        targetItem.SourceSnapshotAt = DateTime.UtcNow;
        // One save commits all record scores and the item's source metadata together.
        await db.SaveChangesAsync(cancellationToken);
        return Ok(new
        {
            projectCount = aggregate.PublishedProjectCount,
            projects = aggregate.Projects,
            imported,
            missing,
            snapshotAt = targetItem.SourceSnapshotAt
        });
    }

    [HttpPost("sheets/{id:guid}/submit")]
    [Authorize(Roles = "SuperAdmin,AcademicAdmin,CollegeAdmin,Counselor,Teacher")]
    public async Task<ActionResult> Submit(Guid id, CancellationToken cancellationToken)
    {
        var sheet = await AccessibleSheets()
            .Include(x => x.Items)
            .Include(x => x.Records)
                .ThenInclude(x => x.ItemScores)
            .Include(x => x.TeachingTask)
                .ThenInclude(x => x.Teachers)
                    .ThenInclude(x => x.Teacher)
            .Include(x => x.TeachingTask.Course)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet is null) return NotFound();
        if (!CanEditScores(sheet.TeachingTask)) return Forbid();
        if (sheet.Status is not (GradeSheetStatus.Draft or GradeSheetStatus.Returned)) return ConflictProblem("只有草稿或已退回成绩单可以提交。");
        if (sheet.Records.Count == 0) return ConflictProblem("成绩单没有学生记录。");

        // Totals are recomputed from the current item scores, so the check below does not rely on
        // stale stored values.
        foreach (var record in sheet.Records) Recalculate(sheet, record);
        // Only students whose exam status is Normal must have a total. Absent, deferred or exempt
        // records may be submitted without one.
        if (sheet.Records.Any(x =>
                x.ExamStatus == GradeExamStatus.Normal
                && !x.TotalScore.HasValue))
            return ConflictProblem("仍有学生缺少必填成绩分项，请补充后再提交。");

        sheet.Status = GradeSheetStatus.Submitted;
        sheet.SubmittedAt = DateTime.UtcNow;
        // Any comment left when the sheet was returned is cleared on resubmission.
        sheet.ReviewComment = null;
        // The status is saved before the notification, so the sheet stays submitted even if
        // sending fails.
        await db.SaveChangesAsync(cancellationToken);
        var courseName = sheet.TeachingTask.Course.Name;
        var courseCollegeId = sheet.TeachingTask.Course.CollegeId;
        await NotificationService.SendToRoleAsync(db, "CollegeAdmin", "成绩单待审核", $"《{courseName}》成绩已提交，请及时审核。", courseCollegeId, "/grades", cancellationToken, NotificationCategory.Grade);
        return NoContent();
    }

    [HttpGet("sheets/{id:guid}/template")]
    [Authorize(Roles = "SuperAdmin,AcademicAdmin,CollegeAdmin,Counselor,Teacher")]
    public async Task<IActionResult> DownloadTemplate(Guid id, CancellationToken cancellationToken)
    {
        // The filtered includes order items by SortOrder and records by student number, which
        // fixes both the column order and the row order of the export.
        var sheet = await AccessibleSheets()
            .Include(x => x.Items.OrderBy(i => i.SortOrder))
            .Include(x => x.Records.OrderBy(r => r.Student.StudentNumber))
                .ThenInclude(x => x.Student)
                    .ThenInclude(x => x.AdministrativeClass)
            .Include(x => x.Records).ThenInclude(x => x.ItemScores)
            .Include(x => x.TeachingTask)
            .ThenInclude(x => x.Teachers)
                .ThenInclude(x => x.Teacher)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (sheet is null) return NotFound();
        if (!CanEditScores(sheet.TeachingTask)) return Forbid();

        var itemNames = sheet.Items.Select(i => i.Name).ToList();
        // The headers are four fixed columns, one column per item, then three trailing columns.
        // For example, two items give nine columns, and each row below follows the same order.
        var headers = new List<string> { "学号", "姓名", "班级", "平时成绩" };
        headers.AddRange(itemNames);
        headers.AddRange(["期末成绩", "考试状态", "备注"]);

        var rows = sheet.Records.Select(record =>
        {
            var row = new List<object?>
            {
                record.Student.StudentNumber,
                record.Student.Name,
                record.Student.AdministrativeClass.Name,
                record.RegularScore
            };
            foreach (var item in sheet.Items)
            {
                // An item with no stored score adds null, so the row keeps its column alignment.
                var score = record.ItemScores.FirstOrDefault(s => s.GradeItemId == item.Id)?.Score;
                row.Add(score);
            }
            row.Add(record.FinalScore);
            // Any status not listed falls back to the Normal label.
            row.Add(record.ExamStatus switch { GradeExamStatus.Normal => "正常", GradeExamStatus.Absent => "缺考", GradeExamStatus.Deferred => "缓考", GradeExamStatus.Exempt => "免修", _ => "正常" });
            row.Add(record.Notes);
            return (IReadOnlyList<object?>)row;
        }).ToList();

        var notes = new List<string>
        {
            "请勿修改第一行列名；学号、姓名、班级列请勿修改，用于匹配学生。",
            "成绩列填写 0—100 的数值，留空表示暂未录入。",
            "考试状态填写：正常、缺考、缓考 或 免修，留空默认为正常。",
            $"本成绩单共 {sheet.Items.Count} 个分项：{string.Join("、", itemNames)}。",
            "导入后会自动重新计算总评成绩和绩点。"
        };

        var excel = ExcelWorkbookHelper.Create("成绩导入", headers, rows, notes);
        return File(excel, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"成绩导入模板-{sheet.TeachingTask.Name}.xlsx");
    }
}
