using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jiaowu.Api.Contracts;
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class TeachingTaskTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    private const string Generate = "api/teaching-tasks/by-courses/generate";

    private async Task<AdministrativeClass> ClassAsync(Guid collegeId, string code, params StudentStatus[] students)
    {
        var major = await api.Add(new Major { CollegeId = collegeId });
        return await api.Add(new AdministrativeClass
        {
            Code = code, Name = "Class " + code, MajorId = major.Id, IsEnabled = true,
            Students = students.Select(x => new Student { Status = x }).ToList()
        });
    }

    /// <summary>
    /// An enabled term and an enabled GeneralRequired course of 32 regular hours (2 a week over 16 weeks).
    /// </summary>
    private async Task<(AcademicTerm Term, Course Course)> TermAndCourseAsync(Guid collegeId, CourseNature nature = CourseNature.GeneralRequired)
    {
        var term = await api.Term();
        var course = await api.Course(collegeId, "GE-" + Guid.NewGuid().ToString("N")[..6]);
        await api.Db(db => db.Courses.Where(x => x.Id == course.Id).ExecuteUpdateAsync(x => x.SetProperty(c => c.Nature, nature)));
        return (term, course);
    }

    private static PublicCourseTaskGenerationRequest Request(
        AcademicTerm term, Course course, Guid[] classIds, bool publish = false, bool reuse = false,
        PublicCourseCopiedTaskEditMode editMode = default, int startWeek = 1, int endWeek = 16, int weeklyHours = 2) =>
        new(term.Id, course.Id, startWeek, endWeek, weeklyHours, classIds,
            [new PublicCourseTaskScheduleItem(1, 3, 4, null, null, "B1", "101", null, null, "Zhang")], publish, reuse, editMode);

    private Task<List<TeachingTask>> TasksAsync(Guid courseId) => api.Db(db => db.TeachingTasks
        .Include(x => x.Classes).Include(x => x.Schedules).Where(x => x.CourseId == courseId).OrderBy(x => x.TaskNumber).ToListAsync());

    [Fact]
    public async Task Get_gives_a_task_in_scope_with_teachers_primary_first_and_active_students_or_404()
    {
        var college = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var administrativeClass = await ClassAsync(college.Id, "G1", StudentStatus.Active, StudentStatus.Active, StudentStatus.Suspended);
        var second = await api.Add(new Teacher { TeacherNumber = "A1", Name = "Second", CollegeId = college.Id });
        var primary = await api.Add(new Teacher { TeacherNumber = "Z9", Name = "Primary", CollegeId = college.Id });
        var task = await api.Add(new TeachingTask
        {
            TaskNumber = "T1", Name = "Task", CourseId = course.Id, AcademicTermId = term.Id, Status = TeachingTaskStatus.Published,
            Teachers = [new() { TeacherId = second.Id }, new() { TeacherId = primary.Id, IsPrimary = true }],
            Classes = [new() { AdministrativeClassId = administrativeClass.Id }]
        });

        var json = await api.Client("CollegeAdmin", college.Id).GetFromJsonAsync<JsonElement>($"api/teaching-tasks/{task.Id}");

        Assert.Equal(primary.Id, json.GetProperty("primaryTeacherId").GetGuid());
        Assert.Equal(["Primary", "Second"], json.GetProperty("teachers").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Equal(2, json.GetProperty("classes")[0].GetProperty("studentCount").GetInt32());
        Assert.Equal(term.Name, json.GetProperty("termName").GetString());
        var other = await api.College();
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("CollegeAdmin", other.Id).GetAsync($"api/teaching-tasks/{task.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("AcademicAdmin").GetAsync($"api/teaching-tasks/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Generate_makes_one_published_task_per_distinct_class_with_schedules_and_snapshots()
    {
        var college = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var first = await ClassAsync(college.Id, "P1", StudentStatus.Active, StudentStatus.Withdrawn);
        var second = await ClassAsync(college.Id, "P2");
        var userId = Guid.NewGuid();
        var client = api.Client("AcademicAdmin", userId: userId);

        var response = await client.PostAsJsonAsync(Generate, Request(term, course, [second.Id, first.Id, second.Id], publish: true));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var tasks = await TasksAsync(course.Id);
        Assert.Equal(["PC001", "PC002"], tasks.Select(x => x.TaskNumber));
        Assert.Equal([first.Id, second.Id], tasks.Select(x => x.Classes.Single().AdministrativeClassId));
        Assert.All(tasks, x => Assert.Equal((TeachingTaskStatus.Published, userId, course.Name, 32), (x.Status, x.PublishedBy, x.Name, x.TotalHours)));
        Assert.NotNull(tasks[0].PublishedAt);
        var classLink = tasks[0].Classes.Single();
        Assert.Equal(("P1", "Class P1", 1), (classLink.ClassCodeSnapshot, classLink.ClassNameSnapshot, classLink.StudentCountSnapshot));
        var schedule = tasks[0].Schedules.Single();
        Assert.Equal((2, "101", "第1-16周"), (schedule.LessonCount, schedule.Room, schedule.WeekText));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"api/teaching-tasks/{tasks[0].Id}")).StatusCode);
    }

    [Fact]
    public async Task Generate_reuses_a_published_task_of_the_class_and_makes_only_the_missing_ones()
    {
        var college = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var taught = await ClassAsync(college.Id, "R1");
        var fresh = await ClassAsync(college.Id, "R2");
        var client = api.Client("AcademicAdmin");
        await client.PostAsJsonAsync(Generate, Request(term, course, [taught.Id], publish: true));

        var json = await (await client.PostAsJsonAsync(Generate, Request(term, course, [taught.Id, fresh.Id], reuse: true)))
            .Content.ReadFromJsonAsync<JsonElement>();

        var tasks = await TasksAsync(course.Id);
        Assert.Equal(tasks[0].Id, json.GetProperty("reusedTasks").EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Equal([(taught.Id, TeachingTaskStatus.Published), (fresh.Id, TeachingTaskStatus.Draft)],
            tasks.Select(x => (x.Classes.Single().AdministrativeClassId, x.Status)));
    }

    [Fact]
    public async Task Generate_with_copies_saves_even_a_single_copied_task()
    {
        var college = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var administrativeClass = await ClassAsync(college.Id, "C1");

        var json = await (await api.Client("AcademicAdmin").PostAsJsonAsync(Generate,
            Request(term, course, [administrativeClass.Id], reuse: true, editMode: PublicCourseCopiedTaskEditMode.AllowEdits)))
            .Content.ReadFromJsonAsync<JsonElement>();

        var task = Assert.Single(await TasksAsync(course.Id));
        Assert.True(task.IsCopiedPublicCourseTask);
        Assert.Equal(task.Id, json.GetProperty("generatedTasks").EnumerateArray().Single().GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Generate_refuses_bad_weeks_term_hours_nature_scope_and_classes_writing_nothing()
    {
        var college = await api.College();
        var other = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var (_, major) = await TermAndCourseAsync(college.Id, CourseNature.MajorRequired);
        var disabledTerm = await api.Add(new AcademicTerm { Name = "Disabled" });
        var mine = await ClassAsync(college.Id, "V1");
        var foreign = await ClassAsync(other.Id, "V2");
        var admin = api.Client("AcademicAdmin");
        async Task<HttpStatusCode> Post(PublicCourseTaskGenerationRequest request, HttpClient? client = null) =>
            (await (client ?? admin).PostAsJsonAsync(Generate, request)).StatusCode;

        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [mine.Id], startWeek: 5, endWeek: 4)));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(disabledTerm, course, [mine.Id])));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [mine.Id], weeklyHours: 3)));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, major, [mine.Id])));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [])));
        Assert.Equal(HttpStatusCode.Forbidden, await Post(Request(term, course, [mine.Id]), api.Client("CollegeAdmin", other.Id)));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [mine.Id, foreign.Id]), api.Client("CollegeAdmin", college.Id)));
        Assert.Empty(await TasksAsync(course.Id));
    }
}
