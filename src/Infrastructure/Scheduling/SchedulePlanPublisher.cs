using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Infrastructure.Timetables;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Scheduling;

/// <summary>
/// Checks a draft plan before it is published, in five steps: the plan, its teachers, its classes,
/// its classrooms and that every published task of the term is placed (Flexible tasks are arranged
/// outside the timetable). After each step progress gets the number of steps done and the next
/// step's label; a failed check throws SchedulePublishValidationException with the reason.
/// </summary>
public sealed class SchedulePlanPublisher(AppDbContext db)
{
    public async Task<SchedulePlan> ValidateAsync(
        Guid schedulePlanId,
        Func<int, string, CancellationToken, Task> progress,
        CancellationToken cancellationToken)
    {
        var plan = await db.SchedulePlans.AsNoTracking().FirstOrDefaultAsync(x => x.Id == schedulePlanId, cancellationToken)
            ?? throw new SchedulePublishValidationException("排课版本不存在。");
        if (plan.Status != SchedulePlanStatus.Draft)
        {
            throw new SchedulePublishValidationException("只有草稿状态的排课版本可以发布。");
        }

        var entries = await db.ScheduleEntries.AsNoTracking()
            .Include(x => x.TeachingTask.Teachers)
            .Include(x => x.TeachingTask.Classes)
            .Where(x => x.SchedulePlanId == plan.Id)
            .OrderBy(x => x.TeachingTask.TaskNumber)
            .ToListAsync(cancellationToken);
        await progress(1, "检查教师冲突", cancellationToken);
        EnsureNoClash(entries, "教师", x => x.TeachingTask.Teachers.Select(item => item.TeacherId));
        await progress(2, "检查班级冲突", cancellationToken);
        EnsureNoClash(entries, "班级", x => x.TeachingTask.Classes.Select(item => item.AdministrativeClassId));
        await progress(3, "检查教室冲突", cancellationToken);
        EnsureNoClash(entries, "教室", x => x.ClassroomId is { } classroomId ? [classroomId] : []);
        await progress(4, "检查教学任务是否全部排课", cancellationToken);

        var unplaced = await UnplacedTasks(db, plan).AsNoTracking()
            .OrderBy(x => x.TaskNumber)
            .FirstOrDefaultAsync(cancellationToken);
        if (unplaced is not null)
        {
            throw new SchedulePublishValidationException($"教学任务 {unplaced.TaskNumber} {unplaced.Name} 尚未排课。");
        }

        await progress(5, "发布课表", cancellationToken);
        return plan;
    }

    /// <summary>
    /// The published tasks of the plan's term that the timetable must hold (not Flexible) and the
    /// plan does not hold yet.
    /// </summary>
    public static IQueryable<TeachingTask> UnplacedTasks(AppDbContext db, SchedulePlan plan) => db.TeachingTasks
        .Where(x => x.AcademicTermId == plan.AcademicTermId && x.Status == TeachingTaskStatus.Published
                    && x.SchedulingMode != TeachingTaskSchedulingMode.Flexible
                    && !db.ScheduleEntries.Any(entry => entry.SchedulePlanId == plan.Id && entry.TeachingTaskId == x.Id));

    /// <summary>
    /// Two entries meet when they share a day, at least one period and at least one week that both
    /// week patterns hold, e.g. weeks 1–16 odd and weeks 1–16 even never meet.
    /// </summary>
    public static bool Overlaps(ScheduleEntry first, ScheduleEntry second)
    {
        var startWeek = Math.Max(first.StartWeek, second.StartWeek);
        var endWeek = Math.Min(first.EndWeek, second.EndWeek);
        return first.DayOfWeek == second.DayOfWeek
               && FreeClassroomRules.PeriodsOverlap(first.StartPeriod, first.PeriodCount, second.StartPeriod, second.PeriodCount)
               && Enumerable.Range(startWeek, Math.Max(0, endWeek - startWeek + 1)).Any(week =>
                   FreeClassroomRules.MatchesWeek(first.WeekPattern, week) && FreeClassroomRules.MatchesWeek(second.WeekPattern, week));
    }

    private static void EnsureNoClash(List<ScheduleEntry> entries, string resource, Func<ScheduleEntry, IEnumerable<Guid>> keys)
    {
        for (var i = 0; i < entries.Count; i++)
        {
            for (var j = i + 1; j < entries.Count; j++)
            {
                if (Overlaps(entries[i], entries[j]) && keys(entries[i]).Intersect(keys(entries[j])).Any())
                {
                    throw new SchedulePublishValidationException(
                        $"教学任务 {entries[i].TeachingTask.TaskNumber} 与 {entries[j].TeachingTask.TaskNumber} 的{resource}时间冲突（星期{entries[i].DayOfWeek}）。");
                }
            }
        }
    }
}
