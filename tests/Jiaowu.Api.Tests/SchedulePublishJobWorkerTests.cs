/*
 * Tests the background worker that publishes a schedule plan from a queued job. Each test seeds
 * plans and placed tasks, then RunAsync queues a job, starts a second host on the same database
 * with this test's cache, and polls until the job leaves the queued and running states. The
 * assertions read the job's status, completed steps and error, the statuses of the term's plans
 * and the cache.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Caching;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Jiaowu.Api.Tests;

public sealed class SchedulePublishJobWorkerTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// xUnit builds the class per test, so each test gets a fresh cache; RunAsync registers it as a
    /// singleton so the worker and the test share its entries.
    /// </summary>
    private readonly ApplicationMemoryCache cache = new();

    /// <summary>Starts a second host on the same database and cache: its worker recovers the queued job.</summary>
    private async Task<(SchedulePublishJob Job, Dictionary<Guid, SchedulePlanStatus> Plans)> RunAsync(SchedulePlan draft)
    {
        // TotalSteps 5 is the count the success test expects CompletedSteps to reach.
        var job = await api.Add(new SchedulePublishJob
        {
            SchedulePlanId = draft.Id, AcademicTermId = draft.AcademicTermId, ActiveAcademicTermId = draft.AcademicTermId,
            Status = SchedulePublishJobStatus.Queued, TotalSteps = 5
        });
        // The host is disposed when the method returns, which stops its worker.
        await using var host = api.WithWebHostBuilder(builder => builder.ConfigureTestServices(services => services.AddSingleton(cache)));
        // Reading Services starts the host, and with it the worker, without sending a request.
        _ = host.Services;
        // Polls every 200 ms up to 150 times, about 30 s; if the job never finishes, the loop ends
        // and the asserts see the queued or running status.
        for (var i = 0; i < 150 && job.Status is SchedulePublishJobStatus.Queued or SchedulePublishJobStatus.Running; i++)
        {
            await Task.Delay(200);
            // Read without tracking so each poll sees the row as the worker last saved it.
            job = await api.Db(db => db.SchedulePublishJobs.AsNoTracking().SingleAsync(x => x.Id == job.Id));
        }

        // Every plan of the term keyed by id, so a test can check the newly published plan and the
        // archived one together.
        return (job, await api.Db(db => db.SchedulePlans.Where(x => x.AcademicTermId == draft.AcademicTermId).ToDictionaryAsync(x => x.Id, x => x.Status)));
    }

    private async Task<TeachingTask> PlacedTaskAsync(Guid planId, Guid termId, string number, Guid? teacherId, Guid? classId, WeekPattern pattern)
    {
        // A random six-hex-digit suffix keeps course codes apart between tests.
        var course = await api.Course((await api.College()).Id, "SP-" + Guid.NewGuid().ToString("N")[..6]);
        var task = await api.Add(new TeachingTask
        {
            TaskNumber = number, CourseId = course.Id, AcademicTermId = termId, Status = TeachingTaskStatus.Published,
            Teachers = teacherId is null ? [] : [new TeachingTaskTeacher { TeacherId = teacherId.Value }],
            Classes = classId is null ? [] : [new TeachingTaskClass { AdministrativeClassId = classId.Value }]
        });
        // Every entry takes day 2, periods 3–4 and weeks 1–16, so placed tasks share a slot unless
        // their week patterns keep them apart.
        await api.Add(new ScheduleEntry
        {
            SchedulePlanId = planId, TeachingTaskId = task.Id, DayOfWeek = 2, StartPeriod = 3, PeriodCount = 2, StartWeek = 1, EndWeek = 16, WeekPattern = pattern
        });
        return task;
    }

    [Fact]
    public async Task A_queued_job_publishes_the_draft_archives_the_terms_published_plan_and_clears_cached_timetables()
    {
        var term = await api.Term();
        var published = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Published });
        var draft = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });
        await PlacedTaskAsync(draft.Id, term.Id, "SP-0", null, null, WeekPattern.All);
        // A cache entry tagged timetables, which a successful publish must clear.
        await cache.SetJsonAsync("timetable", 1, tag: "timetables");

        var (job, plans) = await RunAsync(draft);

        // The job reaches all 5 steps and its active term is cleared to null.
        Assert.Equal((SchedulePublishJobStatus.Succeeded, 5, null), (job.Status, job.CompletedSteps, job.ActiveAcademicTermId));
        Assert.Equal((SchedulePlanStatus.Published, SchedulePlanStatus.Archived), (plans[draft.Id], plans[published.Id]));
        Assert.Null(await cache.GetJsonAsync<int?>("timetable"));
    }

    [Fact]
    public async Task Two_queued_jobs_of_one_term_are_both_processed_in_their_order()
    {
        var term = await api.Term();
        var first = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });
        var second = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });
        // The first job is queued directly for the first plan; RunAsync then queues the second.
        var firstJob = await api.Add(new SchedulePublishJob
        {
            SchedulePlanId = first.Id, AcademicTermId = term.Id, ActiveAcademicTermId = term.Id, Status = SchedulePublishJobStatus.Queued
        });

        var (job, plans) = await RunAsync(second);

        firstJob = await api.Db(db => db.SchedulePublishJobs.AsNoTracking().SingleAsync(x => x.Id == firstJob.Id));
        Assert.Equal((SchedulePublishJobStatus.Succeeded, SchedulePublishJobStatus.Succeeded), (firstJob.Status, job.Status));
        // The first plan ends archived because the second was published after it.
        Assert.Equal((SchedulePlanStatus.Archived, SchedulePlanStatus.Published), (plans[first.Id], plans[second.Id]));
    }

    [Fact]
    public async Task A_class_clash_fails_the_job_at_its_step_but_odd_and_even_weeks_of_one_teacher_pass()
    {
        var college = await api.College();
        var term = await api.Term();
        var teacherId = (await api.Teacher(college.Id)).Id;
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        var draft = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });
        // SP-1 and SP-2 share the teacher, but odd and even weeks never meet, so that pair passes;
        // SP-1 and SP-3 share the class, and SP-3 runs every week, so they clash in the odd weeks.
        await PlacedTaskAsync(draft.Id, term.Id, "SP-1", teacherId, classId, WeekPattern.Odd);
        await PlacedTaskAsync(draft.Id, term.Id, "SP-2", teacherId, null, WeekPattern.Even);
        await PlacedTaskAsync(draft.Id, term.Id, "SP-3", null, classId, WeekPattern.All);

        var (job, plans) = await RunAsync(draft);

        // The job fails after 2 completed steps, clears its active term and leaves the draft
        // unpublished.
        Assert.Equal((SchedulePublishJobStatus.Failed, 2, null), (job.Status, job.CompletedSteps, job.ActiveAcademicTermId));
        Assert.Equal("教学任务 SP-1 与 SP-3 的班级时间冲突（星期2）。", job.ErrorMessage);
        Assert.Equal(SchedulePlanStatus.Draft, plans[draft.Id]);
    }
}
