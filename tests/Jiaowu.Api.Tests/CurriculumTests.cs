/*
 * Tests the curriculum plan endpoints under api/curriculum-plans: listing, reading, cloning,
 * adding modules and courses, and freezing. PlanAsync seeds a plan holding one module with one
 * required course. Each test then reads or extends that plan through the API with a client for a
 * chosen role. Together the tests pin down that only a Draft plan accepts new modules and courses,
 * that freezing moves it to Published, and that unknown or retired courses answer 409 while
 * unknown plans or modules answer 404.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Application.Academic;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class CurriculumTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Seeds a college, a major, a course, and a plan whose only module M1 (sort order 1) holds
    /// that course for semester 2. The entities are returned after being added, so their Ids can be
    /// used in routes. The status defaults to Draft, so a plan can still be edited unless the
    /// caller asks otherwise.
    /// </summary>
    private async Task<(CurriculumPlan Plan, CurriculumModule Module, Course Course)> PlanAsync(
        CurriculumPlanStatus status = CurriculumPlanStatus.Draft)
    {
        var college = await api.College();
        var major = await api.Add(new Major { CollegeId = college.Id });
        // The course code takes the first six hex digits of a new Guid, so repeated calls on the
        // shared fixture database don't collide on code.
        var course = await api.Course(college.Id, "CP-" + Guid.NewGuid().ToString("N")[..6]);
        var module = new CurriculumModule { Code = "M1", Name = "Core", RequiredCredits = 10, SortOrder = 1 };
        module.Courses.Add(new CurriculumCourse { CourseId = course.Id, RecommendedSemester = 2, Type = CurriculumCourseType.Required });
        var plan = await api.Add(new CurriculumPlan
        {
            Name = "Plan", Version = "v1", EffectiveGrade = 2025, MajorId = major.Id, Status = status, Modules = [module]
        });
        return (plan, module, course);
    }

    [Fact]
    public async Task List_and_get_give_plans_with_modules_and_courses_or_404()
    {
        var (plan, _, course) = await PlanAsync();
        // A Student client is enough to read plans; the unauthenticated client further down gets
        // 401.
        var client = api.Client("Student");

        var all = await client.GetFromJsonAsync<List<CurriculumPlanDto>>("api/curriculum-plans");
        var one = await client.GetFromJsonAsync<CurriculumPlanDto>($"api/curriculum-plans/{plan.Id}");

        Assert.Contains(all!, x => x.Id == plan.Id);
        // Each course row in the DTO joins in fields from the course itself: its code, and its
        // credits, which read back as 2 for the helper-built course. RecommendedSemester comes
        // from the module entry.
        Assert.Equal((course.Code, 2, 2m), (one!.Modules[0].Courses[0].CourseCode, one.Modules[0].Courses[0].RecommendedSemester, one.Modules[0].Courses[0].Credits));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/curriculum-plans/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync("api/curriculum-plans")).StatusCode);
    }

    [Fact]
    public async Task Clone_copies_modules_and_courses_as_a_draft_of_the_caller()
    {
        // The source plan is Published, yet the clone must come back as Draft.
        var (plan, _, course) = await PlanAsync(CurriculumPlanStatus.Published);
        var userId = Guid.NewGuid();
        // A fixed user id is put on the client so the clone's CreatedBy can be compared with the
        // caller.
        var client = api.Client("AcademicAdmin", userId: userId);

        var response = await client.PostAsJsonAsync($"api/curriculum-plans/{plan.Id}/clone", new CloneCurriculumPlanRequest("Plan 2026", "v2", 2026));

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var clone = await client.GetFromJsonAsync<CurriculumPlanDto>(response.Headers.Location);
        Assert.Equal(("Plan 2026", "v2", 2026, CurriculumPlanStatus.Draft, userId, plan.MajorId),
            (clone!.Name, clone.Version, clone.EffectiveGrade, clone.Status, clone.CreatedBy, clone.MajorId));
        // The clone is a new plan with its own id, but it keeps the source's MajorId and course
        // ids.
        Assert.NotEqual(plan.Id, clone.Id);
        Assert.Equal([course.Id], clone.Modules.SelectMany(x => x.Courses).Select(x => x.CourseId));
    }

    [Fact]
    public async Task Add_module_and_course_extend_a_draft_plan()
    {
        var (plan, _, _) = await PlanAsync();
        var other = await api.Course((await api.College()).Id, "CP-NEW");
        var client = api.Client("AcademicAdmin");

        // The new module's last argument, 0, is its sort order, lower than M1's 1. The POST
        // answers with the whole plan, whose modules then read M0 before M1.
        var withModule = await (await client.PostAsJsonAsync($"api/curriculum-plans/{plan.Id}/modules",
            new CurriculumModuleRequest("M0", "General", 8, 0))).Content.ReadFromJsonAsync<CurriculumPlanDto>();
        // Modules[0] is the module just added, because its sort order 0 puts it first.
        var added = withModule!.Modules[0];
        var withCourse = await (await client.PostAsJsonAsync($"api/curriculum-plans/{plan.Id}/modules/{added.Id}/courses",
            new CurriculumCourseRequest(other.Id, 3, CurriculumCourseType.Elective, "n"))).Content.ReadFromJsonAsync<CurriculumPlanDto>();

        Assert.Equal(["M0", "M1"], withModule.Modules.Select(x => x.Code));
        Assert.Equal((other.Id, CurriculumCourseType.Elective, "n"),
            (withCourse!.Modules[0].Courses.Single().CourseId, withCourse.Modules[0].Courses[0].Type, withCourse.Modules[0].Courses[0].Notes));
    }

    [Fact]
    public async Task Add_course_refuses_unknown_plan_or_module_unknown_retired_or_repeated_course()
    {
        var (plan, module, course) = await PlanAsync();
        var retired = await api.Course(course.CollegeId, "CP-RET");
        await api.Db(db => db.Courses.Where(x => x.Id == retired.Id).ExecuteUpdateAsync(x => x.SetProperty(c => c.DeletedAt, DateTimeOffset.UtcNow)));
        var client = api.Client("AcademicAdmin");
        // Sends one add-course request and returns only its status code, so each failure case fits
        // in a single assert.
        async Task<HttpStatusCode> Add(Guid planId, Guid moduleId, Guid courseId) =>
            (await client.PostAsJsonAsync($"api/curriculum-plans/{planId}/modules/{moduleId}/courses",
                new CurriculumCourseRequest(courseId, 1, CurriculumCourseType.Required, ""))).StatusCode;

        // An unknown plan or module in the route answers 404. An unknown or retired course in the
        // body answers 409.
        Assert.Equal(HttpStatusCode.NotFound, await Add(Guid.NewGuid(), module.Id, course.Id));
        Assert.Equal(HttpStatusCode.NotFound, await Add(plan.Id, Guid.NewGuid(), course.Id));
        Assert.Equal(HttpStatusCode.Conflict, await Add(plan.Id, module.Id, Guid.NewGuid()));
        Assert.Equal(HttpStatusCode.Conflict, await Add(plan.Id, module.Id, retired.Id));
        // The course is already in M1 from PlanAsync, so adding it again conflicts, and the 409
        // body is a ProblemDetails with a Detail message.
        var repeated = await client.PostAsJsonAsync($"api/curriculum-plans/{plan.Id}/modules/{module.Id}/courses",
            new CurriculumCourseRequest(course.Id, 1, CurriculumCourseType.Required, ""));
        Assert.Equal(HttpStatusCode.Conflict, repeated.StatusCode);
        Assert.NotNull((await repeated.Content.ReadFromJsonAsync<ProblemDetails>())!.Detail);
    }

    [Fact]
    public async Task Freeze_publishes_the_plan_which_then_takes_no_modules_or_courses()
    {
        var (plan, module, _) = await PlanAsync();
        var other = await api.Course((await api.College()).Id, "CP-FRZ");
        var client = api.Client("AcademicAdmin");

        // Freeze takes no body and answers with the updated plan.
        var frozen = await (await client.PostAsync($"api/curriculum-plans/{plan.Id}/freeze", null)).Content.ReadFromJsonAsync<CurriculumPlanDto>();

        Assert.Equal(CurriculumPlanStatus.Published, frozen!.Status);
        // After freezing, adding a module or a course answers 409 rather than 404, because the
        // plan and the module still exist.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"api/curriculum-plans/{plan.Id}/modules",
            new CurriculumModuleRequest("M9", "Late", 1, 9))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"api/curriculum-plans/{plan.Id}/modules/{module.Id}/courses",
            new CurriculumCourseRequest(other.Id, 1, CurriculumCourseType.Required, ""))).StatusCode);
        // Freezing an already Published plan also answers 409, so freeze works only once.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"api/curriculum-plans/{plan.Id}/freeze", null)).StatusCode);
    }
}
