/*
 * Exercises the academic plan endpoint for one student: reading a placement built from the
 * published curriculum plan, shifting it by a semester offset, storing a manual plan with PUT, and
 * the status codes for scope, role and input errors. StudentWithPlanAsync builds the data each
 * test starts from, GradeAsync adds grade rows, and Placement flattens a result into (semester,
 * course) pairs for comparison. All tests share one ApiFactory database, so each builds its own
 * college, student and courses.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Services;

namespace Jiaowu.Api.Tests;

public sealed class AcademicPlanningTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// A student of grade 2025 whose major's plan (40 required credits) holds three 2-credit
    /// courses recommended for semesters 1, 2 and 2.
    /// </summary>
    private async Task<(Guid CollegeId, Guid StudentId, Course[] Courses, string Url)> StudentWithPlanAsync()
    {
        var college = await api.College();
        var major = await api.Add(new Major { CollegeId = college.Id });
        var administrativeClass = await api.Add(new AdministrativeClass { MajorId = major.Id, Grade = 2025 });
        var student = await api.Add(new Student { AdministrativeClassId = administrativeClass.Id, Status = StudentStatus.Active });
        // A random six-character prefix keeps course codes distinct between tests that share the
        // fixture's database.
        var prefix = Guid.NewGuid().ToString("N")[..6];
        Course[] courses = [await api.Course(college.Id, prefix + "1"), await api.Course(college.Id, prefix + "2"), await api.Course(college.Id, prefix + "3")];
        var module = new CurriculumModule { Code = "M1", Name = "Core", RequiredCredits = 40 };
        // The first course gets semester 1 and the other two semester 2, giving the 1, 2, 2 layout
        // the assertions expect.
        module.Courses.AddRange(courses.Select((x, i) => new CurriculumCourse { CourseId = x.Id, RecommendedSemester = i == 0 ? 1 : 2 }));
        await api.Add(new CurriculumPlan
        {
            Name = "Plan", Version = "v1", EffectiveGrade = 2025, MajorId = major.Id, Status = CurriculumPlanStatus.Published, Modules = [module]
        });
        return (college.Id, student.Id, courses, $"api/schools/{college.Id}/students/{student.Id}/academic-plan");
    }

    /// <summary>
    /// Each call creates its own term, teaching task and sheet, so no two grades share a sheet; the
    /// sheet status decides whether the score counts.
    /// </summary>
    private async Task GradeAsync(Guid courseId, Guid studentId, GradeSheetStatus status, decimal score)
    {
        var task = await api.TeachingTask(courseId, (await api.Term()).Id);
        var sheet = await api.Add(new GradeSheet { TeachingTaskId = task.Id, Status = status });
        await api.Add(new GradeRecord { GradeSheetId = sheet.Id, StudentId = studentId, TotalScore = score });
    }

    /// <summary>
    /// Pairs keep the result's order, so assertions also check the ordering of semesters and
    /// courses.
    /// </summary>
    private static IEnumerable<(int, Guid)> Placement(AcademicPlanningResult plan) =>
        plan.Semesters.SelectMany(semester => semester.Courses.Select(course => (semester.Semester, course.CourseId)));

    [Fact]
    public async Task Get_places_the_curriculum_by_semester_and_marks_courses_passed_in_published_grades()
    {
        var (_, studentId, courses, url) = await StudentWithPlanAsync();
        // Only the first grade counts as passed: the second sheet is approved but not published,
        // and the third is published with 59.
        await GradeAsync(courses[0].Id, studentId, GradeSheetStatus.Published, 85);
        await GradeAsync(courses[1].Id, studentId, GradeSheetStatus.Approved, 90);
        await GradeAsync(courses[2].Id, studentId, GradeSheetStatus.Published, 59);

        var plan = await api.Client("Leader").GetFromJsonAsync<AcademicPlanningResult>(url);

        Assert.Equal([(1, courses[0].Id), (2, courses[1].Id), (2, courses[2].Id)], Placement(plan!));
        Assert.Equal([true, false, false], plan!.Semesters.SelectMany(x => x.Courses).Select(x => x.Passed));
        // Total 40 comes from the module's RequiredCredits, planned 6 is three 2-credit courses,
        // earned 2 is the single passed course, and the second semester holds two courses for 4
        // credits.
        Assert.Equal((false, 40m, 6m, 2m, 4m), (plan.IsManual, plan.TotalCredits, plan.PlannedCredits, plan.EarnedCredits, plan.Semesters[1].Credits));
    }

    [Fact]
    public async Task Get_shifts_semesters_by_the_offset_and_takes_the_requested_total()
    {
        var (collegeId, _, courses, url) = await StudentWithPlanAsync();

        // An offset of 2 moves semesters 1 and 2 to 3 and 4, and totalCredits=160 replaces the
        // module's 40.
        var plan = await api.Client("CollegeAdmin", collegeId).GetFromJsonAsync<AcademicPlanningResult>(
            url + "?totalCredits=160&requirementSemesterOffset=2");
        // With -1 the semesters would become 0 and 1, and the response lists semester 1 only.
        var earlier = await api.Client("CollegeAdmin", collegeId).GetFromJsonAsync<AcademicPlanningResult>(
            url + "?requirementSemesterOffset=-1");

        Assert.Equal([(3, courses[0].Id), (4, courses[1].Id), (4, courses[2].Id)], Placement(plan!));
        Assert.Equal(160m, plan!.TotalCredits);
        Assert.Equal([1], earlier!.Semesters.Select(x => x.Semester));
    }

    [Fact]
    public async Task Put_stores_a_manual_plan_that_replaces_the_placement()
    {
        var (_, _, courses, url) = await StudentWithPlanAsync();
        var client = api.Client("AcademicAdmin");

        // Terms are sent as 5 then 3; the response orders them 3 then 5 and holds only the courses
        // given, leaving out courses[1].
        var response = await client.PutAsJsonAsync(url, new AcademicPlanningRequest(
            [new AcademicPlanningTermRequest(5, [courses[2].Id]), new AcademicPlanningTermRequest(3, [courses[0].Id])]));
        // Reading with offset 4 returns the same placement as the PUT, so the offset does not
        // shift a stored manual plan; planned credits are the two chosen courses at 2 each.
        var stored = await client.GetFromJsonAsync<AcademicPlanningResult>(url + "?requirementSemesterOffset=4");

        var updated = await response.Content.ReadFromJsonAsync<AcademicPlanningResult>();
        Assert.Equal([(3, courses[0].Id), (5, courses[2].Id)], Placement(updated!));
        Assert.Equal((true, 4m), (stored!.IsManual, stored.PlannedCredits));
        Assert.Equal(Placement(updated!), Placement(stored));
    }

    [Fact]
    public async Task Get_refuses_schools_outside_the_scope_strangers_students_without_a_plan_and_a_negative_total()
    {
        var (collegeId, studentId, _, url) = await StudentWithPlanAsync();
        var other = await api.College("Other");
        var withoutPlan = await api.Student(collegeId);
        var admin = api.Client("AcademicAdmin");
        async Task<(HttpStatusCode, string)> Get(HttpClient client, string path)
        {
            var response = await client.GetAsync(path);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        // A college admin of another college, or any school id that does not exist, gets 404, and
        // a teacher gets 403.
        Assert.Equal(HttpStatusCode.NotFound, (await Get(api.Client("CollegeAdmin", other.Id), url)).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(admin, $"api/schools/{Guid.NewGuid()}/students/{studentId}/academic-plan")).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(api.Client("Teacher", collegeId), url)).Item1);
        // A school other than the student's college, an unknown student, a student whose major has
        // no plan and a negative total are each a 400 whose JSON body has an error property.
        foreach (var path in new[]
        {
            $"api/schools/{other.Id}/students/{studentId}/academic-plan",
            $"api/schools/{collegeId}/students/{Guid.NewGuid()}/academic-plan",
            $"api/schools/{collegeId}/students/{withoutPlan.Id}/academic-plan",
            url + "?totalCredits=-1"
        })
        {
            var (status, body) = await Get(admin, path);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("\"error\"", body);
        }
    }

    [Fact]
    public async Task Put_refuses_semesters_outside_1_to_30_unknown_or_repeated_courses_and_college_admins()
    {
        var (collegeId, _, courses, url) = await StudentWithPlanAsync();
        var admin = api.Client("SuperAdmin");
        Task<HttpResponseMessage> Put(HttpClient client, params AcademicPlanningTermRequest[] terms) =>
            client.PutAsJsonAsync(url, new AcademicPlanningRequest(terms));

        // Semester 31 is out of range, a random id is no known course, and the same course in two
        // terms is a repeat; each is 400, and a college admin gets 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await Put(admin, new AcademicPlanningTermRequest(31, [courses[0].Id]))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Put(admin, new AcademicPlanningTermRequest(1, [Guid.NewGuid()]))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Put(admin,
            new AcademicPlanningTermRequest(1, [courses[0].Id]), new AcademicPlanningTermRequest(2, [courses[0].Id]))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Put(api.Client("CollegeAdmin", collegeId), new AcademicPlanningTermRequest(1, [courses[0].Id]))).StatusCode);
        // The plan still reads as not manual, so none of the refused requests stored anything.
        Assert.False((await admin.GetFromJsonAsync<AcademicPlanningResult>(url))!.IsManual);
    }
}
