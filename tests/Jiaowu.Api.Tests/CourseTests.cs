/*
 * Integration tests for the course catalogue endpoints under api/v1/courses, run through HTTP
 * clients from the shared ApiFactory fixture. Each test seeds its own rows with the factory
 * helpers and checks results both over HTTP and directly in the database. Every test uses its own
 * code prefix (L-, G-, P-, X-, U-, V-, D-), so tests that share one fixture database can pick out
 * their own rows. A course or college is retired by setting DeletedAt, and the tests show that
 * retired rows then drop out of listing, lookup, update, delete and reference checks.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class CourseTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Builds a valid request with fixed values: credits 3, total hours 48, nature MajorElective,
    /// assessment method Assessment and sort order 5, which later asserts read back. Tests change
    /// one field with a `with` expression. With no prerequisite arguments, the params array is
    /// empty.
    /// </summary>
    private static CourseRequest Request(Guid collegeId, Guid categoryId, string code, params Guid[] prerequisites) => new(
        code, "Name " + code, "English", collegeId, categoryId, 3, 48, 32, 16, CourseNature.MajorElective,
        AssessmentMethod.Assessment, "Description", true, 5, prerequisites);

    [Fact]
    public async Task List_gives_courses_not_retired_in_sort_order_then_code_as_page_one()
    {
        var college = await api.College();
        // Sort orders 9, 1, 9 and 0 are chosen so the expected order L-Z, L-A, L-B needs both
        // keys: L-Z wins on sort order 1, and the tie at 9 is broken by code, putting L-A before
        // L-B.
        var later = await api.Course(college.Id, "L-B", sortOrder: 9);
        var first = await api.Course(college.Id, "L-Z", sortOrder: 1);
        var second = await api.Course(college.Id, "L-A", sortOrder: 9);
        var retired = await api.Course(college.Id, "L-R", sortOrder: 0);
        // The database is updated directly so the course is retired without going through the API.
        // L-R has the lowest sort order (0), so its absence shows that the list skips retired rows
        // rather than putting it first.
        await api.Db(db => db.Courses.Where(x => x.Id == retired.Id)
            .ExecuteUpdateAsync(x => x.SetProperty(c => c.DeletedAt, DateTimeOffset.UtcNow)));
        // Gives L-B one prerequisite, so the list response has to carry prerequisite ids; after
        // sorting, L-B is mine[2].
        await api.Add(new CoursePrerequisite { CourseId = later.Id, PrerequisiteCourseId = first.Id });

        var page = await api.Client("AcademicAdmin").GetFromJsonAsync<PageResult<CourseResponse>>("api/v1/courses");

        // The fixture database is shared with the other tests in this class, so only the L- rows
        // are compared.
        var mine = page!.Items.Where(x => x.Code.StartsWith("L-")).ToList();
        Assert.Equal(["L-Z", "L-A", "L-B"], mine.Select(x => x.Code));
        Assert.Equal([first.Id], mine[2].PrerequisiteCourseIds);
        // With no query string, the whole catalogue comes back as page 1: Total and PageSize both
        // equal the number of items returned.
        Assert.Equal((page.Items.Count, 1, page.Items.Count), (page.Total, page.Page, page.PageSize));
    }

    [Fact]
    public async Task Only_school_admins_reach_the_catalogue()
    {
        // No credentials gives 401, and each listed role gives 403. Only SuperAdmin (here) and
        // AcademicAdmin (in other tests) get through.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync("api/v1/courses")).StatusCode);
        foreach (var role in new[] { "CollegeAdmin", "Teacher", "Leader" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(role).GetAsync("api/v1/courses")).StatusCode);
        }
        Assert.Equal(HttpStatusCode.OK, (await api.Client("SuperAdmin").GetAsync("api/v1/courses")).StatusCode);
    }

    [Fact]
    public async Task Get_gives_the_course_or_404_when_unknown()
    {
        var course = await api.Course((await api.College()).Id, "G-1");
        var client = api.Client("SuperAdmin");

        var found = await client.GetFromJsonAsync<CourseResponse>($"api/v1/courses/{course.Id}");

        Assert.Equal(("G-1", course.CourseCategoryId), (found!.Code, found.CourseCategoryId));
        // A random Guid matches no course, so the lookup answers 404 rather than an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/v1/courses/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Create_stores_the_course_with_its_prerequisites_and_points_to_it()
    {
        var college = await api.College();
        var prerequisite = await api.Course(college.Id, "P-1");
        var client = api.Client("AcademicAdmin");

        // EnglishName and Description are nulled to show they are optional; the course still gets
        // its prerequisite.
        var response = await client.PostAsJsonAsync("api/v1/courses",
            Request(college.Id, prerequisite.CourseCategoryId, "N-1", prerequisite.Id) with { EnglishName = null, Description = null });

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // The Location header of the 201 response is fetched directly, which proves it points at
        // the new course's GET route.
        var created = await client.GetFromJsonAsync<CourseResponse>(response.Headers.Location);
        Assert.Equal(("N-1", 3m, CourseNature.MajorElective, 5), (created!.Code, created.Credits, created.Nature, created.SortOrder));
        Assert.Equal([prerequisite.Id], created.PrerequisiteCourseIds);
        // CreatedAt is never sent in the request, so a non-default value shows the server stamps
        // it.
        Assert.NotEqual(default, created.CreatedAt);
    }

    [Fact]
    public async Task Create_refuses_missing_or_retired_colleges_and_prerequisites_and_invalid_fields()
    {
        var college = await api.College();
        // This college is inserted already retired, so it exists but must not be accepted as a
        // reference.
        var retiredCollege = await api.Add(new College { Name = "Old", DeletedAt = DateTimeOffset.UtcNow });
        var prerequisite = await api.Course(college.Id, "R-1");
        var retired = await api.Course(college.Id, "R-2");
        await api.Db(db => db.Courses.Where(x => x.Id == retired.Id)
            .ExecuteUpdateAsync(x => x.SetProperty(c => c.DeletedAt, DateTimeOffset.UtcNow)));
        var category = prerequisite.CourseCategoryId;
        var client = api.Client("SuperAdmin");

        // Each request fails for exactly one reason: an unknown college, a retired college, an
        // unknown prerequisite, a retired prerequisite, or the same prerequisite listed twice. All
        // of them answer 409. The codes X-1 to X-5 are distinct, so a duplicate code cannot be
        // what causes the conflict.
        foreach (var request in new[]
                 {
                     Request(Guid.NewGuid(), category, "X-1"),
                     Request(retiredCollege.Id, category, "X-2"),
                     Request(college.Id, category, "X-3", Guid.NewGuid()),
                     Request(college.Id, category, "X-4", retired.Id),
                     Request(college.Id, category, "X-5", prerequisite.Id, prerequisite.Id)
                 })
        {
            Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("api/v1/courses", request)).StatusCode);
        }

        // An empty code with zero credits fails field validation, which answers 400 rather than
        // 409.
        var invalid = Request(college.Id, category, "") with { Credits = 0 };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v1/courses", invalid)).StatusCode);
        // Checks that neither the conflicts nor the invalid request left any row behind.
        Assert.False(await api.Db(db => db.Courses.AnyAsync(x => x.Code.StartsWith("X-") || x.Code == "")));
    }

    [Fact]
    public async Task Update_replaces_the_fields_and_the_whole_prerequisite_set()
    {
        var college = await api.College();
        var oldPrerequisite = await api.Course(college.Id, "U-1");
        var newPrerequisite = await api.Course(college.Id, "U-2");
        var course = await api.Course(college.Id, "U-3");
        // The old link is inserted directly, so the PUT has an existing prerequisite set to
        // replace.
        await api.Add(new CoursePrerequisite { CourseId = course.Id, PrerequisiteCourseId = oldPrerequisite.Id });
        var client = api.Client("SuperAdmin");

        // The PUT carries the whole request, including a new code U-3b and only newPrerequisite.
        // The later assert that only that id remains shows the set is replaced, not merged.
        var response = await client.PutAsJsonAsync($"api/v1/courses/{course.Id}",
            Request(college.Id, course.CourseCategoryId, "U-3b", newPrerequisite.Id));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var stored = await client.GetFromJsonAsync<CourseResponse>($"api/v1/courses/{course.Id}");
        Assert.Equal(("U-3b", 48, AssessmentMethod.Assessment), (stored!.Code, stored.TotalHours, stored.AssessmentMethod));
        Assert.Equal([newPrerequisite.Id], stored.PrerequisiteCourseIds);
        // UpdatedAt must move past CreatedAt, so the update stamps its own time.
        Assert.True(stored.UpdatedAt > stored.CreatedAt);
    }

    [Fact]
    public async Task Update_gives_404_for_unknown_courses_and_409_for_missing_references()
    {
        var college = await api.College();
        var course = await api.Course(college.Id, "V-1");
        var client = api.Client("SuperAdmin");
        var category = course.CourseCategoryId;

        // The id is checked first: an unknown course answers 404 even though the body is valid.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"api/v1/courses/{Guid.NewGuid()}",
            Request(college.Id, category, "V-2"))).StatusCode);
        // Unknown college and unknown prerequisite both answer 409, as they do on create.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PutAsJsonAsync($"api/v1/courses/{course.Id}",
            Request(Guid.NewGuid(), category, "V-2"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PutAsJsonAsync($"api/v1/courses/{course.Id}",
            Request(college.Id, category, "V-2", Guid.NewGuid()))).StatusCode);
        // Reading the code back from the database shows that all three failed updates left the row
        // unchanged.
        Assert.Equal("V-1", await api.Db(db => db.Courses.Where(x => x.Id == course.Id).Select(x => x.Code).SingleAsync()));
    }

    [Fact]
    public async Task Delete_retires_the_course_which_then_reads_as_404()
    {
        var course = await api.Course((await api.College()).Id, "D-1");
        var client = api.Client("SuperAdmin");

        // DELETE answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/v1/courses/{course.Id}")).StatusCode);

        var stored = await api.Db(db => db.Courses.SingleAsync(x => x.Id == course.Id));
        // The row is kept. Deleting sets DeletedAt and also turns IsEnabled off.
        Assert.True(stored.DeletedAt is not null && !stored.IsEnabled);
        // Once retired, the course answers 404 to GET, PUT and a second DELETE, so deleting twice
        // is not an error that leaks through as 204.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/v1/courses/{course.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"api/v1/courses/{course.Id}",
            Request(course.CollegeId, course.CourseCategoryId, "D-2"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"api/v1/courses/{course.Id}")).StatusCode);
    }
}
