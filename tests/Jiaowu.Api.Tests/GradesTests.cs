/*
 * Integration tests for the grades API call each endpoint through an HTTP client whose role,
 * college and user come from the shared ApiFactory, then read the database back to check what
 * changed. Arrange seeds one published teaching task with a linked teacher, a weighted sheet and
 * its records. Records, Notifications and Teacher use the returned Setup to reload scores, find
 * notices and call as that teacher. The private records mirror only the JSON fields the assertions
 * read. Every test seeds its own college, task, teacher and students, and its lookups go by those
 * ids.
 */
using System.Net;
using System.Net.Http.Json;
using ClosedXML.Excel;
using Jiaowu.Api.Domain.Academic;
using Microsoft.EntityFrameworkCore;
using Exam = Jiaowu.Api.Domain.Academic.GradeExamStatus;

namespace Jiaowu.Api.Tests;

public sealed class GradesTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Relative base path: the roster, publish, return and sheet routes append an id and a
    /// sub-path, and the list call appends a query string.
    /// </summary>
    private const string Url = "api/grades/";
    /// <summary>
    /// Students keeps the order of the records passed to Arrange, so Students[0] owns the first
    /// record and gets seat, notice and import checks.
    /// </summary>
    private sealed record Setup(Guid CollegeId, Guid TaskId, Guid SheetId, Guid TeacherUser, List<Student> Students);
    /// <summary>
    /// These response shapes name only the properties the tests assert; GetFromJsonAsync uses web
    /// defaults, so names match case-insensitively and extra JSON fields are ignored.
    /// </summary>
    private sealed record Page(List<Row> Items, int Total);
    private sealed record Row(Guid Id, Summary? Sheet);
    private sealed record Summary(Guid Id, int StudentCount, int CompletedCount);
    private sealed record Roster(RosterSheet Sheet, bool CanEdit, bool CanReview, bool CanPublish);
    private sealed record RosterSheet(int RecordTotal, List<RosterRecord> Records);
    /// <summary>
    /// ItemScores is read as plain objects because only its count is checked.
    /// </summary>
    private sealed record RosterRecord(string Name, List<object> ItemScores);
    /// <summary>
    /// Project count, imported students and missing students, as the experiment import answers
    /// them.
    /// </summary>
    private sealed record ImportResult(int ProjectCount, int Imported, int Missing);

    /// <summary>
    /// Builds an unsaved record with exactly one item score. Arrange later sets its student and
    /// points that score at the sheet's single item, so callers give only the three scores and the
    /// exam status; null leaves a score blank.
    /// </summary>
    private static GradeRecord Record(decimal? regular, decimal? item, decimal? final, Exam exam = Exam.Normal) =>
        new() { RegularScore = regular, FinalScore = final, ExamStatus = exam, ItemScores = [new GradeItemScore { Score = item }] };

    // A published task of a teacher with a sheet weighing regular 30, item "Lab" 20 and final 50;
    // the records' students are S1, S2… in the order given.
    private async Task<Setup> Arrange(GradeSheetStatus status = GradeSheetStatus.Draft, params GradeRecord[] records)
    {
        var college = await api.College();
        var task = await api.TeachingTask((await api.Course(college.Id)).Id, (await api.Term()).Id);
        var teacher = await api.Add(new Teacher { Name = "Li", CollegeId = college.Id, UserId = Guid.NewGuid() });
        await api.Add(new TeachingTaskTeacher { TeachingTaskId = task.Id, TeacherId = teacher.Id });
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        var item = new GradeItem { Id = Guid.NewGuid(), Name = "Lab", Weight = 20 };
        // With no records given, one normal record with all three scores and one deferred record
        // without item or final score are used; the list test counts these as two students and one
        // completed.
        if (records.Length == 0) records = [Record(80, 70, 90), Record(80, null, null, Exam.Deferred)];
        for (var i = 0; i < records.Length; i++)
        {
            // Student numbers follow the array index (S1, S2…), which Records relies on when it
            // sorts by number; past nine records S10 would sort before S2.
            records[i].Student = new Student { UserId = Guid.NewGuid(), StudentNumber = "S" + (i + 1), Name = "Wang" + (i + 1), AdministrativeClassId = classId };
            // Single() holds because Record always builds exactly one item score.
            records[i].ItemScores.Single().GradeItemId = item.Id;
        }

        var sheet = await api.Add(new GradeSheet { TeachingTaskId = task.Id, Status = status, RegularWeight = 30, FinalWeight = 50, Items = [item], Records = records });
        // UserId was set on the teacher above, so reading its value cannot fail.
        return new(college.Id, task.Id, sheet.Id, teacher.UserId!.Value, records.Select(x => x.Student).ToList());
    }

    /// <summary>
    /// Reloads a sheet's records with their item scores, ordered by student number so index i
    /// matches the i-th record given to Arrange.
    /// </summary>
    private Task<List<GradeRecord>> Records(Guid sheetId) => api.Db(db => db.GradeRecords.Include(x => x.ItemScores)
        .Where(x => x.GradeSheetId == sheetId).OrderBy(x => x.Student.StudentNumber).ToListAsync());

    /// <summary>
    /// Both keys are compared by equality, so the default null collegeId finds only notices without
    /// a college, and a null userId with a college id finds notices sent to a college rather than
    /// to a person.
    /// </summary>
    private Task<List<Notification>> Notifications(Guid? userId, Guid? collegeId = null) => api.Db(db => db.Notifications
        .Where(x => x.UserId == userId && x.CollegeId == collegeId).ToListAsync());

    /// <summary>
    /// Calls as the teacher linked to the task; a Teacher client with any other user id counts as
    /// unrelated.
    /// </summary>
    private HttpClient Teacher(Setup setup) => api.Client("Teacher", userId: setup.TeacherUser);

    [Fact]
    public async Task List_gives_the_published_tasks_in_scope_with_their_sheet_summary()
    {
        var setup = await Arrange();
        var college = api.Client("CollegeAdmin", setup.CollegeId);
        // Adds a draft task whose course code also matches the keyword below; the page must still
        // hold one row, so only published tasks are listed.
        await api.TeachingTask((await api.Course(setup.CollegeId, "C002")).Id, (await api.Term()).Id, TeachingTaskStatus.Draft);

        var page = (await college.GetFromJsonAsync<Page>(Url + "?keyword=C00"))!;
        var row = Assert.Single(page.Items);
        // Two records on the sheet but one completed: the deferred record without item and final
        // score does not count as complete.
        Assert.Equal((1, setup.TaskId, setup.SheetId, 2, 1), (page.Total, row.Id, row.Sheet!.Id, row.Sheet.StudentCount, row.Sheet.CompletedCount));
        // A status filter of 2 excludes this sheet, and an admin of an unknown college sees
        // nothing at all.
        Assert.Empty((await college.GetFromJsonAsync<Page>(Url + "?status=2"))!.Items);
        Assert.Empty((await api.Client("CollegeAdmin", Guid.NewGuid()).GetFromJsonAsync<Page>(Url))!.Items);
    }

    [Fact]
    public async Task Roster_gives_a_page_of_matching_records_and_what_the_caller_may_do()
    {
        // The sheet is submitted, so even its own teacher may no longer edit it.
        var setup = await Arrange(GradeSheetStatus.Submitted);

        // The keyword Wang2 keeps one of the two records, RecordTotal counts only the matches, and
        // the record carries one score per item of the sheet.
        var roster = (await Teacher(setup).GetFromJsonAsync<Roster>(Url + $"rosters/{setup.SheetId}?student_keyword=Wang2"))!;
        Assert.Equal((1, "Wang2", 1), (roster.Sheet.RecordTotal, Assert.Single(roster.Sheet.Records).Name, roster.Sheet.Records[0].ItemScores.Count));
        Assert.Equal((false, false, false), (roster.CanEdit, roster.CanReview, roster.CanPublish));
        // The admin of the sheet's own college may review a submitted sheet.
        Assert.True((await api.Client("CollegeAdmin", setup.CollegeId).GetFromJsonAsync<Roster>(Url + $"rosters/{setup.SheetId}"))!.CanReview);
        // A teacher not linked to the task gets 404 rather than 403.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("Teacher").GetAsync(Url + $"rosters/{setup.SheetId}")).StatusCode);
        // A student on the task's roster does not reach the sheet of classmates' scores.
        await api.Add(new TeachingTaskClass { TeachingTaskId = setup.TaskId, AdministrativeClassId = setup.Students[0].AdministrativeClassId });
        // Marking the student active rules out an inactive status as the cause of the 404 below.
        await api.Db(db => db.Students.Where(x => x.Id == setup.Students[0].Id).ExecuteUpdateAsync(x => x.SetProperty(s => s.Status, StudentStatus.Active)));
        var student = api.Client("Student", userId: setup.Students[0].UserId);
        Assert.Equal(HttpStatusCode.NotFound, (await student.GetAsync(Url + $"rosters/{setup.SheetId}")).StatusCode);
    }

    [Fact]
    public async Task Publish_publishes_an_approved_sheet_for_a_publisher_and_notifies_its_students()
    {
        var setup = await Arrange(GradeSheetStatus.Approved);

        // The task's teacher may not publish (403); an academic admin may (204).
        Assert.Equal(HttpStatusCode.Forbidden, (await Teacher(setup).PostAsync(Url + $"{setup.SheetId}/publish", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client("AcademicAdmin").PostAsync(Url + $"{setup.SheetId}/publish", null)).StatusCode);
        // Publishing again finds the sheet already published and gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client("AcademicAdmin").PostAsync(Url + $"{setup.SheetId}/publish", null)).StatusCode);

        Assert.Equal(GradeSheetStatus.Published, (await api.Db(db => db.GradeSheets.SingleAsync(x => x.Id == setup.SheetId))).Status);
        // Each of the two students gets exactly one notice, with the expected title.
        foreach (var student in setup.Students) Assert.Equal("成绩已发布", Assert.Single(await Notifications(student.UserId)).Title);
    }

    [Fact]
    public async Task Return_sends_a_submitted_sheet_back_with_the_comment_to_its_teachers_for_the_own_college_only()
    {
        var setup = await Arrange(GradeSheetStatus.Submitted);
        var college = api.Client("CollegeAdmin", setup.CollegeId);
        // Posts the review comment to the return route of this test's sheet.
        Task<HttpResponseMessage> Return(HttpClient client, string comment) => client.PostAsJsonAsync(Url + $"{setup.SheetId}/return", new { comment });

        // An admin of another college gets 409 rather than 403 and leaves the sheet submitted, so
        // the return below still succeeds.
        Assert.Equal(HttpStatusCode.Conflict, (await Return(api.Client("CollegeAdmin", Guid.NewGuid()), "x")).StatusCode);
        // A comment of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Return(college, " ")).StatusCode);
        // The comment is stored trimmed; returning again finds the sheet no longer submitted and
        // gets 409.
        Assert.Equal(HttpStatusCode.NoContent, (await Return(college, " Check the final ")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Return(college, "x")).StatusCode);

        var sheet = await api.Db(db => db.GradeSheets.SingleAsync(x => x.Id == setup.SheetId));
        Assert.Equal((GradeSheetStatus.Returned, "Check the final"), (sheet.Status, sheet.ReviewComment));
        // The teacher's single notice ends with the trimmed comment.
        Assert.EndsWith("Check the final", Assert.Single(await Notifications(setup.TeacherUser)).Content);
    }

    [Fact]
    public async Task ImportExperimentScores_takes_the_weighted_published_experiment_totals_into_the_item()
    {
        // Both records start with item 50; only the first student will get experiment totals.
        var setup = await Arrange(GradeSheetStatus.Draft, Record(80, 50, 90), Record(80, 50, 90));
        // The sheet's one item id is read back from a saved score, because Arrange does not return
        // it.
        var itemId = (await Records(setup.SheetId))[0].ItemScores.Single().GradeItemId;
        Task<HttpResponseMessage> Import() => Teacher(setup).PostAsJsonAsync(Url + $"sheets/{setup.SheetId}/import-experiment-scores", new { gradeItemId = itemId });
        // Adds a published experiment project of the task whose sheet has the given weight and
        // status and one record for the first student only.
        Task Lab(string code, decimal weight, ExperimentGradeSheetStatus status, decimal total) => api.Add(new ExperimentProject
        {
            TeachingTaskId = setup.TaskId, Code = code, Name = code, Status = ExperimentProjectStatus.Published,
            GradeSheet = new() { ContributionWeight = weight, Status = status, Records = [new() { StudentId = setup.Students[0].Id, TotalScore = total }] }
        });

        // A project whose sheet is only approved does not count, so with no published experiment
        // sheet the import is refused with 409.
        await Lab("D", 50, ExperimentGradeSheetStatus.Approved, 0);
        Assert.Equal(HttpStatusCode.Conflict, (await Import()).StatusCode);
        await Lab("E1", 30, ExperimentGradeSheetStatus.Published, 80);
        await Lab("E2", 10, ExperimentGradeSheetStatus.Published, 100);

        // E1 and E2 count as the 2 projects; the first student is imported and the second is
        // missing.
        Assert.Equal(new ImportResult(2, 1, 1), await (await Import()).Content.ReadFromJsonAsync<ImportResult>());
        var records = await Records(setup.SheetId);
        // Item = (80×30 + 100×10) ÷ (30 + 10) = 85, with D's weight 50 left out; total = 80×0.3 +
        // 85×0.2 + 90×0.5 = 86. The missing student's earlier 50 is cleared and its total becomes
        // null.
        Assert.Equal([(85m, 86m), (null, null)], records.Select(x => (x.ItemScores.Single().Score, x.TotalScore)));
        var item = await api.Db(db => db.GradeItems.SingleAsync(x => x.Id == itemId));
        // The item is marked as taken from the experiment summary and gets a snapshot time.
        Assert.Equal((GradeItemSourceType.ExperimentSummary, true), (item.SourceType, item.SourceSnapshotAt.HasValue));
    }

    [Fact]
    public async Task Submit_needs_a_total_for_every_normal_student_and_notifies_the_college_reviewers()
    {
        // One normal record lacks its item score and one absent record has no scores at all.
        var setup = await Arrange(GradeSheetStatus.Draft, Record(80, null, 90), Record(null, null, null, Exam.Absent));
        Task<HttpResponseMessage> Submit() => Teacher(setup).PostAsync(Url + $"sheets/{setup.SheetId}/submit", null);

        // Without its item the normal record has no total, so submit is refused with 409; the
        // absent record does not block it.
        Assert.Equal(HttpStatusCode.Conflict, (await Submit()).StatusCode);
        // Sets every score of this sheet's items to 70, giving the normal record 80×0.3 + 70×0.2 +
        // 90×0.5 = 83.
        await api.Db(db => db.GradeItemScores.Where(x => db.GradeItems.Any(i => i.Id == x.GradeItemId && i.GradeSheetId == setup.SheetId)).ExecuteUpdateAsync(x => x.SetProperty(s => s.Score, 70)));
        Assert.Equal(HttpStatusCode.NoContent, (await Submit()).StatusCode);
        // A second submit finds the sheet already submitted and gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Submit()).StatusCode);

        Assert.Equal(GradeSheetStatus.Submitted, (await api.Db(db => db.GradeSheets.SingleAsync(x => x.Id == setup.SheetId))).Status);
        // Submitting sends one notice to the college, without a user, addressed to the
        // CollegeAdmin role.
        Assert.Equal("CollegeAdmin", Assert.Single(await Notifications(null, setup.CollegeId)).Role);
    }

    [Fact]
    public async Task Recalculate_totals_by_the_weights_only_normal_and_makeup_records_and_caps_the_grade_point()
    {
        // Normal, makeup, normal at 50, absent and deferred records, each with all three scores
        // set.
        var setup = await Arrange(GradeSheetStatus.Draft,
            Record(80, 70, 90), Record(100, 100, 100, Exam.Makeup), Record(50, 50, 50), Record(80, 70, 90, Exam.Absent), Record(80, 70, 90, Exam.Deferred));

        // Submitting brings about the recalculation checked below.
        Assert.Equal(HttpStatusCode.NoContent, (await Teacher(setup).PostAsync(Url + $"sheets/{setup.SheetId}/submit", null)).StatusCode);
        // 83 gives grade point 3.3, the makeup record's 100 gives the capped 4 and 50 gives 0;
        // absent and deferred records keep null totals although their scores are set.
        Assert.Equal([(83m, 3.3m), (100m, 4m), (50m, 0m), (null, null), (null, null)],
            (await Records(setup.SheetId)).Select(x => (x.TotalScore, x.GradePoint)));
    }

    [Fact]
    public async Task DownloadTemplate_gives_a_workbook_with_the_fixed_columns_one_per_item_and_the_notes()
    {
        var setup = await Arrange();

        var response = await Teacher(setup).GetAsync(Url + $"sheets/{setup.SheetId}/template");
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        // The import worksheet is looked up by its expected name.
        var sheet = workbook.Worksheet("成绩导入");
        // Fixed columns surround one column per grade item, so Lab sits between the regular and
        // the final score.
        Assert.Equal(["学号", "姓名", "班级", "平时成绩", "Lab", "期末成绩", "考试状态", "备注"], sheet.Row(1).CellsUsed().Select(x => x.GetString()));
        // Column 3 holds the class name, which the fixture sets, so it is skipped; the first
        // student's scores follow, ending with the label of the normal exam status.
        Assert.Equal(["S1", "Wang1", "80", "70", "90", "正常"], sheet.Row(2).CellsUsed().Where(x => x.Address.ColumnNumber != 3).Select(x => x.GetString()));
        // The notes worksheet holds five used cells.
        Assert.Equal(5, workbook.Worksheet("填写说明").CellsUsed().Count());
    }
}
