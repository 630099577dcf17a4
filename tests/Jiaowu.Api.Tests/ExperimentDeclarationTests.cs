/*
 * Integration tests drive the experiment declaration endpoints over HTTP through the shared
 * ApiFactory fixture. The fixture seeds entities directly and hands out clients that act as a
 * given role and user. SceneAsync builds one self-contained course setting per test code, so the
 * codes keep each test's course, class, student number and project names apart. Project and Submit
 * are the building blocks that SceneAsync and the tests reuse. The tests cover the term period and
 * catalogue views, submission with its numbering, snapshot and duplicate rules, and the teacher's
 * one-time review, whose result then shows in the student's and teacher's records.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

/// <summary>
/// The ApiFactory instance is shared by every test in the class, so data seeded by one test may
/// remain visible to the others. The assertions therefore narrow responses down to the ids the test
/// itself created.
/// </summary>
public sealed class ExperimentDeclarationTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Carries what the tests need back from SceneAsync: the term for period and catalogue queries,
    /// the task and project to submit against, and the two user ids that clients impersonate.
    /// </summary>
    private sealed record Scene(Guid TermId, TeachingTask Task, ExperimentProject Project, Guid StudentUser, Guid TeacherUser);
    private sealed record Row(Guid Id);
    /// <summary>
    /// Wraps the paged endpoints; Total is the count the server reports, which the personal-record
    /// checks read.
    /// </summary>
    private sealed record Page<T>(List<T> Items, int Total);
    private sealed record PeriodTask(Guid TeachingTaskId, List<string> ClassNames, int StudentCount);
    private sealed record PeriodRow(Guid Id, List<PeriodTask> TeachingTasks);
    private sealed record Item(Guid Id, string SerialNumber, string? ExperimentTypeName, decimal? Score, ApprovalStatus Status);
    private sealed record Detail(Item Request, string Snapshot);
    /// <summary>
    /// The teacher's review form: the declaration, the form score the student entered, and the
    /// review score, which before any review equals the form score (80 from Submit's default).
    /// </summary>
    private sealed record Review(Detail Declaration, decimal FormScore, decimal ReviewScore);

    // A course coded by code, its task with one class (code) of one student (S + code) and one
    // teacher, and a published project of October 2026 (Lab + code).
    private async Task<Scene> SceneAsync(string code)
    {
        var college = await api.College();
        var term = await api.Term();
        var task = await api.TeachingTask((await api.Course(college.Id, code)).Id, term.Id);
        var major = await api.Add(new Major { CollegeId = college.Id });
        var administrativeClass = await api.Add(new AdministrativeClass { Code = code, Name = "Class " + code, MajorId = major.Id });
        // Fresh user ids for the student and the teacher. api.Client impersonates them later, so
        // the API finds the caller's student or teacher row through these UserId values.
        var (studentUser, teacherUser) = (Guid.NewGuid(), Guid.NewGuid());
        await api.Add(new Student { UserId = studentUser, StudentNumber = "S" + code, AdministrativeClassId = administrativeClass.Id, Status = StudentStatus.Active });
        var teacher = await api.Add(new Teacher { UserId = teacherUser, Name = "Li", CollegeId = college.Id });
        await api.Add(new TeachingTaskClass { TeachingTaskId = task.Id, AdministrativeClassId = administrativeClass.Id });
        await api.Add(new TeachingTaskTeacher { TeachingTaskId = task.Id, TeacherId = teacher.Id });
        // The project goes on the same task, so the student in this class is on its roster and the
        // teacher teaches it.
        var project = await Project(task.Id, code);
        return new Scene(term.Id, task, project, studentUser, teacherUser);
    }

    /// <summary>
    /// Projects run from the 1st to the 28th of the given 2026 month. The October default falls
    /// inside the first period seeded in the period test, and month 11 keeps the draft outside it.
    /// </summary>
    private Task<ExperimentProject> Project(Guid taskId, string code, ExperimentProjectStatus status = ExperimentProjectStatus.Published, int month = 10) =>
        api.Add(new ExperimentProject
        {
            TeachingTaskId = taskId, Code = code, Name = "Lab " + code, Status = status,
            StartDate = new DateOnly(2026, month, 1), EndDate = new DateOnly(2026, month, 28)
        });

    /// <summary>
    /// Posts a declaration with a form score of 80 unless told otherwise. The rule test relies on
    /// 80 lying inside its 60–100 range and on 50 lying outside it.
    /// </summary>
    private static Task<HttpResponseMessage> Submit(HttpClient client, Guid projectId, decimal formScore = 80, Guid? typeId = null) =>
        client.PostAsJsonAsync("api/experiments", new { experimentProjectId = projectId, experimentTypeId = typeId, formScore });

    /// <summary>
    /// Reads a list endpoint and keeps only the ids in known, in server order. Rows from other
    /// tests therefore do not disturb the equality checks, while the order still counts.
    /// </summary>
    private static async Task<List<Guid>> Ids(HttpClient client, string url, params Guid[] known) =>
        (await client.GetFromJsonAsync<List<Row>>(url))!.Select(x => x.Id).Where(known.Contains).ToList();

    [Fact]
    public async Task Periods_and_catalogues_show_the_callers_tasks_campus_and_filters()
    {
        // Two independent scenes: the caller's own (P1), and a second course whose project must
        // stay out of the teacher's and the student's views.
        var (own, other) = (await SceneAsync("P1"), await SceneAsync("P2"));
        var draft = await Project(own.Task.Id, "P0", ExperimentProjectStatus.Draft, month: 11);
        // Each task gets a schedule on a campus of its own.
        await api.Add(new TeachingTaskSchedule { TeachingTaskId = own.Task.Id, CampusId = Guid.NewGuid() });
        await api.Add(new TeachingTaskSchedule { TeachingTaskId = other.Task.Id, CampusId = Guid.NewGuid() });
        // Period 1 spans 15 September to 15 October, which takes in the own project starting 1
        // October but not the November draft.
        var period = await api.Add(new ExperimentPeriod
        {
            AcademicTermId = own.TermId, PeriodNumber = 1, Name = "First", StartsAt = new DateOnly(2026, 9, 15), EndsAt = new DateOnly(2026, 10, 15)
        });
        // A second period in December holds no project. The teacher's period list still returns a
        // single row, so only the first period is expected back.
        await api.Add(new ExperimentPeriod { AcademicTermId = own.TermId, PeriodNumber = 2, StartsAt = new DateOnly(2026, 12, 1), EndsAt = new DateOnly(2026, 12, 31) });
        var (admin, teacher) = (api.Client("AcademicAdmin"), api.Client("Teacher", userId: own.TeacherUser));
        Guid[] known = [own.Project.Id, other.Project.Id, draft.Id];

        // The period row lists the teacher's one task with its class name and a student count of
        // 1, the single student that SceneAsync enrolled.
        var row = Assert.Single((await teacher.GetFromJsonAsync<List<PeriodRow>>($"api/experiments/periods?academicTermId={own.TermId}"))!);
        var task = Assert.Single(row.TeachingTasks);
        Assert.Equal((period.Id, own.Task.Id, "Class P1", 1), (row.Id, task.TeachingTaskId, Assert.Single(task.ClassNames), task.StudentCount));
        // The student catalogue holds only the published project of the student's own task. The
        // admin catalogue holds both published projects but not the draft.
        Assert.Equal([own.Project.Id], await Ids(api.Client("Student", userId: own.StudentUser), "api/experiments/catalog", known));
        Assert.Equal([own.Project.Id, other.Project.Id], await Ids(admin, "api/experiments/catalog", known));

        // Unlike the catalogue, the paged catalogue returns drafts. The term filter and the
        // teacher's unfiltered page both include the P0 draft, while the period filter keeps only
        // the project dated inside period 1.
        async Task<List<Guid>> Page(HttpClient client, string query) =>
            (await client.GetFromJsonAsync<Page<Row>>("api/experiments/catalog-page?" + query))!.Items.Select(x => x.Id).Where(known.Contains).ToList();
        Assert.Equal([other.Project.Id], await Page(admin, "name=Lab P2"));
        Assert.Equal([own.Project.Id, draft.Id], await Page(admin, $"academicTermId={own.TermId}"));
        Assert.Equal([own.Project.Id], await Page(admin, $"periodId={period.Id}"));
        Assert.Equal([own.Project.Id, draft.Id], await Page(teacher, ""));
        // Looks up the college of the other course, so that a college admin of that college can be
        // shown seeing only its own project.
        var otherCollege = await api.Db(db => db.Courses.Where(x => x.Id == other.Task.CourseId).Select(x => x.CollegeId).SingleAsync());
        Assert.Equal([other.Project.Id], await Page(api.Client("CollegeAdmin", otherCollege), ""));
    }

    [Fact]
    public async Task A_declaration_is_numbered_snapshotted_and_listed_in_the_students_records()
    {
        var scene = await SceneAsync("D1");
        // Only the enabled type is offered to students. The second type is not enabled and must
        // not appear, even though its SortOrder is lower.
        var type = await api.Add(new ExperimentType { Name = "Design", SortOrder = 2, IsEnabled = true });
        await api.Add(new ExperimentType { Name = "Retired", SortOrder = 1 });
        var student = api.Client("Student", userId: scene.StudentUser);
        var types = (await student.GetFromJsonAsync<List<Row>>("api/experiments/experiment-types"))!;
        Assert.Equal([type.Id], types.Select(x => x.Id));

        var response = await Submit(student, scene.Project.Id, typeId: type.Id);
        var declared = (await response.Content.ReadFromJsonAsync<Detail>())!.Request;
        // The serial number is built from the course code D1 and a four-digit sequence, 0001 for
        // the first declaration. The type name comes back resolved, and the status starts as
        // Submitted.
        Assert.Equal(("EXP-D1-0001", "Design", ApprovalStatus.Submitted), (declared.SerialNumber, declared.ExperimentTypeName, declared.Status));
        var detail = (await student.GetFromJsonAsync<Detail>($"api/experiments/{declared.Id}"))!;
        // The snapshot is JSON text that includes the course code, checked here through its
        // CourseCode field.
        Assert.Contains("\"CourseCode\":\"D1\"", detail.Snapshot);
        // A student client with an unrelated user id gets NotFound, not Forbidden, for someone
        // else's declaration.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("Student").GetAsync($"api/experiments/{declared.Id}")).StatusCode);
        // The keyword matches the project name Lab D1, and nothing matches Chemistry.
        Assert.Equal([declared.Id], (await student.GetFromJsonAsync<List<Row>>("api/experiments/my-requests?keyword=Lab D"))!.Select(x => x.Id));
        Assert.Empty((await student.GetFromJsonAsync<List<Row>>("api/experiments/my-requests?keyword=Chemistry"))!);
        // The personal record is filtered by date. Today's UTC date takes in the declaration just
        // made, and a 2020 range takes in none.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        Assert.Equal(1, (await student.GetFromJsonAsync<Page<Row>>($"api/experiments/personal-record?from={today}&to={today}"))!.Total);
        Assert.Equal(0, (await student.GetFromJsonAsync<Page<Row>>("api/experiments/personal-record?from=2020-01-01&to=2020-12-31"))!.Total);
    }

    [Fact]
    public async Task Submit_refuses_a_second_declaration_a_score_outside_the_rule_and_a_course_off_the_card()
    {
        var scene = await SceneAsync("R1");
        var sameCourse = await Project(scene.Task.Id, "R1b");
        var foreign = await SceneAsync("R2");
        // The rule bounds form scores to 60–100, and the student can read the rule back.
        await api.Add(new ExperimentRule { FormScoreMin = 60, FormScoreMax = 100 });
        var student = api.Client("Student", userId: scene.StudentUser);
        Assert.Equal(60, (await student.GetFromJsonAsync<ExperimentRule>("api/experiments/rule"))!.FormScoreMin);

        // 50 is below FormScoreMin, so BadRequest follows. The next submit is accepted, which
        // shows the refused attempt left no declaration behind.
        Assert.Equal(HttpStatusCode.BadRequest, (await Submit(student, scene.Project.Id, 50)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Submit(student, scene.Project.Id)).StatusCode);
        // Once one declaration is accepted, the same project again and another project of the same
        // course both give Conflict. So does a project on a task the student's class is not linked
        // to.
        Assert.Equal(HttpStatusCode.Conflict, (await Submit(student, scene.Project.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Submit(student, sameCourse.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Submit(student, foreign.Project.Id)).StatusCode);
        // An unknown project id is NotFound. A student client whose user has no student row gets
        // Conflict.
        Assert.Equal(HttpStatusCode.NotFound, (await Submit(student, Guid.NewGuid())).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Submit(api.Client("Student"), scene.Project.Id)).StatusCode);
    }

    [Fact]
    public async Task The_teacher_reviews_a_pending_declaration_once_and_the_result_is_written_back()
    {
        var scene = await SceneAsync("V1");
        var student = api.Client("Student", userId: scene.StudentUser);
        // Declares with the default form score of 80 and keeps the declaration's id.
        var id = (await (await Submit(student, scene.Project.Id)).Content.ReadFromJsonAsync<Detail>())!.Request.Id;
        var teacher = api.Client("Teacher", userId: scene.TeacherUser);
        async Task<List<Guid>> Pending(string query) =>
            (await teacher.GetFromJsonAsync<Page<Row>>("api/experiments/pending?" + query))!.Items.Select(x => x.Id).ToList();
        // Pending filters: class number V1 with category 1 finds the declaration, and category 2
        // does not. Page 0 with page size -1 still returns it rather than failing.
        Assert.Equal([id], await Pending("classNo=V1&experimentCategory=1"));
        Assert.Empty(await Pending("experimentCategory=2"));
        Assert.Equal([id], await Pending("page=0&pageSize=-1"));
        // An academic admin sees the same pending entry without being the task's teacher.
        Assert.Single((await api.Client("AcademicAdmin").GetFromJsonAsync<Page<Row>>("api/experiments/pending?classNo=V1"))!.Items);
        // The review form is addressed by student number SV1 and course code V1. Before any
        // review, the review score equals the form score.
        var form = (await teacher.GetFromJsonAsync<Review>($"api/experiments/students/SV1/V1?id={id}"))!;
        Assert.Equal((80m, 80m), (form.FormScore, form.ReviewScore));
        // An unknown course code is NotFound, a student caller is Forbidden, and a teacher not on
        // the task gets NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await teacher.GetAsync("api/experiments/students/SV1/X9")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await student.GetAsync("api/experiments/students/SV1/V1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("Teacher").GetAsync("api/experiments/students/SV1/V1")).StatusCode);

        object body = new { result = ApprovalStatus.Approved, score = 90, comment = "good" };
        var url = "api/experiments/students/SV1/V1/review";
        // A teacher not on the task is refused with Conflict when posting a review.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client("Teacher").PostAsJsonAsync(url, body)).StatusCode);
        // The task's teacher approves with score 90, and the declaration's status and score and
        // the review score all carry that result.
        var reviewed = (await (await teacher.PostAsJsonAsync(url, body)).Content.ReadFromJsonAsync<Review>())!;
        Assert.Equal((ApprovalStatus.Approved, 90m, 90m), (reviewed.Declaration.Request.Status, reviewed.Declaration.Request.Score, reviewed.ReviewScore));
        // The result is written back to the student's declaration, and the declaration leaves the
        // pending list.
        Assert.Equal(ApprovalStatus.Approved, (await student.GetFromJsonAsync<Detail>($"api/experiments/{id}"))!.Request.Status);
        Assert.Empty(await Pending(""));
        // A second review of the same declaration is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await teacher.PostAsJsonAsync(url, body)).StatusCode);
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // The teacher's own personal record counts the review done today.
        Assert.Equal(1, (await teacher.GetFromJsonAsync<Page<Row>>($"api/experiments/personal-record?from={today}&to={today}"))!.Total);
    }
}
