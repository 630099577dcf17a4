using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class TeachingTaskListTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    private const string Tasks = "api/teaching-tasks";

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
        await api.Db(db => db.Courses.Where(x => x.Id == general.Id)
            .ExecuteUpdateAsync(x => x.SetProperty(c => c.Nature, CourseNature.GeneralRequired)));
        var major = await api.Add(new Major { CollegeId = college.Id });
        var cohort = await api.Add(new AdministrativeClass { Code = "K1", Name = "Class K1", Grade = 2026, MajorId = major.Id });
        var teacher = await api.Add(new Teacher { TeacherNumber = "T1", Name = "Wang", CollegeId = college.Id, Status = TeacherStatus.Active });
        var building = await api.Add(new Building { Name = "B", Campus = new Campus { Name = "Main" } });
        var small = await api.Add(new Classroom { Name = "101", BuildingId = building.Id, Capacity = 30 });
        var big = await api.Add(new Classroom { Name = "201", BuildingId = building.Id, Capacity = 120 });
        var staffed = await api.Add(new TeachingTask
        {
            TaskNumber = "S1", Name = "Staffed", CourseId = course.Id, AcademicTermId = term.Id, ExpectedStudentCount = 45, WeeklyHours = 2,
            Teachers = [new() { TeacherId = teacher.Id, IsPrimary = true }],
            Classes = [new() { AdministrativeClassId = cohort.Id }],
            AllowedClassrooms = [new() { ClassroomId = small.Id }, new() { ClassroomId = big.Id }]
        });
        var bare = await api.Add(new TeachingTask { TaskNumber = "B1", Name = "Bare", CourseId = general.Id, AcademicTermId = term.Id });
        return new(college, other, term, course, general, cohort, teacher, small, big, staffed, bare);
    }

    private async Task<string[]> CodesAsync(Setup s, string query, HttpClient? client = null)
    {
        var json = await (client ?? api.Client("AcademicAdmin")).GetFromJsonAsync<JsonElement>($"{Tasks}?semesterId={s.Term.Id}&{query}");
        return json.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("teachingClassCode").GetString()!).ToArray();
    }

    private async Task<JsonElement> DataAsync(string url) =>
        (await api.Client("AcademicAdmin").GetFromJsonAsync<JsonElement>(url)).GetProperty("data");

    [Fact]
    public async Task List_pages_the_tasks_in_scope_as_responses_and_refuses_bad_pages()
    {
        var s = await SetupAsync();
        var admin = api.Client("AcademicAdmin");

        var json = await admin.GetFromJsonAsync<JsonElement>($"{Tasks}?semesterId={s.Term.Id}&page=2&pageSize=1");

        Assert.Equal(2, json.GetProperty("total").GetInt32());
        var item = json.GetProperty("items").EnumerateArray().Single();
        Assert.Equal(("S1", s.Term.Name, s.Course.Code, "CS", 45),
            (item.GetProperty("teachingClassCode").GetString(), item.GetProperty("semesterName").GetString(),
                item.GetProperty("courseCode").GetString(), item.GetProperty("departmentName").GetString(), item.GetProperty("studentCount").GetInt32()));
        Assert.Equal("Wang", item.GetProperty("teachers")[0].GetProperty("name").GetString());
        Assert.Equal(2026, item.GetProperty("classes")[0].GetProperty("cohortEnrollmentYear").GetInt32());
        Assert.Equal(["S1"], await CodesAsync(s, "", api.Client("CollegeAdmin", s.College.Id)));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"{Tasks}?page=0")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"{Tasks}?pageSize=101")).StatusCode);
    }

    [Fact]
    public async Task List_filters_drop_bad_ids_and_natures_and_or_the_text_filters()
    {
        var s = await SetupAsync();

        Assert.Equal(["B1"], await CodesAsync(s, $"departmentId=bad,{s.Other.Id}"));
        Assert.Empty(await CodesAsync(s, "departmentId=bad"));
        Assert.Empty(await CodesAsync(s, "courseNature=nope"));
        Assert.Equal(["B1"], await CodesAsync(s, "courseNature=nope,generalrequired"));
        Assert.Equal(["B1", "S1"], await CodesAsync(s, "keyword=Staff&classCode=B1"));
        Assert.Equal(["S1"], await CodesAsync(s, $"courseName=x,{Uri.EscapeDataString(s.Course.Name)}"));
        Assert.Equal(["B1", "S1"], await CodesAsync(s, "cohortId=junk"));
        Assert.Equal(["S1"], await CodesAsync(s, $"cohortId={s.Cohort.Id}"));
        Assert.Equal(["B1"], await CodesAsync(s, "teacherStatus=missing"));
        Assert.Equal(["S1"], await CodesAsync(s, "classRoomStatus=Assigned"));
    }

    [Fact]
    public async Task Department_scheme_options_give_each_college_the_courses_of_its_plans()
    {
        var s = await SetupAsync();
        await api.Add(new CurriculumPlan
        {
            Name = "Plan", Version = "1", EffectiveGrade = 2026, MajorId = s.Cohort.MajorId, Status = CurriculumPlanStatus.Published,
            Modules = [new() { Code = "M", Name = "M", Courses = [new() { CourseId = s.General.Id }, new() { CourseId = s.Course.Id }] }]
        });
        async Task<Guid[]> CoursesAsync(string query) => (await DataAsync($"{Tasks}/department-scheme-options?semesterId={s.Term.Id}{query}"))
            .EnumerateArray().Single(x => x.GetProperty("departmentId").GetGuid() == s.College.Id)
            .GetProperty("schemeCourseMappings").EnumerateArray().Select(x => x.GetProperty("courseId").GetGuid()).ToArray();

        Assert.Equal([s.Course.Id, s.General.Id], await CoursesAsync(""));
        Assert.Equal([s.General.Id], await CoursesAsync($"&courseId={s.General.Id}"));
        Assert.Equal(HttpStatusCode.NotFound,
            (await api.Client("AcademicAdmin").GetAsync($"{Tasks}/department-scheme-options?semesterId={Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Course_options_give_its_term_tasks_active_college_teachers_with_load_and_rooms_that_seat_it()
    {
        var s = await SetupAsync();
        await api.Teacher(s.College.Id, TeacherStatus.Retired);
        var course = $"{Tasks}/courses/{s.Course.Id}";

        var task = (await DataAsync($"{course}/options?semesterId={s.Term.Id}")).GetProperty("teachingClasses").EnumerateArray().Single();
        var teachers = (await DataAsync($"{course}/teachers?semesterId={s.Term.Id}")).EnumerateArray()
            .Select(x => (x.GetProperty("teacherId").GetGuid(), x.GetProperty("taskCount").GetInt32(), x.GetProperty("weeklyHours").GetInt32()));
        var rooms = (await DataAsync($"{course}/classrooms?semesterId={s.Term.Id}")).EnumerateArray().Select(x => x.GetProperty("classroomId").GetGuid()).ToList();

        Assert.Equal(("S1", "K1"), (task.GetProperty("teachingClassCode").GetString(), task.GetProperty("classes")[0].GetProperty("cohortCode").GetString()));
        Assert.Equal([(s.Teacher.Id, 1, 2)], teachers);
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
        Assert.Equal([("101", false), ("201", true)], staffed.GetProperty("classrooms").EnumerateArray()
            .Select(x => (x.GetProperty("name").GetString(), x.GetProperty("seatsStudents").GetBoolean())));
        Assert.Equal((1, 1), (bare.GetProperty("teacherStatus").GetInt32(), bare.GetProperty("classroomStatus").GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("AcademicAdmin").GetAsync($"{Tasks}/{Guid.NewGuid()}/staffing-preview")).StatusCode);
    }
}
