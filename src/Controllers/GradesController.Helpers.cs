using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

public sealed partial class GradesController
{
    /// <summary>
    /// Grade sheets are worked on by staff: a student's roster gives no access to classmates' scores.
    /// </summary>
    private IQueryable<TeachingTask> AccessibleTasks() => TeachingTaskScope.Accessible(db, current.Current, withRoster: false);

    private IQueryable<GradeSheet> AccessibleSheets() =>
        db.GradeSheets.Where(x => AccessibleTasks().Select(t => t.Id).Contains(x.TeachingTaskId));

    /// <summary>
    /// The school-level admins publish; they and the college admins review.
    /// </summary>
    private bool IsPublisher() => AppRoles.Admin.Split(',').Any(current.Current.IsInRole);

    private bool IsReviewer() => IsPublisher() || current.Current.IsInRole(nameof(CampusRole.CollegeAdmin));

    /// <summary>
    /// The task's own teachers and the school-level admins fill in its scores. The task's Teachers
    /// must be loaded with their Teacher.
    /// </summary>
    private bool CanEditScores(TeachingTask task) =>
        IsPublisher() || task.Teachers.Any(x => x.Teacher.UserId == current.Current.UserId);

    /// <summary>
    /// A normal or make-up record is totalled once every part with a weight has a score: regular,
    /// final and item scores times their weights, over 100, to one place. Absent, deferred and
    /// exempt records get no total. The grade point is 0 below 60, else (total − 50) / 10, at most 4.
    /// </summary>
    private static void Recalculate(GradeSheet sheet, GradeRecord record)
    {
        List<(decimal? Score, decimal Weight)> parts =
        [
            (record.RegularScore, sheet.RegularWeight),
            (record.FinalScore, sheet.FinalWeight),
            .. sheet.Items.Select(x => (record.ItemScores.FirstOrDefault(s => s.GradeItemId == x.Id)?.Score, x.Weight))
        ];
        record.TotalScore = record.ExamStatus is GradeExamStatus.Normal or GradeExamStatus.Makeup && parts.All(x => x.Weight == 0 || x.Score.HasValue)
            ? Math.Round(parts.Sum(x => (x.Score ?? 0) * x.Weight) / 100, 1)
            : null;
        record.GradePoint = record.TotalScore is not { } total ? null : total < 60 ? 0 : Math.Min(4, Math.Round((total - 50) / 10, 1));
    }

    private ActionResult ConflictProblem(string detail) =>
        Conflict(new ProblemDetails { Title = "无法处理成绩单", Detail = detail, Status = StatusCodes.Status409Conflict });
}
