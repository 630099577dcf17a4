/*
 * Tests the exam endpoints: the plan list at api/exams and the paged session view of one plan at
 * api/exams/plans/{id}. The private records mirror only the response fields the asserts read, and
 * the JSON is read into these narrower shapes. The tests show that only managing roles see Draft
 * plans, that a session's roster joins class members and enrolled students, and that sessions can
 * be filtered by what they still lack.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Tests;

public sealed class ExamsTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// These records are read-side shapes for the JSON responses. Fields they don't declare are
    /// ignored when deserializing.
    /// </summary>
    private sealed record PlanRow(Guid Id);
    private sealed record Room(int SeatCount, int TotalSeatCount, bool IsShared, List<string> InvigilatorNames);
    private sealed record Session(Guid Id, int RosterCount, List<Room> Rooms);
    private sealed record Plan(int TotalSessionCount, int Total, int Page, int PageSize, List<Session> Sessions);

    private async Task<(TeachingTask Task, AcademicTerm Term)> TaskAsync()
    {
        var college = await api.College();
        var term = await api.Term();
        return (await api.TeachingTask((await api.Course(college.Id)).Id, term.Id), term);
    }

    /// <summary>
    /// Builds a session for the task on the given day in January 2027, covering periods 1 and 2. By
    /// default it needs one invigilator.
    /// </summary>
    private static ExamSession NewSession(TeachingTask task, int day, int requiredInvigilators = 1) => new()
    {
        TeachingTaskId = task.Id, ExamDate = new DateOnly(2027, 1, day), StartPeriod = 1, PeriodCount = 2, RequiredInvigilatorCount = requiredInvigilators
    };

    [Fact]
    public async Task List_and_plan_give_non_managers_only_published_plans_newest_term_first()
    {
        var (_, term) = await TaskAsync();
        // This term starts in February 2026, so the plan in it sorts after both plans in the
        // helper's term.
        var older = await api.Add(new AcademicTerm { Name = "old", StartDate = new DateOnly(2026, 2, 23), EndDate = new DateOnly(2026, 7, 10) });
        var old = await api.Add(new ExamPlan { Name = "old", AcademicTermId = older.Id, Status = ExamPlanStatus.Published });
        var draft = await api.Add(new ExamPlan { Name = "draft", AcademicTermId = term.Id, Status = ExamPlanStatus.Draft });
        var published = await api.Add(new ExamPlan { Name = "published", AcademicTermId = term.Id, Status = ExamPlanStatus.Published });
        Guid[] mine = [old.Id, draft.Id, published.Id];
        // Keeps only this test's three plans from a list the shared fixture database may have
        // filled with others.
        async Task<IEnumerable<Guid>> List(string role) =>
            (await api.Client(role).GetFromJsonAsync<List<PlanRow>>("api/exams"))!.Select(x => x.Id).Where(mine.Contains);

        // CollegeAdmin also sees the Draft plan, while Student does not. Teacher asking for the
        // Draft plan directly gets 404, not 403.
        Assert.Equal([published.Id, draft.Id, old.Id], await List("CollegeAdmin"));
        Assert.Equal([published.Id, old.Id], await List("Student"));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("Teacher").GetAsync($"api/exams/plans/{draft.Id}")).StatusCode);
    }

    [Fact]
    public async Task Plan_gives_a_page_of_sessions_with_rooms_seats_invigilators_and_roster_counts_by_allocation()
    {
        var (task, term) = await TaskAsync();
        var college = await api.College();
        // The roster has two sources. inClass is in a class linked to the task, and enrolled
        // reaches it through an enrollment. The suspended classmate is left out. inClass is also
        // enrolled yet counted once, so RosterCount is 2.
        var inClass = await api.Student(college.Id);
        await api.Add(new Student { AdministrativeClassId = inClass.AdministrativeClassId, Status = StudentStatus.Suspended });
        var enrolled = await api.Student(college.Id);
        await api.Add(new TeachingTaskClass { TeachingTaskId = task.Id, AdministrativeClassId = inClass.AdministrativeClassId });
        // The offering's round is created inline in the same term, with no status set.
        var offering = await api.Add(new CourseSelectionOffering { CourseSelectionRound = new() { AcademicTermId = term.Id }, TeachingTaskId = task.Id });
        foreach (var student in new[] { inClass, enrolled })
        {
            await api.Add(new CourseEnrollment { CourseSelectionOfferingId = offering.Id, StudentId = student.Id, Status = CourseEnrollmentStatus.Enrolled });
        }

        var teacher = await api.Teacher(college.Id);
        var classroom = await api.Add(new Classroom { Name = "A101", Building = new Building { Campus = new Campus() } });
        // complete gets two seats and one invigilator, as required. understaffed has a seat but
        // needs 2 invigilators while the room has 1. bare gets no room at all.
        ExamSession complete = NewSession(task, 10), understaffed = NewSession(task, 11, 2), bare = NewSession(task, 12);
        var plan = await api.Add(new ExamPlan { AcademicTermId = term.Id, Status = ExamPlanStatus.Published, Sessions = [complete, understaffed, bare] });
        // One room is linked to two sessions, so it reads as shared. complete holds 2 of the
        // room's 3 seats, and those are the SeatCount and TotalSeatCount asserted below.
        await api.Add(new ExamRoom
        {
            ExamPlanId = plan.Id, ClassroomId = classroom.Id,
            Seats = [new() { ExamSessionId = complete.Id }, new() { ExamSessionId = complete.Id }, new() { ExamSessionId = understaffed.Id }],
            SessionLinks = [new() { ExamSessionId = complete.Id }, new() { ExamSessionId = understaffed.Id }],
            Invigilators = [new() { TeacherId = teacher.Id }]
        });
        var client = api.Client("Student");
        async Task<Plan> Get(string query) => (await client.GetFromJsonAsync<Plan>($"api/exams/plans/{plan.Id}?{query}"))!;

        // Page size is raised to 10 and a page past the end snaps to the last one.
        var all = await Get("page=4&pageSize=3");
        // Three sessions fit on one page of 10, so the requested page 4 becomes page 1.
        Assert.Equal((3, 3, 1, 10), (all.TotalSessionCount, all.Total, all.Page, all.PageSize));
        Assert.Equal([complete.Id, understaffed.Id, bare.Id], all.Sessions.Select(x => x.Id));
        Assert.All(all.Sessions, x => Assert.Equal(2, x.RosterCount));
        var room = Assert.Single(all.Sessions[0].Rooms);
        Assert.Equal((2, 3, true, teacher.Name), (room.SeatCount, room.TotalSeatCount, room.IsShared, Assert.Single(room.InvigilatorNames)));
        Assert.Empty(all.Sessions[2].Rooms);
        // Each allocation filter returns the sessions that still lack that thing: no room gives
        // only bare. Too few invigilators gives understaffed (1 of 2) and bare (0 of 1). complete
        // has both. Matching the value ignores case, as Room and invigilator show.
        Assert.Equal([bare.Id], (await Get("allocation=Room")).Sessions.Select(x => x.Id));
        Assert.Equal([understaffed.Id, bare.Id], (await Get("allocation=invigilator")).Sessions.Select(x => x.Id));
        Assert.Equal([complete.Id], (await Get("allocation=complete")).Sessions.Select(x => x.Id));
        // An allocation value outside the known set answers 400 rather than being ignored.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"api/exams/plans/{plan.Id}?allocation=none")).StatusCode);
    }
}
