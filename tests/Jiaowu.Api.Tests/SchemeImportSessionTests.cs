using System.Net;
using System.Net.Http.Json;
using ClosedXML.Excel;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Services.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class SchemeImportSessionTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    private const string Sessions = "api/course-selections/scheme-import-sessions";

    private static readonly string[] Columns = ["课程代码", "学期", "教学任务编号"];

    private sealed record Scene(Student Student, HttpClient Client, Course Course, CourseSelectionOffering Offering);

    // A signed-in grade-2025 student and an offering (task T1) of a course in an open round for the grade.
    private async Task<Scene> SceneAsync()
    {
        var college = await api.College();
        var course = await api.Course(college.Id, "C-" + Guid.NewGuid().ToString("N")[..6]);
        var term = await api.Term();
        var round = await api.Add(new CourseSelectionRound
        {
            AcademicTermId = term.Id, Status = CourseSelectionRoundStatus.Open, StartsAt = DateTimeOffset.UtcNow.AddDays(-1),
            EndsAt = DateTimeOffset.UtcNow.AddDays(5), WithdrawalEndsAt = DateTimeOffset.UtcNow.AddDays(3), MaxCredits = 10, MaxCourseCount = 5,
            EligibleGrades = [new CourseSelectionRoundGrade { Grade = 2025 }]
        });
        var task = await api.Add(new TeachingTask
        {
            TaskNumber = "T1", Name = "Task", CourseId = course.Id, AcademicTermId = term.Id,
            Status = TeachingTaskStatus.Published, SchedulingMode = TeachingTaskSchedulingMode.Flexible
        });
        var offering = await api.Add(new CourseSelectionOffering { CourseSelectionRoundId = round.Id, TeachingTaskId = task.Id, Capacity = 30, IsOpenToAll = true });
        var major = await api.Add(new Major { CollegeId = college.Id });
        var administrativeClass = await api.Add(new AdministrativeClass { Grade = 2025, MajorId = major.Id });
        var userId = Guid.NewGuid();
        var student = await api.Add(new Student { AdministrativeClassId = administrativeClass.Id, UserId = userId, Name = "Student", Status = StudentStatus.Active });
        return new Scene(student, api.Client("Student", userId: userId), course, offering);
    }

    private static MultipartFormDataContent Upload(byte[] content, string fileName) =>
        new() { { new ByteArrayContent(content), "PlannedCourseWorkbookFile", fileName } };

    private static MultipartFormDataContent Workbook(string[] headers, params string[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Plan");
        string[][] lines = [headers, .. rows];
        for (var row = 0; row < lines.Length; row++)
            for (var column = 0; column < lines[row].Length; column++)
                sheet.Cell(row + 1, column + 1).Value = lines[row][column];
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return Upload(stream.ToArray(), "方案 1.xlsx");
    }

    private static async Task<StudentPlannedCourseImportSessionDto> CreateAsync(HttpClient client, params string[][] rows) =>
        (await (await client.PostAsync(Sessions, Workbook(Columns, rows))).Content.ReadFromJsonAsync<StudentPlannedCourseImportSessionDto>())!;

    [Fact]
    public async Task Upload_stores_the_rows_which_the_student_reads_back_and_nobody_else_finds()
    {
        var scene = await SceneAsync();

        var created = await CreateAsync(scene.Client, [scene.Course.Code, "", ""], ["X-9", "2026-2027-1", "T9"]);

        Assert.Equal((PlannedCourseImportSessionStatus.Pending, "方案 1.xlsx"), (created.Status, created.FileName));
        var read = await scene.Client.GetFromJsonAsync<StudentPlannedCourseImportSessionDto>($"{Sessions}/{created.Id}");
        Assert.Equal((scene.Course.Code, (string?)null, (string?)null), (read!.Rows[0].CourseCode, read.Rows[0].AcademicTermName, read.Rows[0].TaskNumber));
        Assert.Equal(("X-9", "2026-2027-1", "T9"), (read.Rows[1].CourseCode, read.Rows[1].AcademicTermName!, read.Rows[1].TaskNumber!));
        var other = await SceneAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await other.Client.GetAsync($"{Sessions}/{created.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await scene.Client.GetAsync($"{Sessions}/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Upload_refuses_a_file_that_is_no_xlsx_too_large_unreadable_or_without_the_columns()
    {
        var scene = await SceneAsync();

        Assert.Equal(HttpStatusCode.BadRequest, (await scene.Client.PostAsync(Sessions, Upload([1, 2], "plan.csv"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await scene.Client.PostAsync(Sessions, Upload([1, 2], "plan.xlsx"))).StatusCode);
        var large = await scene.Client.PostAsync(Sessions, Upload(new byte[PlannedCourseImportWorkbookService.MaxFileSize + 1], "plan.xlsx"));
        Assert.Equal(HttpStatusCode.BadRequest, large.StatusCode);
        Assert.Contains("不能超过 2 MB", await large.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await scene.Client.PostAsync(Sessions, Workbook(["课程", "学期"], ["C1", ""]))).StatusCode);
        Assert.False(await api.Db(db => db.PlannedCourseImportSessions.AnyAsync(x => x.StudentId == scene.Student.Id)));
    }

    [Fact]
    public async Task Download_returns_the_stored_workbook_under_its_name_or_the_session_id()
    {
        var scene = await SceneAsync();
        var created = await CreateAsync(scene.Client, [scene.Course.Code]);
        var unnamed = await api.Add(new PlannedCourseImportSession { StudentId = scene.Student.Id, ContentType = "application/octet-stream", FileContent = [7] });

        var response = await scene.Client.GetAsync($"{Sessions}/{created.Id}/download");

        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        Assert.Equal(scene.Course.Code, workbook.Worksheet(1).Cell(2, 1).GetString());
        Assert.Contains("filename*=UTF-8''%E6%96%B9%E6%A1%88%201.xlsx", response.Content.Headers.ContentDisposition!.ToString());
        var fallback = await scene.Client.GetAsync($"{Sessions}/{unnamed.Id}/download");
        Assert.Contains($"{unnamed.Id:N}.xlsx", fallback.Content.Headers.ContentDisposition!.ToString());
    }

    [Fact]
    public async Task Continue_selects_each_rows_offering_records_the_outcome_and_applies_once()
    {
        var scene = await SceneAsync();
        var created = await CreateAsync(scene.Client, [scene.Course.Code, "2026-2027-1", "T1"], ["X-9"]);

        var response = await scene.Client.PostAsync($"{Sessions}/{created.Id}/continue", null);

        var result = await response.Content.ReadFromJsonAsync<StudentCourseSelectionMutationResultDto>();
        Assert.Equal(new StudentCourseSelectionOutcomeDto(scene.Offering.Id, CourseEnrollmentStatus.Enrolled, null), result!.Items[0]);
        Assert.Equal(new StudentCourseSelectionOutcomeDto(Guid.Empty, null, "本学期没有可选的教学班。"), result.Items[1]);
        Assert.True(await api.Db(db => db.CourseEnrollments.AnyAsync(x => x.StudentId == scene.Student.Id && x.Status == CourseEnrollmentStatus.Enrolled)));
        var read = await scene.Client.GetFromJsonAsync<StudentPlannedCourseImportSessionDto>($"{Sessions}/{created.Id}");
        Assert.Equal((PlannedCourseImportSessionStatus.Applied, CourseEnrollmentStatus.Enrolled), (read!.Status, read.Rows[0].Status!.Value));
        Assert.Equal(HttpStatusCode.Conflict, (await scene.Client.PostAsync($"{Sessions}/{created.Id}/continue", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await scene.Client.PostAsync($"{Sessions}/{created.Id}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await (await SceneAsync()).Client.PostAsync($"{Sessions}/{created.Id}/continue", null)).StatusCode);
    }

    [Fact]
    public async Task A_cancelled_session_cannot_be_continued()
    {
        var scene = await SceneAsync();
        var created = await CreateAsync(scene.Client, [scene.Course.Code]);

        var cancelled = await (await scene.Client.PostAsync($"{Sessions}/{created.Id}/cancel", null)).Content.ReadFromJsonAsync<StudentPlannedCourseImportSessionDto>();

        Assert.Equal(PlannedCourseImportSessionStatus.Cancelled, cancelled!.Status);
        var refused = await scene.Client.PostAsync($"{Sessions}/{created.Id}/continue", null);
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Equal("该选课方案已取消。", (await refused.Content.ReadFromJsonAsync<ProblemDetails>())!.Detail);
        Assert.False(await api.Db(db => db.CourseEnrollments.AnyAsync(x => x.StudentId == scene.Student.Id)));
    }
}
