/*
 * Integration tests for the experiment project listings: the scoped project list used by staff,
 * and the student view of bookable projects. Project seeds a project on a teaching task with a
 * given status, arrangement mode and sessions. Session builds an unsaved session in a fresh
 * classroom, building and campus, and the session is saved along with its project. The tests check
 * ordering, filters and scope per role, then which projects, sessions and booking a student sees,
 * along with the remaining count derived from capacity.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Tests;

public sealed class ExperimentsTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    private sealed record SessionRow(Guid Id, int RemainingCount, string ClassroomName, string BuildingName, string CampusName);
    private sealed record Booking(Guid ExperimentSessionId);
    private sealed record ProjectRow(Guid Id, string? CollegeName, List<string> TeacherNames, List<string>? ClassNames, List<SessionRow> Sessions, Booking? MyBooking);

    /// <summary>
    /// Sessions are passed in unsaved and saved with the project, so their ids can be used for
    /// bookings once the project is added.
    /// </summary>
    private Task<ExperimentProject> Project(Guid taskId, string code, ExperimentProjectStatus status = ExperimentProjectStatus.Published,
        ExperimentArrangementMode mode = ExperimentArrangementMode.Centralized, params ExperimentSession[] sessions) =>
        api.Add(new ExperimentProject { TeachingTaskId = taskId, Code = code, Name = code, Status = status, ArrangementMode = mode, Sessions = sessions });

    private async Task<ExperimentSession> Session(ExperimentSessionStatus status = ExperimentSessionStatus.Scheduled)
    {
        var room = await api.Add(new Classroom { Name = "Lab 1", Building = new() { Name = "Lab building", Campus = new() { Name = "Main" } } });
        // Capacity 30 with 28 reserved, so the remaining count reported for the session is 30 − 28
        // = 2.
        return new ExperimentSession { ClassroomId = room.Id, Status = status, Capacity = 30, ReservedCount = 28, SessionDate = new DateOnly(2026, 10, 10) };
    }

    [Fact]
    public async Task Projects_lists_the_projects_in_the_callers_scope_published_first_by_filters()
    {
        var (own, other) = (await api.College("Own"), await api.College("Other"));
        var term = await api.Term();
        var ownTask = await api.TeachingTask((await api.Course(own.Id)).Id, term.Id);
        var otherTask = await api.TeachingTask((await api.Course(other.Id, "C002")).Id, term.Id);
        var teacherUser = Guid.NewGuid();
        var teacher = await api.Add(new Teacher { Name = "Li", CollegeId = own.Id, UserId = teacherUser });
        await api.Add(new TeachingTaskTeacher { TeachingTaskId = ownTask.Id, TeacherId = teacher.Id, IsPrimary = true });
        await api.Add(new TeachingTaskClass { TeachingTaskId = ownTask.Id, AdministrativeClassId = (await api.Student(own.Id)).AdministrativeClassId });
        var draft = await Project(ownTask.Id, "A1", ExperimentProjectStatus.Draft);
        var published = await Project(ownTask.Id, "A2", sessions: await Session());
        var elsewhere = await Project(otherTask.Id, "B1", mode: ExperimentArrangementMode.SelfScheduled);
        // Only these three projects are kept from each response, since the shared fixture may hold
        // projects from other tests.
        Guid[] mine = [draft.Id, published.Id, elsewhere.Id];
        async Task<List<ProjectRow>> List(HttpClient client, string query = "") =>
            (await client.GetFromJsonAsync<List<ProjectRow>>("api/experiments/projects?" + query))!.Where(x => mine.Contains(x.Id)).ToList();
        var admin = api.Client("AcademicAdmin");

        var all = await List(admin);
        // Published projects come before drafts: the two published ones first, then the draft.
        Assert.Equal([published.Id, elsewhere.Id, draft.Id], all.Select(x => x.Id));
        // The first row names its college, its one teacher and the one class from the roster link,
        // and its session names the classroom, building and campus.
        Assert.Equal(("Own", "Li", 1), (all[0].CollegeName, Assert.Single(all[0].TeacherNames), all[0].ClassNames!.Count));
        var session = Assert.Single(all[0].Sessions);
        Assert.Equal(("Lab 1", "Lab building", "Main"), (session.ClassroomName, session.BuildingName, session.CampusName));
        // status=1 leaves only the draft and arrangementMode=2 only the self-scheduled project. An
        // unknown term gives nothing.
        Assert.Equal([draft.Id], (await List(admin, "status=1")).Select(x => x.Id));
        Assert.Equal([elsewhere.Id], (await List(admin, "arrangementMode=2")).Select(x => x.Id));
        Assert.Empty(await List(admin, $"academicTermId={Guid.NewGuid()}"));
        // A college admin sees only its own college's project; the teacher sees both projects of
        // the task, the draft included.
        Assert.Equal([elsewhere.Id], (await List(api.Client("CollegeAdmin", other.Id))).Select(x => x.Id));
        Assert.Equal([published.Id, draft.Id], (await List(api.Client("Teacher", userId: teacherUser))).Select(x => x.Id));
    }

    [Fact]
    public async Task Students_see_the_published_projects_of_their_roster_with_scheduled_sessions_and_their_booking()
    {
        var college = await api.College();
        // A current term and a second term created with isCurrent false.
        var (term, later) = (await api.Term(), await api.Term(isCurrent: false));
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        var userId = Guid.NewGuid();
        var student = await api.Add(new Student { UserId = userId, AdministrativeClassId = classId, Status = StudentStatus.Active });
        var courseId = (await api.Course(college.Id)).Id;
        // foreignTask shares course and term with task but is never linked to the student's class,
        // so its project must stay hidden.
        var (task, laterTask, foreignTask) = (await api.TeachingTask(courseId, term.Id), await api.TeachingTask(courseId, later.Id), await api.TeachingTask(courseId, term.Id));
        foreach (var id in new[] { task.Id, laterTask.Id })
        {
            await api.Add(new TeachingTaskClass { TeachingTaskId = id, AdministrativeClassId = classId });
        }

        // One scheduled and one cancelled session go on the same project, and only the scheduled
        // one should be listed.
        var (scheduled, cancelled) = (await Session(), await Session(ExperimentSessionStatus.Cancelled));
        var project = await Project(task.Id, "E1", sessions: [scheduled, cancelled]);
        await api.Add(new ExperimentBooking { ExperimentProjectId = project.Id, ExperimentSessionId = scheduled.Id, StudentId = student.Id, Status = ExperimentBookingStatus.Booked });
        await Project(task.Id, "E0", ExperimentProjectStatus.Draft);
        await Project(foreignTask.Id, "E2");
        var laterProject = await Project(laterTask.Id, "E3");
        var client = api.Client("Student", userId: userId);

        // Filtered by term, the student sees only E1: the draft, the unlinked task's project and
        // the later term's project all drop out. The session's remaining count is 2, and the
        // booking points at that session.
        var rows = (await client.GetFromJsonAsync<List<ProjectRow>>($"api/experiments?academicTermId={term.Id}"))!;
        var row = Assert.Single(rows);
        Assert.Equal((project.Id, scheduled.Id, 2), (row.Id, Assert.Single(row.Sessions).Id, row.Sessions[0].RemainingCount));
        Assert.Equal(scheduled.Id, row.MyBooking?.ExperimentSessionId);
        // Without a term filter, the projects of both linked tasks appear, E1 then E3.
        Assert.Equal([project.Id, laterProject.Id], (await client.GetFromJsonAsync<List<ProjectRow>>("api/experiments"))!.Select(x => x.Id));
        // A student client with no student row gets Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client("Student").GetAsync("api/experiments")).StatusCode);
    }
}
