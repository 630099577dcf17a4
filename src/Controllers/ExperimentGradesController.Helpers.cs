using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Teaching;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class ExperimentGradesController
{
    private CurrentUserScope CurrentUser => currentUserDataScope.Current;

    private IQueryable<ExperimentProject> ScopedProjects() => TeachingTaskScope.ManagedProjects(db, CurrentUser);

    private IQueryable<ExperimentGradeSheet> ScopedSheets() =>
        db.ExperimentGradeSheets.Where(x => ScopedProjects().Select(p => p.Id).Contains(x.ExperimentProjectId));

    private bool IsPublisher() => Publishers.Split(',').Any(CurrentUser.IsInRole);

    /// <summary>
    /// The task's own teachers and the school-level admins set up and fill in a sheet; a college
    /// admin reviews it. The task's Teachers must be loaded with their Teacher.
    /// </summary>
    private bool CanEdit(TeachingTask task) =>
        IsPublisher() || task.Teachers.Any(x => x.Teacher.UserId == CurrentUser.UserId);

    private bool CanInitialize(TeachingTask task) => CanEdit(task);

    /// <summary>
    /// The school-level admins review every college's sheets, a college admin those of the own college.
    /// </summary>
    private bool CanReviewCollege(Guid collegeId) =>
        IsPublisher() || (CurrentUser.IsInRole(nameof(CampusRole.CollegeAdmin)) && CurrentUser.RestrictedCollegeId == collegeId);

    private bool CanReview(TeachingTask task) => CanReviewCollege(task.Course.CollegeId);

    private sealed record ExperimentParticipant(Guid StudentId, Guid? SessionId);

    /// <summary>
    /// The project's participants are its task's roster, each with the session they booked (none
    /// when they hold no booking).
    /// </summary>
    private Task<List<ExperimentParticipant>> LoadParticipantsAsync(ExperimentProject project, CancellationToken cancellationToken)
    {
        var bookings = db.Set<ExperimentBooking>()
            .Where(x => x.ExperimentProjectId == project.Id && x.Status == ExperimentBookingStatus.Booked);
        return TeachingTaskRosterQuery.Entries(db)
            .Where(x => x.TeachingTaskId == project.TeachingTaskId)
            .Select(x => new ExperimentParticipant(x.StudentId,
                bookings.Where(b => b.StudentId == x.StudentId).Select(b => (Guid?)b.ExperimentSessionId).FirstOrDefault()))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// New items with their ids set, so that item scores can name them before saving; the request's
    /// order is their display order.
    /// </summary>
    private static List<ExperimentGradeItem> BuildItems(IReadOnlyList<ExperimentGradeItemRequest> items) =>
        items.Select((x, index) => new ExperimentGradeItem
        {
            Id = Guid.NewGuid(),
            Name = x.Name.Trim(),
            Kind = x.Kind,
            Weight = x.Weight,
            IsMandatory = x.IsMandatory,
            DisplayOrder = index + 1
        }).ToList();

    /// <summary>
    /// Absent gives 0 and a fail; Pending, Excused and Exempt give no total. A completed or made-up
    /// experiment is totalled once some item and every mandatory item have a score: the sum of
    /// score × weight / 100, an unscored item counting 0 and, after a safety violation, every
    /// Safety item too. A total passes when it reaches PassScore. The abnormal reason names an
    /// absence, a leave, an exemption or a safety violation.
    /// </summary>
    private static void Recalculate(ExperimentGradeSheet sheet, ExperimentGradeRecord record)
    {
        var scores = record.ItemScores.ToDictionary(x => x.ExperimentGradeItemId, x => x.Score);
        var scored = scores.Values.Any(x => x.HasValue)
            && sheet.Items.All(x => !x.IsMandatory || scores.GetValueOrDefault(x.Id).HasValue);
        record.TotalScore = record.ParticipationStatus switch
        {
            ExperimentParticipationStatus.Absent => 0,
            ExperimentParticipationStatus.Completed or ExperimentParticipationStatus.Makeup when scored => Math.Round(sheet.Items.Sum(x =>
                (x.Kind == ExperimentGradeItemKind.Safety && record.SafetyViolation ? 0 : scores.GetValueOrDefault(x.Id) ?? 0) * x.Weight / 100), 2),
            _ => null
        };
        record.IsPassed = record.TotalScore is null ? null : record.TotalScore >= sheet.PassScore;
        record.AbnormalReason = record.ParticipationStatus switch
        {
            ExperimentParticipationStatus.Absent => "缺勤",
            ExperimentParticipationStatus.Excused => "请假",
            ExperimentParticipationStatus.Exempt => "免做",
            _ => record.SafetyViolation ? "安全违规" : null
        };
    }

    private static bool ValidScore(decimal? score) => score is null or (>= 0 and <= 100);

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private ActionResult ConflictProblem(string detail) =>
        Conflict(new ProblemDetails { Title = "无法处理实验成绩", Detail = detail, Status = StatusCodes.Status409Conflict });
}
