/*
 * Tests the background automatic-scheduling worker end to end. Each test seeds courses, teaching
 * tasks, rooms and a draft schedule plan through the shared ApiFactory. RunAsync then queues a job
 * and boots a second host over the same database, so that host's hosted worker picks the job up.
 * RunAsync polls the job row until it leaves Queued or Running, then returns it with the plan's
 * entries. The tests check the job's status, where the entries were placed, and the error text.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Scheduling;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class AutomaticScheduleJobWorkerTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Each call creates its own course with a random six-character code suffix. Tasks default to
    /// Published, which lets the first test tell schedulable tasks apart from a Draft one.
    /// </summary>
    private async Task<TeachingTask> TaskAsync(Guid termId, Guid teacherId, Guid classId, int capacity, int weeklyHours,
        TeachingTaskStatus status = TeachingTaskStatus.Published)
    {
        var course = await api.Course((await api.College()).Id, "AS-" + Guid.NewGuid().ToString("N")[..6]);
        return await api.Add(new TeachingTask
        {
            TaskNumber = "AS-" + capacity, CourseId = course.Id, AcademicTermId = termId, Status = status,
            Capacity = capacity, StartWeek = 1, EndWeek = 16, WeeklyHours = weeklyHours,
            Teachers = [new TeachingTaskTeacher { TeacherId = teacherId, IsPrimary = true }],
            Classes = [new TeachingTaskClass { AdministrativeClassId = classId }]
        });
    }

    /// <summary>Starts a second host on the same database: its worker recovers the queued job.</summary>
    private async Task<(AutomaticScheduleJob Job, List<ScheduleEntry> Entries)> RunAsync(Guid planId)
    {
        // The job starts Queued with ActiveSchedulePlanId set to the plan. On success the first
        // test expects the worker to have cleared it to null.
        var job = await api.Add(new AutomaticScheduleJob { SchedulePlanId = planId, ActiveSchedulePlanId = planId, Status = AutomaticScheduleJobStatus.Queued });
        await using var host = api.WithWebHostBuilder(_ => { });
        // Reading Services forces the new host to build and start, which runs its hosted worker.
        // Without it the factory stays unbuilt and nothing would pick the job up.
        _ = host.Services;
        // Polls at most 150 times at 200 ms each, about 30 seconds. If the worker never finishes,
        // the still-queued job is returned and the status assertions fail rather than the test
        // hanging.
        for (var i = 0; i < 150 && job.Status is AutomaticScheduleJobStatus.Queued or AutomaticScheduleJobStatus.Running; i++)
        {
            await Task.Delay(200);
            // AsNoTracking reads the row as it is stored now, without tracking it in the context.
            job = await api.Db(db => db.AutomaticScheduleJobs.AsNoTracking().SingleAsync(x => x.Id == job.Id));
        }

        return (job, await api.Db(db => db.ScheduleEntries.AsNoTracking().Where(x => x.SchedulePlanId == planId).ToListAsync()));
    }

    [Fact]
    public async Task A_queued_job_places_the_published_tasks_in_fitting_allowed_rooms_without_teacher_clashes()
    {
        var college = await api.College();
        var term = await api.Term();
        var teacher = await api.Teacher(college.Id);
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        var building = await api.Add(new Building { Name = "B", Campus = new Campus { Name = "Main" } });
        // Room S seats 30, which is too few for the 50-place task, so L is the only room that fits
        // it.
        await api.Add(new Classroom { Name = "S", BuildingId = building.Id, Capacity = 30 });
        var large = await api.Add(new Classroom { Name = "L", BuildingId = building.Id, Capacity = 60 });
        var big = await TaskAsync(term.Id, teacher.Id, classId, 50, 4);
        var other = await TaskAsync(term.Id, teacher.Id, (await api.Student(college.Id)).AdministrativeClassId, 20, 3);
        // Restricts the 20-place task to L even though S would fit it, so every entry must land in
        // L.
        await api.Add(new TeachingTaskAllowedClassroom { TeachingTaskId = other.Id, ClassroomId = large.Id });
        // A Draft task in the same term that the worker must skip.
        await TaskAsync(term.Id, teacher.Id, classId, 10, 2, TeachingTaskStatus.Draft);
        var plan = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });

        var (job, entries) = await RunAsync(plan.Id);

        Assert.Equal((AutomaticScheduleJobStatus.Succeeded, null, null), (job.Status, job.ActiveSchedulePlanId, job.ErrorMessage));
        // The 4-hour task splits into two 2-period entries and the 3-hour task into 2 + 1.
        // Ordering false before true puts the big task first, then the longest entries first,
        // giving [2, 2, 2, 1].
        Assert.Equal([2, 2, 2, 1], entries.OrderBy(x => x.TeachingTaskId == other.Id).ThenByDescending(x => x.PeriodCount).Select(x => x.PeriodCount));
        Assert.All(entries, x => Assert.Equal(large.Id, x.ClassroomId));
        // Both tasks share one teacher and one room, so no two of the four entries may overlap.
        Assert.DoesNotContain(entries, x => entries.Any(y => y != x && SchedulePlanPublisher.Overlaps(x, y)));
    }

    [Fact]
    public async Task A_task_whose_allowed_periods_are_taken_by_its_class_fails_the_job_and_adds_nothing()
    {
        var college = await api.College();
        var term = await api.Term();
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        // Two tasks with different teachers but the same class. The "placed" task already holds
        // Monday periods 1-2 for all 16 weeks.
        var placed = await TaskAsync(term.Id, (await api.Teacher(college.Id)).Id, classId, 0, 2);
        var task = await TaskAsync(term.Id, (await api.Teacher(college.Id)).Id, classId, 0, 2);
        // Limits the second task to Monday periods 1-2, exactly the slot its class already uses,
        // so no placement exists.
        await api.Add(new TeachingTaskScheduleConstraint { TeachingTaskId = task.Id, AllowedDayOfWeeks = [1], EarliestPeriod = 1, LatestPeriod = 2 });
        var plan = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });
        await api.Add(new ScheduleEntry
        {
            SchedulePlanId = plan.Id, TeachingTaskId = placed.Id, DayOfWeek = 1, StartPeriod = 1, PeriodCount = 2, StartWeek = 1, EndWeek = 16, WeekPattern = WeekPattern.All
        });

        var (job, entries) = await RunAsync(plan.Id);

        Assert.Equal(AutomaticScheduleJobStatus.Failed, job.Status);
        Assert.Contains(task.TaskNumber, job.ErrorMessage);
        // The plan still holds only the seeded entry: the failed job added nothing for either
        // task.
        Assert.Equal([placed.Id], entries.Select(x => x.TeachingTaskId));
    }
}
