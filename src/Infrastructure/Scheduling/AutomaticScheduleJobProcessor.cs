using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Scheduling;

/// <summary>
/// Runs one automatic schedule job: every published teaching task of the plan's term that has no
/// entry in the draft plan yet and is not Flexible (arranged outside the timetable) is placed,
/// largest head count first, block by block on the first free day and period where none of its
/// teachers and classes is busy, in the smallest free classroom that seats its head count. Entries
/// already in the plan stay and count as busy. The entries and the job's end state are saved
/// together, so a failed job leaves the plan as it was.
/// </summary>
public sealed class AutomaticScheduleJobProcessor(AppDbContext db, ILogger<AutomaticScheduleJobProcessor> logger)
{
    // The model has no time-slot rows: Monday to Friday, twelve periods a day, taught in blocks of
    // two periods (an odd weekly hour gets a block of one). A task's constraint row narrows these,
    // and its allowed classrooms, where it has any, are the only rooms it may take.
    private static readonly List<int> TeachingDays = [1, 2, 3, 4, 5];
    private const int PeriodsPerDay = 12;
    private const int BlockLength = 2;

    public async Task ProcessAsync(Guid jobId, CancellationToken stoppingToken)
    {
        var job = await db.AutomaticScheduleJobs.FirstOrDefaultAsync(x => x.Id == jobId, stoppingToken);
        if (job == null || job.Status is AutomaticScheduleJobStatus.Succeeded or AutomaticScheduleJobStatus.Failed)
        {
            return;
        }

        job.Status = AutomaticScheduleJobStatus.Running;
        job.StartedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(stoppingToken);
        try
        {
            var placedCount = await PlaceAsync(job.SchedulePlanId, stoppingToken);
            job.Status = AutomaticScheduleJobStatus.Succeeded;
            job.ActiveSchedulePlanId = null;
            job.CompletedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(stoppingToken);
            logger.LogInformation("Automatic schedule job {JobId} placed {EntryCount} entries.", jobId, placedCount);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Automatic schedule job {JobId} failed.", jobId);
            db.ChangeTracker.Clear();
            var failed = await db.AutomaticScheduleJobs.FirstAsync(x => x.Id == jobId);
            failed.Status = AutomaticScheduleJobStatus.Failed;
            failed.ActiveSchedulePlanId = null;
            failed.ErrorMessage = exception.GetBaseException().Message;
            failed.CompletedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
    }

    private async Task<int> PlaceAsync(Guid schedulePlanId, CancellationToken cancellationToken)
    {
        var plan = await db.SchedulePlans.AsNoTracking().FirstOrDefaultAsync(x => x.Id == schedulePlanId, cancellationToken)
            ?? throw new InvalidOperationException("排课版本不存在。");
        if (plan.Status != SchedulePlanStatus.Draft)
        {
            throw new InvalidOperationException("只能对草稿状态的排课版本自动排课。");
        }

        // People holds the task, its teachers and its classes: two entries sharing any of them may
        // not meet.
        var placed = (await db.ScheduleEntries.AsNoTracking()
                .Include(x => x.TeachingTask.Teachers)
                .Include(x => x.TeachingTask.Classes)
                .Where(x => x.SchedulePlanId == plan.Id)
                .ToListAsync(cancellationToken))
            .Select(x => (Entry: x, People: People(x.TeachingTaskId, x.TeachingTask.Teachers.Select(item => item.TeacherId), x.TeachingTask.Classes.Select(item => item.AdministrativeClassId))))
            .ToList();
        var tasks = await SchedulePlanPublisher.UnplacedTasks(db, plan).AsNoTracking()
            .Select(x => new
            {
                Task = x,
                TeacherIds = x.Teachers.Select(item => item.TeacherId).ToList(),
                ClassIds = x.Classes.Select(item => item.AdministrativeClassId).ToList(),
                AllowedClassroomIds = x.AllowedClassrooms.Select(item => item.ClassroomId).ToList(),
                StudentCount = db.Students.Count(student => student.Status == StudentStatus.Active
                                                            && x.Classes.Any(item => item.AdministrativeClassId == student.AdministrativeClassId)),
                Constraint = db.TeachingTaskScheduleConstraints.FirstOrDefault(item => item.TeachingTaskId == x.Id)
            })
            .ToListAsync(cancellationToken);
        var classrooms = await db.Classrooms.AsNoTracking().OrderBy(x => x.Capacity).ToListAsync(cancellationToken);

        var count = 0;
        foreach (var item in tasks.OrderByDescending(x => Math.Max(x.Task.Capacity, x.StudentCount)).ThenBy(x => x.Task.TaskNumber))
        {
            var task = item.Task;
            var people = People(task.Id, item.TeacherIds, item.ClassIds);
            var days = item.Constraint?.AllowedDayOfWeeks is { Count: > 0 } allowedDays ? allowedDays : TeachingDays;
            var earliest = item.Constraint?.EarliestPeriod ?? 1;
            var latest = item.Constraint?.LatestPeriod ?? PeriodsPerDay;
            List<Guid?> rooms = item.Constraint is { RequiresClassroom: false }
                ? [null]
                : classrooms.Where(x => x.Capacity >= Math.Max(task.Capacity, item.StudentCount)
                                        && (item.AllowedClassroomIds.Count == 0 || item.AllowedClassroomIds.Contains(x.Id)))
                    .Select(x => (Guid?)x.Id).ToList();
            var usedDays = new HashSet<int>();
            for (var hours = task.WeeklyHours; hours > 0; hours -= BlockLength)
            {
                var length = Math.Min(BlockLength, hours);
                // Days the task does not use yet come first, so its blocks spread over the week.
                var entry = days.OrderBy(usedDays.Contains)
                    .SelectMany(day => Enumerable.Range(earliest, Math.Max(0, latest - earliest + 1))
                        .Where(start => (start - earliest) % BlockLength == 0 && start + length - 1 <= latest)
                        .Select(start => new ScheduleEntry
                        {
                            SchedulePlanId = plan.Id,
                            TeachingTaskId = task.Id,
                            DayOfWeek = day,
                            StartPeriod = start,
                            PeriodCount = length,
                            StartWeek = task.StartWeek,
                            EndWeek = task.EndWeek,
                            WeekPattern = WeekPattern.All
                        }))
                    .Where(candidate => !placed.Any(x => SchedulePlanPublisher.Overlaps(x.Entry, candidate) && x.People.Overlaps(people)))
                    .Select(candidate =>
                    {
                        candidate.ClassroomId = rooms.FirstOrDefault(room => room == null || !placed.Any(x =>
                            x.Entry.ClassroomId == room && SchedulePlanPublisher.Overlaps(x.Entry, candidate)));
                        return candidate;
                    })
                    .FirstOrDefault(candidate => candidate.ClassroomId != null || rooms is [null])
                    ?? throw new InvalidOperationException($"教学任务 {task.TaskNumber} {task.Name} 无法排入：没有空闲的节次或容量足够的空闲教室。");
                db.ScheduleEntries.Add(entry);
                placed.Add((entry, people));
                usedDays.Add(entry.DayOfWeek);
                count++;
            }
        }

        return count;
    }

    private static HashSet<Guid> People(Guid teachingTaskId, IEnumerable<Guid> teacherIds, IEnumerable<Guid> classIds) =>
        [teachingTaskId, .. teacherIds, .. classIds];
}
