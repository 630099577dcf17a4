/*
 * Tests the teaching-task API end to end against one shared ApiFactory: fetching a single task,
 * generating one task per class for a general course, listing with paging and filters, and the
 * option and staffing-preview endpoints. Each test builds its own colleges, terms, courses and
 * classes through helper methods, calls the API with a client of a given role and scope, and then
 * checks either the JSON reply or the saved rows read back through the database context. Because
 * the fixture and its database are shared by every test in the class, rows from other tests
 * remain, so assertions are narrowed by course id or term id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jiaowu.Api.Contracts;
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

/// <summary>
/// IClassFixture gives every test the same ApiFactory instance, so data piles up across tests; the
/// random course codes and fresh colleges keep one test's rows from matching another test's
/// filters.
/// </summary>
public sealed class TeachingTaskTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Every generation test posts to this one route; the request body alone decides publish, reuse
    /// and copy behaviour.
    /// </summary>
    private const string Generate = "api/teaching-tasks/by-courses/generate";

    /// <summary>
    /// Adds a new Major in the given college for every call, then an enabled class under it holding
    /// one student per status passed, so a test controls exactly which statuses are present.
    /// </summary>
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
    /// An enabled term, the only current one, and an enabled GeneralRequired course of 32 regular hours (2 a week over 16 weeks).
    /// </summary>
    private async Task<(AcademicTerm Term, Course Course)> TermAndCourseAsync(Guid collegeId, CourseNature nature = CourseNature.GeneralRequired)
    {
        // The term helper is assumed to return an enabled term, as the summary above states.
        var term = await api.Term();
        // Earlier tests leave other terms behind, and some may be current; clearing IsCurrent on
        // all but this one makes it the only current term, which the planning-result test depends
        // on.
        await api.Db(db => db.AcademicTerms.Where(x => x.Id != term.Id).ExecuteUpdateAsync(x => x.SetProperty(t => t.IsCurrent, false)));
        var course = await api.Course(collegeId, "GE-" + Guid.NewGuid().ToString("N")[..6]);
        // ExecuteUpdateAsync writes straight to the database, so the returned course object keeps
        // its earlier Nature value in memory; callers use only its Id, Code and Name.
        await api.Db(db => db.Courses.Where(x => x.Id == course.Id).ExecuteUpdateAsync(x => x.SetProperty(c => c.Nature, nature)));
        return (term, course);
    }

    /// <summary>
    /// The defaults of weeks 1 to 16 at 2 hours a week agree with the course's 32 hours, so a test
    /// only needs to pass the one value it wants to break. Every request carries a single schedule
    /// item.
    /// </summary>
    private static PublicCourseTaskGenerationRequest Request(
        AcademicTerm term, Course course, Guid[] classIds, bool publish = false, bool reuse = false,
        PublicCourseCopiedTaskEditMode editMode = default, int startWeek = 1, int endWeek = 16, int weeklyHours = 2) =>
        new(term.Id, course.Id, startWeek, endWeek, weeklyHours, classIds,
            [new PublicCourseTaskScheduleItem(1, 3, 4, null, null, "B1", "101", null, null, "Zhang")], publish, reuse, editMode);

    /// <summary>
    /// Includes Classes and Schedules because the assertions read them, and orders by TaskNumber so
    /// positional checks such as PC001 before PC002 are stable.
    /// </summary>
    private Task<List<TeachingTask>> TasksAsync(Guid courseId) => api.Db(db => db.TeachingTasks
        .Include(x => x.Classes).Include(x => x.Schedules).Where(x => x.CourseId == courseId).OrderBy(x => x.TaskNumber).ToListAsync());

    [Fact]
    public async Task Get_gives_a_task_in_scope_with_teachers_primary_first_and_active_students_or_404()
    {
        var college = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var administrativeClass = await ClassAsync(college.Id, "G1", StudentStatus.Active, StudentStatus.Active, StudentStatus.Suspended);
        // Second is added first and has teacher number A1, which sorts before Z9, so neither
        // insertion order nor number order would put Primary first; only the IsPrimary flag can.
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
        // Two because the class holds two Active students and one Suspended student, and the
        // Suspended one is not counted.
        Assert.Equal(2, json.GetProperty("classes")[0].GetProperty("studentCount").GetInt32());
        Assert.Equal(term.Name, json.GetProperty("termName").GetString());
        var other = await api.College();
        // A college admin from another college gets 404 rather than 403, so a task outside the
        // caller's scope cannot be told apart from one that does not exist.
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

        // The class list repeats second and puts it before first; the check below expects just two
        // tasks, with PC001 going to P1, so duplicates collapse and numbering does not follow
        // request order.
        var response = await client.PostAsJsonAsync(Generate, Request(term, course, [second.Id, first.Id, second.Id], publish: true));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var tasks = await TasksAsync(course.Id);
        Assert.Equal(["PC001", "PC002"], tasks.Select(x => x.TaskNumber));
        Assert.Equal([first.Id, second.Id], tasks.Select(x => x.Classes.Single().AdministrativeClassId));
        // 32 total hours is 2 hours a week times 16 weeks (1 to 16); the name is taken from the
        // course and PublishedBy from the calling user.
        Assert.All(tasks, x => Assert.Equal((TeachingTaskStatus.Published, userId, course.Name, 32), (x.Status, x.PublishedBy, x.Name, x.TotalHours)));
        Assert.NotNull(tasks[0].PublishedAt);
        var classLink = tasks[0].Classes.Single();
        // The snapshot count is 1 because P1 holds one Active and one Withdrawn student.
        Assert.Equal(("P1", "Class P1", 1), (classLink.ClassCodeSnapshot, classLink.ClassNameSnapshot, classLink.StudentCountSnapshot));
        var schedule = tasks[0].Schedules.Single();
        Assert.Equal((2, "101", "第1-16周"), (schedule.LessonCount, schedule.Room, schedule.WeekText));
        // Checks that the caller can read a task just generated through the normal get endpoint.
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
        // The first run publishes a task for the taught class only, so the second run finds
        // exactly one existing task.
        await client.PostAsJsonAsync(Generate, Request(term, course, [taught.Id], publish: true));

        // Reuse without publish: the published task of the taught class is returned under
        // reusedTasks, and only the fresh class gets a new task, saved as a draft.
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

        // With AllowEdits and no earlier task for the class, the run still saves a task marked as
        // a copied public course task and lists it under generatedTasks, not reusedTasks.
        var json = await (await api.Client("AcademicAdmin").PostAsJsonAsync(Generate,
            Request(term, course, [administrativeClass.Id], reuse: true, editMode: PublicCourseCopiedTaskEditMode.AllowEdits)))
            .Content.ReadFromJsonAsync<JsonElement>();

        var task = Assert.Single(await TasksAsync(course.Id));
        Assert.True(task.IsCopiedPublicCourseTask);
        Assert.Equal(task.Id, json.GetProperty("generatedTasks").EnumerateArray().Single().GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Generate_with_copies_reuses_the_copy_a_former_run_made()
    {
        var college = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var administrativeClass = await ClassAsync(college.Id, "K1");
        var client = api.Client("AcademicAdmin");
        var request = Request(term, course, [administrativeClass.Id], publish: true, reuse: true, editMode: PublicCourseCopiedTaskEditMode.AllowEdits);
        // Sending the identical request a second time must find the copy made by the first run
        // rather than creating another one.
        await client.PostAsJsonAsync(Generate, request);

        var json = await (await client.PostAsJsonAsync(Generate, request)).Content.ReadFromJsonAsync<JsonElement>();

        var task = Assert.Single(await TasksAsync(course.Id));
        Assert.Equal(task.Id, json.GetProperty("reusedTasks").EnumerateArray().Single().GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Generate_reuses_the_draft_of_the_class_as_a_draft_and_publishes_it_when_asked()
    {
        var college = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        var administrativeClass = await ClassAsync(college.Id, "D1");
        var userId = Guid.NewGuid();
        var client = api.Client("AcademicAdmin", userId: userId);
        // The first run, with no publish flag, leaves a draft for the class.
        await client.PostAsJsonAsync(Generate, Request(term, course, [administrativeClass.Id]));

        // The second run reuses that draft and reports its status as "draft"; the third run asks
        // to publish and reuses the same row, so only one task exists at the end, now published by
        // the calling user.
        var kept = await (await client.PostAsJsonAsync(Generate, Request(term, course, [administrativeClass.Id], reuse: true)))
            .Content.ReadFromJsonAsync<JsonElement>();
        await client.PostAsJsonAsync(Generate, Request(term, course, [administrativeClass.Id], publish: true, reuse: true));

        Assert.Equal("draft", kept.GetProperty("reusedTasks")[0].GetProperty("status").GetString());
        var task = Assert.Single(await TasksAsync(course.Id));
        Assert.Equal((TeachingTaskStatus.Published, userId), (task.Status, task.PublishedBy));
    }

    [Fact]
    public async Task Generate_for_a_term_that_is_not_active_makes_drafts_though_publishing_is_asked()
    {
        var college = await api.College();
        var (_, course) = await TermAndCourseAsync(college.Id);
        // This term is not current, so asking to publish produces a "planning" result and drafts
        // instead of published tasks.
        var nextTerm = await api.Term(isCurrent: false);
        var administrativeClass = await ClassAsync(college.Id, "N1");

        var json = await (await api.Client("AcademicAdmin").PostAsJsonAsync(Generate, Request(nextTerm, course, [administrativeClass.Id], publish: true)))
            .Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal("planning", json.GetProperty("resultType").GetString());
        Assert.Equal(TeachingTaskStatus.Draft, Assert.Single(await TasksAsync(course.Id)).Status);
    }

    [Fact]
    public async Task Generate_refuses_bad_weeks_term_hours_nature_scope_and_classes_writing_nothing()
    {
        var college = await api.College();
        var other = await api.College();
        var (term, course) = await TermAndCourseAsync(college.Id);
        // Here major names a MajorRequired Course, not a Major; generation accepts only
        // GeneralRequired courses, so posting with it is refused.
        var (_, major) = await TermAndCourseAsync(college.Id, CourseNature.MajorRequired);
        // This term is built with only a name, unlike the one returned by the term helper.
        var disabledTerm = await api.Add(new AcademicTerm { Name = "Disabled" });
        var mine = await ClassAsync(college.Id, "V1");
        var foreign = await ClassAsync(other.Id, "V2");
        var admin = api.Client("AcademicAdmin");
        async Task<HttpStatusCode> Post(PublicCourseTaskGenerationRequest request, HttpClient? client = null) =>
            (await (client ?? admin).PostAsJsonAsync(Generate, request)).StatusCode;

        // An end week before the start week is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [mine.Id], startWeek: 5, endWeek: 4)));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(disabledTerm, course, [mine.Id])));
        // Three hours a week does not match the course's 2 a week, so the hours check refuses it.
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [mine.Id], weeklyHours: 3)));
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, major, [mine.Id])));
        // An empty class list is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [])));
        // A college admin of a college that does not own the course is refused with 403 instead of
        // 400.
        Assert.Equal(HttpStatusCode.Forbidden, await Post(Request(term, course, [mine.Id]), api.Client("CollegeAdmin", other.Id)));
        // An owning college admin who mixes in a class from another college gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Post(Request(term, course, [mine.Id, foreign.Id]), api.Client("CollegeAdmin", college.Id)));
        // None of the refused requests may have saved a task for the course.
        Assert.Empty(await TasksAsync(course.Id));
    }

    private const string Tasks = "api/teaching-tasks";

    /// <summary>
    /// Holds every entity SetupAsync creates so list and option tests can refer to them by role.
    /// </summary>
    private sealed record Setup(College College, College Other, AcademicTerm Term, Course Course, Course General,
        AdministrativeClass Cohort, Teacher Teacher, Classroom Small, Classroom Big, TeachingTask Staffed, TeachingTask Bare);

    /// <summary>
    /// In a new term: S1 of a MajorRequired course (college CS) with a teacher, class K1, two allowed
    /// rooms and 45 students; then B1 of a GeneralRequired course (college Math) with nothing.
    /// </summary>
    private async Task<Setup> SetupAsync()
    {
        var college = await api.College("CS");
        var other = await api.College("Math");
        var term = await api.Term();
        var course = await api.Course(college.Id, "DS-" + Guid.NewGuid().ToString("N")[..6]);
        var general = await api.Course(other.Id, "MA-" + Guid.NewGuid().ToString("N")[..6]);
        // Only the Math course becomes GeneralRequired; the CS course keeps its default nature, so
        // nature filters can tell the two apart.
        await api.Db(db => db.Courses.Where(x => x.Id == general.Id)
            .ExecuteUpdateAsync(x => x.SetProperty(c => c.Nature, CourseNature.GeneralRequired)));
        var major = await api.Add(new Major { CollegeId = college.Id });
        var cohort = await api.Add(new AdministrativeClass { Code = "K1", Name = "Class K1", Grade = 2026, MajorId = major.Id });
        var teacher = await api.Add(new Teacher { TeacherNumber = "T1", Name = "Wang", CollegeId = college.Id, Status = TeacherStatus.Active });
        var building = await api.Add(new Building { Name = "B", Campus = new Campus { Name = "Main" } });
        var small = await api.Add(new Classroom { Name = "101", BuildingId = building.Id, Capacity = 30 });
        var big = await api.Add(new Classroom { Name = "201", BuildingId = building.Id, Capacity = 120 });
        // 45 expected students is more than room 101's 30 seats and less than room 201's 120,
        // which the room checks depend on.
        var staffed = await api.Add(new TeachingTask
        {
            TaskNumber = "S1", Name = "Staffed", CourseId = course.Id, AcademicTermId = term.Id, ExpectedStudentCount = 45, WeeklyHours = 2,
            Teachers = [new() { TeacherId = teacher.Id, IsPrimary = true }],
            Classes = [new() { AdministrativeClassId = cohort.Id }],
            AllowedClassrooms = [new() { ClassroomId = small.Id }, new() { ClassroomId = big.Id }]
        });
        // Bare has no teachers, classes or allowed rooms, so it is the counterpart to Staffed in
        // every status filter.
        var bare = await api.Add(new TeachingTask { TaskNumber = "B1", Name = "Bare", CourseId = general.Id, AcademicTermId = term.Id });
        return new(college, other, term, course, general, cohort, teacher, small, big, staffed, bare);
    }

    private async Task<string[]> CodesAsync(Setup s, string query, HttpClient? client = null)
    {
        // Every query is scoped to the setup's own term, so tasks left by other tests never
        // appear; the result is the teachingClassCode values in list order.
        var json = await (client ?? api.Client("AcademicAdmin")).GetFromJsonAsync<JsonElement>($"{Tasks}?semesterId={s.Term.Id}&{query}");
        return json.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("teachingClassCode").GetString()!).ToArray();
    }

    /// <summary>
    /// Returns only the "data" property, because these option endpoints wrap their payload in it.
    /// </summary>
    private async Task<JsonElement> DataAsync(string url) =>
        (await api.Client("AcademicAdmin").GetFromJsonAsync<JsonElement>(url)).GetProperty("data");

    [Fact]
    public async Task List_pages_the_tasks_in_scope_as_responses_and_refuses_bad_pages()
    {
        var s = await SetupAsync();
        var admin = api.Client("AcademicAdmin");

        // Two tasks exist in this term, so page 2 of size 1 holds a single item, and that item is
        // S1, which means B1 comes first in the list order.
        var json = await admin.GetFromJsonAsync<JsonElement>($"{Tasks}?semesterId={s.Term.Id}&page=2&pageSize=1");

        Assert.Equal(2, json.GetProperty("total").GetInt32());
        var item = json.GetProperty("items").EnumerateArray().Single();
        // The student count is 45, from ExpectedStudentCount, even though the class has no
        // students; the department name is that of the owning college.
        Assert.Equal(("S1", s.Term.Name, s.Course.Code, "CS", 45),
            (item.GetProperty("teachingClassCode").GetString(), item.GetProperty("semesterName").GetString(),
                item.GetProperty("courseCode").GetString(), item.GetProperty("departmentName").GetString(), item.GetProperty("studentCount").GetInt32()));
        Assert.Equal("Wang", item.GetProperty("teachers")[0].GetProperty("name").GetString());
        Assert.Equal(2026, item.GetProperty("classes")[0].GetProperty("cohortEnrollmentYear").GetInt32());
        // A CS college admin sees S1 only, because B1's course belongs to the Math college.
        Assert.Equal(["S1"], await CodesAsync(s, "", api.Client("CollegeAdmin", s.College.Id)));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"{Tasks}?page=0")).StatusCode);
        // A page of 0 and a page size of 101 are both outside the accepted ranges.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"{Tasks}?pageSize=101")).StatusCode);
    }

    [Fact]
    public async Task List_filters_drop_bad_ids_and_natures_and_or_the_text_filters()
    {
        var s = await SetupAsync();

        // Unparseable department ids are dropped and the valid one is still applied; a list
        // containing only bad ids gives no match rather than no filter.
        Assert.Equal(["B1"], await CodesAsync(s, $"departmentId=bad,{s.Other.Id}"));
        Assert.Empty(await CodesAsync(s, "departmentId=bad"));
        Assert.Empty(await CodesAsync(s, "courseNature=nope"));
        // Unknown natures are dropped in the same way, and "generalrequired" matches regardless of
        // case.
        Assert.Equal(["B1"], await CodesAsync(s, "courseNature=nope,generalrequired"));
        // The keyword matches S1's name "Staffed" and the class code matches B1; both come back,
        // so text filters are combined with OR.
        Assert.Equal(["B1", "S1"], await CodesAsync(s, "keyword=Staff&classCode=B1"));
        Assert.Equal(["S1"], await CodesAsync(s, $"courseName=x,{Uri.EscapeDataString(s.Course.Name)}"));
        // An unparseable cohort id, unlike department ids, leaves the list unfiltered and both
        // tasks come back.
        Assert.Equal(["B1", "S1"], await CodesAsync(s, "cohortId=junk"));
        Assert.Equal(["S1"], await CodesAsync(s, $"cohortId={s.Cohort.Id}"));
        // Only B1 has no teachers, and only S1 has allowed classrooms.
        Assert.Equal(["B1"], await CodesAsync(s, "teacherStatus=missing"));
        Assert.Equal(["S1"], await CodesAsync(s, "classRoomStatus=Assigned"));
    }

    [Fact]
    public async Task Department_scheme_options_give_each_college_the_courses_of_its_plans()
    {
        var s = await SetupAsync();
        // The plan targets the cohort's major and its grade 2026, listing the Math course first
        // and the CS course second.
        await api.Add(new CurriculumPlan
        {
            Name = "Plan", Version = "1", EffectiveGrade = 2026, MajorId = s.Cohort.MajorId, Status = CurriculumPlanStatus.Published,
            Modules = [new() { Code = "M", Name = "M", Courses = [new() { CourseId = s.General.Id }, new() { CourseId = s.Course.Id }] }]
        });
        // Picks the entry for the CS college out of the reply and returns its course ids in reply
        // order.
        async Task<Guid[]> CoursesAsync(string query) => (await DataAsync($"{Tasks}/department-scheme-options?semesterId={s.Term.Id}{query}"))
            .EnumerateArray().Single(x => x.GetProperty("departmentId").GetGuid() == s.College.Id)
            .GetProperty("schemeCourseMappings").EnumerateArray().Select(x => x.GetProperty("courseId").GetGuid()).ToArray();

        // The reply lists the CS course before the Math course, which is the reverse of the module
        // order.
        Assert.Equal([s.Course.Id, s.General.Id], await CoursesAsync(""));
        Assert.Equal([s.General.Id], await CoursesAsync($"&courseId={s.General.Id}"));
        Assert.Equal(HttpStatusCode.NotFound,
            (await api.Client("AcademicAdmin").GetAsync($"{Tasks}/department-scheme-options?semesterId={Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Course_options_give_its_term_tasks_active_college_teachers_with_load_and_rooms_that_seat_it()
    {
        var s = await SetupAsync();
        // A retired teacher is added to the same college and must not show up among the offered
        // teachers.
        await api.Teacher(s.College.Id, TeacherStatus.Retired);
        var course = $"{Tasks}/courses/{s.Course.Id}";

        var task = (await DataAsync($"{course}/options?semesterId={s.Term.Id}")).GetProperty("teachingClasses").EnumerateArray().Single();
        var teachers = (await DataAsync($"{course}/teachers?semesterId={s.Term.Id}")).EnumerateArray()
            .Select(x => (x.GetProperty("teacherId").GetGuid(), x.GetProperty("taskCount").GetInt32(), x.GetProperty("weeklyHours").GetInt32()));
        var rooms = (await DataAsync($"{course}/classrooms?semesterId={s.Term.Id}")).EnumerateArray().Select(x => x.GetProperty("classroomId").GetGuid()).ToList();

        Assert.Equal(("S1", "K1"), (task.GetProperty("teachingClassCode").GetString(), task.GetProperty("classes")[0].GetProperty("cohortCode").GetString()));
        // Only the active teacher is offered, with one task and the 2 weekly hours taken from
        // Staffed.
        Assert.Equal([(s.Teacher.Id, 1, 2)], teachers);
        // Room 201 seats the 45 expected students and room 101 does not; Contains is used because
        // rooms from other tests may also be listed.
        Assert.Contains(s.Big.Id, rooms);
        Assert.DoesNotContain(s.Small.Id, rooms);
        Assert.Equal(HttpStatusCode.NotFound,
            (await api.Client("AcademicAdmin").GetAsync($"{Tasks}/courses/{Guid.NewGuid()}/teachers?semesterId={s.Term.Id}")).StatusCode);
    }

    [Fact]
    public async Task Staffing_preview_sets_teachers_and_rooms_against_the_students_or_404()
    {
        var s = await SetupAsync();

        var staffed = await DataAsync($"{Tasks}/{s.Staffed.Id}/staffing-preview");
        var bare = await DataAsync($"{Tasks}/{s.Bare.Id}/staffing-preview");

        Assert.Equal((2, 2), (staffed.GetProperty("teacherStatus").GetInt32(), staffed.GetProperty("classroomStatus").GetInt32()));
        // Each allowed room is marked by whether its capacity covers the 45 students: 30 seats
        // fall short and 120 are enough.
        Assert.Equal([("101", false), ("201", true)], staffed.GetProperty("classrooms").EnumerateArray()
            .Select(x => (x.GetProperty("name").GetString(), x.GetProperty("seatsStudents").GetBoolean())));
        // Bare, with no teachers or rooms, reports different status values from Staffed.
        Assert.Equal((1, 1), (bare.GetProperty("teacherStatus").GetInt32(), bare.GetProperty("classroomStatus").GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("AcademicAdmin").GetAsync($"{Tasks}/{Guid.NewGuid()}/staffing-preview")).StatusCode);
    }
}
