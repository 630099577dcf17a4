using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Scheduling;
using Microsoft.Extensions.DependencyInjection;

namespace Jiaowu.Api.Tests;

public sealed class SchedulePublishJobWorkerTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Validation_reports_each_step_and_refuses_a_class_clash_but_not_odd_and_even_weeks()
    {
        var college = await api.College();
        var term = await api.Term();
        var course = await api.Course(college.Id, "SP-" + Guid.NewGuid().ToString("N")[..6]);
        var teacherId = (await api.Teacher(college.Id)).Id;
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        var plan = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });
        foreach (var (number, teacher, classes, pattern) in new[]
                 {
                     ("SP-1", teacherId, classId, WeekPattern.Odd), ("SP-2", teacherId, Guid.Empty, WeekPattern.Even),
                     ("SP-3", Guid.Empty, classId, WeekPattern.All)
                 })
        {
            var task = await api.Add(new TeachingTask
            {
                TaskNumber = number, CourseId = course.Id, AcademicTermId = term.Id, Status = TeachingTaskStatus.Published,
                Teachers = teacher == Guid.Empty ? [] : [new TeachingTaskTeacher { TeacherId = teacher }],
                Classes = classes == Guid.Empty ? [] : [new TeachingTaskClass { AdministrativeClassId = classes }]
            });
            await api.Add(new ScheduleEntry
            {
                SchedulePlanId = plan.Id, TeachingTaskId = task.Id, DayOfWeek = 2, StartPeriod = 3, PeriodCount = 2, StartWeek = 1, EndWeek = 16, WeekPattern = pattern
            });
        }

        var steps = new List<int>();
        using var scope = api.Services.CreateScope();
        var refusal = await Assert.ThrowsAsync<SchedulePublishValidationException>(() =>
            scope.ServiceProvider.GetRequiredService<SchedulePlanPublisher>().ValidateAsync(
                plan.Id, (done, _, _) => { steps.Add(done); return Task.CompletedTask; }, CancellationToken.None));

        Assert.Equal([1, 2], steps);
        Assert.Equal("教学任务 SP-1 与 SP-3 的班级时间冲突（星期2）。", refusal.Message);
    }
}
