/*
 * Integration tests for experiment grade sheets: one unit test of the weight rule in
 * ExperimentGradeCalculator, and the rest through the api/experiment-grades endpoints. Arrange
 * seeds a published project whose task roster holds two students, only one of them booked, plus a
 * draft project. ArrangeSheet then has the task's teacher create a sheet on the published project
 * with the two-item Scheme. Records, ItemIds and SetStatus read and change the database directly,
 * so behaviour that depends on status can be reached without the workflow endpoints. The tests
 * cover creation, listings and counts, permissions per role and status, settings replacement,
 * total calculation and record validation.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Grades;
using Microsoft.EntityFrameworkCore;
using Status = Jiaowu.Api.Domain.Academic.ExperimentParticipationStatus;

namespace Jiaowu.Api.Tests;

/// <summary>
/// The ApiFactory fixture is shared across the class, so the listing tests pick out their own sheet
/// and project by id.
/// </summary>
public sealed class ExperimentGradesTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    private const string Url = "api/experiment-grades/";
    private sealed record Setup(Guid CollegeId, Guid TeacherUser, Guid StudentUser, Guid BookedId, Guid ProjectId, Guid SessionId, Guid DraftId);
    private sealed record Summary(Guid Id, int RecordCount, int GradedRecordCount, int AbnormalRecordCount);
    /// <summary>
    /// Shared by the sheet page and the student's mine list. ItemScores is only counted, so its
    /// elements are left untyped.
    /// </summary>
    private sealed record Row(string? StudentName, int? SessionNumber, string? SessionDate, List<object> ItemScores);
    private sealed record Sheet(int TotalRecords, bool CanManage, Page RecordPage);
    private sealed record Page(List<Row> Items);
    private sealed record Detail(bool CanEdit, bool CanReview, bool CanPublish);
    private sealed record ProjectRow(Guid Id, ProjectSheet? Sheet);
    private sealed record ProjectSheet(Guid Id, int StudentCount);

    // A published project of a teacher's task whose roster holds two students, one of them booked.
    private async Task<Setup> Arrange()
    {
        var college = await api.College();
        var task = await api.TeachingTask((await api.Course(college.Id)).Id, (await api.Term()).Id);
        var teacher = await api.Add(new Teacher { Name = "Li", CollegeId = college.Id, UserId = Guid.NewGuid() });
        await api.Add(new TeachingTaskTeacher { TeachingTaskId = task.Id, TeacherId = teacher.Id });
        // api.Student supplies a student and its class. Linking that class to the task puts that
        // student on the roster, and the booked student added to the same class makes two.
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        await api.Add(new TeachingTaskClass { TeachingTaskId = task.Id, AdministrativeClassId = classId });
        var booked = await api.Add(new Student { UserId = Guid.NewGuid(), Name = "Wang", StudentNumber = "S9", AdministrativeClassId = classId, Status = StudentStatus.Active });
        var room = await api.Add(new Classroom { Name = "Lab", Building = new() { Name = "B", Campus = new() { Name = "Main" } } });
        // The session is attached through the project's Sessions, so it is saved with the project;
        // its Id is then used for the booking.
        var session = new ExperimentSession { ClassroomId = room.Id, SessionDate = new DateOnly(2026, 10, 10) };
        var project = await api.Add(new ExperimentProject { TeachingTaskId = task.Id, Code = "E1", Name = "E1", Status = ExperimentProjectStatus.Published, Sessions = [session] });
        await api.Add(new ExperimentBooking { ExperimentProjectId = project.Id, ExperimentSessionId = session.Id, StudentId = booked.Id, Status = ExperimentBookingStatus.Booked });
        // A draft project on the same task, used to show that sheets refuse drafts and that
        // listings hide them.
        var draft = await api.Add(new ExperimentProject { TeachingTaskId = task.Id, Code = "D", Status = ExperimentProjectStatus.Draft });
        return new Setup(college.Id, teacher.UserId!.Value, booked.UserId!.Value, booked.Id, project.Id, session.Id, draft.Id);
    }

    /// <summary>
    /// Two items weighing 60 and 40 make 100, with a positive contribution weight of 20: a
    /// combination AreWeightsValid accepts. A safety weight of 30 makes 90 and is refused. Only the
    /// first item is mandatory.
    /// </summary>
    private static object Scheme(Guid projectId, decimal safetyWeight = 40) => new
    {
        experimentProjectId = projectId, contributionWeight = 20, passScore = 60,
        items = new[] { new { name = "Operation", kind = 1, weight = 60m, isMandatory = true }, new { name = "Safety", kind = 6, weight = safetyWeight, isMandatory = false } }
    };

    /// <summary>
    /// Creates the sheet as the task's teacher and returns the new id from the IdResponse body.
    /// </summary>
    private async Task<(Setup Setup, Guid SheetId, HttpClient Teacher)> ArrangeSheet()
    {
        var setup = await Arrange();
        var teacher = api.Client("Teacher", userId: setup.TeacherUser);
        var response = await teacher.PostAsJsonAsync(Url + "sheets", Scheme(setup.ProjectId));
        return (setup, (await response.Content.ReadFromJsonAsync<IdResponse<Guid>>())!.Id, teacher);
    }

    /// <summary>
    /// Reads a sheet's records with their item scores, ordered by student id so that repeated reads
    /// line up.
    /// </summary>
    private Task<List<ExperimentGradeRecord>> Records(Guid sheetId) => api.Db(db => db.ExperimentGradeRecords
        .Include(x => x.ItemScores).Where(x => x.ExperimentGradeSheetId == sheetId).OrderBy(x => x.StudentId).ToListAsync());

    /// <summary>
    /// Returns item ids in display order, so index 0 is the Operation item and index 1 the Safety
    /// item for the default scheme.
    /// </summary>
    private Task<Guid[]> ItemIds(Guid sheetId) => api.Db(db => db.ExperimentGradeItems
        .Where(x => x.ExperimentGradeSheetId == sheetId).OrderBy(x => x.DisplayOrder).Select(x => x.Id).ToArrayAsync());

    /// <summary>
    /// Sets the status straight in the database with ExecuteUpdateAsync, bypassing the workflow
    /// endpoints and their checks.
    /// </summary>
    private Task SetStatus(Guid sheetId, ExperimentGradeSheetStatus status) => api.Db(db => db.ExperimentGradeSheets
        .Where(x => x.Id == sheetId).ExecuteUpdateAsync(x => x.SetProperty(s => s.Status, status)));

    /// <summary>
    /// Builds one record of an update body, pairing each item id with the score at the same
    /// position. Zip stops at the shorter of the two arrays.
    /// </summary>
    private static object RecordRow(Guid id, Guid[] items, decimal?[] scores, Status status = Status.Completed, bool safety = false, int attempt = 1) => new
    {
        id, participationStatus = status, safetyViolation = safety, attemptNumber = attempt, isLate = false,
        itemScores = items.Zip(scores, (item, score) => new { experimentGradeItemId = item, score })
    };

    /// <summary>
    /// Cases: 60 + 40 with contribution 20 is valid; a single 100 with contribution 0 fails on the
    /// contribution; 60 + 30 = 90 fails; no items fails. The pass score is fixed at 60 throughout.
    /// </summary>
    [Theory]
    [InlineData(20, new[] { 60, 40 }, true)]
    [InlineData(0, new[] { 100 }, false)]
    [InlineData(20, new[] { 60, 30 }, false)]
    [InlineData(20, new int[0], false)]
    public void AreWeightsValid_needs_items_weighing_100_and_a_positive_contribution(int contribution, int[] weights, bool valid) =>
        Assert.Equal(valid, ExperimentGradeCalculator.AreWeightsValid(contribution, 60, weights.Select(x => new ExperimentGradeItem { Weight = x }).ToList()));

    [Fact]
    public async Task CreateSheet_makes_a_record_per_roster_student_with_the_booked_session_and_refuses_what_it_may_not()
    {
        var setup = await Arrange();
        var teacher = api.Client("Teacher", userId: setup.TeacherUser);
        // A closed project on a new task with no classes and no teacher. Even the academic admin
        // gets Conflict when creating a sheet for it.
        var lonely = await api.Add(new ExperimentProject { TeachingTask = new() { TaskNumber = "T2", Name = "T2", CourseId = (await api.Course(setup.CollegeId)).Id, AcademicTermId = (await api.Term()).Id }, Code = "L", Status = ExperimentProjectStatus.Closed });

        // Refusals in order: weights summing to 90, a draft project, a college admin of the task's
        // own college, and the closed project. Only then does the teacher's valid request succeed
        // with Created, and a repeat for the same project is Conflict.
        Assert.Equal(HttpStatusCode.BadRequest, (await teacher.PostAsJsonAsync(Url + "sheets", Scheme(setup.ProjectId, 30))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await teacher.PostAsJsonAsync(Url + "sheets", Scheme(setup.DraftId))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client("CollegeAdmin", setup.CollegeId).PostAsJsonAsync(Url + "sheets", Scheme(setup.ProjectId))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client("AcademicAdmin").PostAsJsonAsync(Url + "sheets", Scheme(lonely.Id))).StatusCode);
        var created = await teacher.PostAsJsonAsync(Url + "sheets", Scheme(setup.ProjectId));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await teacher.PostAsJsonAsync(Url + "sheets", Scheme(setup.ProjectId))).StatusCode);

        var records = await Records((await created.Content.ReadFromJsonAsync<IdResponse<Guid>>())!.Id);
        // Each roster student gets a record. Only the booked student's record carries the booked
        // session, the other has none, and every record starts Pending with one empty score per
        // item.
        Assert.Equal(setup.SessionId, records.Single(x => x.StudentId == setup.BookedId).ExperimentSessionId);
        Assert.Null(records.Single(x => x.StudentId != setup.BookedId).ExperimentSessionId);
        Assert.All(records, x => Assert.Equal((2, Status.Pending), (x.ItemScores.Count, x.ParticipationStatus)));
    }

    [Fact]
    public async Task Management_and_projects_list_what_the_caller_may_see_with_counts()
    {
        var (setup, sheetId, _) = await ArrangeSheet();
        // Marks the booked student's record as scored and abnormal directly. The summary should
        // then count 2 records, 1 graded and 1 abnormal.
        await api.Db(db => db.ExperimentGradeRecords.Where(x => x.StudentId == setup.BookedId)
            .ExecuteUpdateAsync(x => x.SetProperty(r => r.TotalScore, 70).SetProperty(r => r.AbnormalReason, "x")));
        var college = api.Client("CollegeAdmin", setup.CollegeId);

        var summary = Assert.Single((await college.GetFromJsonAsync<List<Summary>>(Url + "management?status=1"))!, x => x.Id == sheetId);
        Assert.Equal((2, 1, 1), (summary.RecordCount, summary.GradedRecordCount, summary.AbnormalRecordCount));
        // A college admin of an unrelated college does not see the sheet.
        Assert.DoesNotContain((await api.Client("CollegeAdmin", Guid.NewGuid()).GetFromJsonAsync<List<Summary>>(Url + "management"))!, x => x.Id == sheetId);

        // Of the two projects only the published one is listed. It carries its sheet and a student
        // count of 2, and the status=2 filter excludes it.
        var project = Assert.Single((await college.GetFromJsonAsync<List<ProjectRow>>(Url + "projects"))!, x => x.Id == setup.ProjectId || x.Id == setup.DraftId);
        Assert.Equal((setup.ProjectId, sheetId, 2), (project.Id, project.Sheet!.Id, project.Sheet.StudentCount));
        Assert.DoesNotContain((await college.GetFromJsonAsync<List<ProjectRow>>(Url + "projects?status=2"))!, x => x.Id == setup.ProjectId);
    }

    [Fact]
    public async Task Sheet_and_detail_give_a_page_of_records_and_what_the_caller_may_do()
    {
        var (setup, sheetId, teacher) = await ArrangeSheet();

        // The keyword matches only the booked student's name. TotalRecords counts the filtered
        // records, 1 here, not the roster of 2.
        var sheet = (await teacher.GetFromJsonAsync<Sheet>(Url + $"sheets/{sheetId}?studentKeyword=Wan"))!;
        var row = Assert.Single(sheet.RecordPage.Items);
        // The booked session appears as session number 1, with its date formatted yyyy-MM-dd.
        Assert.Equal((1, true, "Wang", 1, "2026-10-10", 2), (sheet.TotalRecords, sheet.CanManage, row.StudentName, row.SessionNumber, row.SessionDate, row.ItemScores.Count));

        var detail = (await teacher.GetFromJsonAsync<Detail>(Url + sheetId))!;
        // A fresh sheet lets the teacher edit but not review or publish. Review opens to the
        // college admin once the sheet is Submitted, and publishing to the academic admin once it
        // is Approved.
        Assert.Equal((true, false, false), (detail.CanEdit, detail.CanReview, detail.CanPublish));
        await SetStatus(sheetId, ExperimentGradeSheetStatus.Submitted);
        Assert.True((await api.Client("CollegeAdmin", setup.CollegeId).GetFromJsonAsync<Detail>(Url + sheetId))!.CanReview);
        await SetStatus(sheetId, ExperimentGradeSheetStatus.Approved);
        Assert.True((await api.Client("AcademicAdmin").GetFromJsonAsync<Detail>(Url + sheetId))!.CanPublish);
    }

    [Fact]
    public async Task Settings_replace_the_items_with_empty_scores_until_submitted()
    {
        var (_, sheetId, teacher) = await ArrangeSheet();
        // A one-item scheme weighing 100, which replaces the two default items.
        var scheme = new { contributionWeight = 30, passScore = 50, items = new[] { new { name = "Report", kind = 2, weight = 100, isMandatory = true } } };

        Assert.Equal(HttpStatusCode.NoContent, (await teacher.PutAsJsonAsync(Url + $"sheets/{sheetId}/settings", scheme)).StatusCode);
        var item = Assert.Single(await ItemIds(sheetId));
        // Every record now holds exactly one score, for the new item, and that score is empty.
        Assert.All(await Records(sheetId), x => Assert.Equal((item, null), (Assert.Single(x.ItemScores).ExperimentGradeItemId, x.ItemScores.First().Score)));
        await SetStatus(sheetId, ExperimentGradeSheetStatus.Submitted);
        // After submission the settings can no longer be changed.
        Assert.Equal(HttpStatusCode.Conflict, (await teacher.PutAsJsonAsync(Url + $"sheets/{sheetId}/settings", scheme)).StatusCode);
    }

    [Fact]
    public async Task Records_recalculate_totals_by_participation_safety_and_mandatory_items()
    {
        var (setup, sheetId, teacher) = await ArrangeSheet();
        var items = await ItemIds(sheetId);
        var records = await Records(sheetId);
        var (booked, other) = (records.Single(x => x.StudentId == setup.BookedId).Id, records.Single(x => x.StudentId != setup.BookedId).Id);
        // Saves the rows, expects NoContent, and returns total, pass flag and abnormal reason. The
        // booked student's record comes first, because false sorts before true.
        async Task<(decimal?, bool?, string?)[]> Put(params object[] rows)
        {
            Assert.Equal(HttpStatusCode.NoContent, (await teacher.PutAsJsonAsync(Url + $"sheets/{sheetId}/records", new { records = rows })).StatusCode);
            return (await Records(sheetId)).OrderBy(x => x.Id != booked).Select(x => (x.TotalScore, x.IsPassed, x.AbnormalReason)).ToArray();
        }

        // With weights 60/40, the booked student completes with a safety violation and scores 80
        // and 90. The expected total of 48 is 80 × 0.6 alone, without the 36 the second item would
        // add, and the record fails. The absent student totals 0 and fails; each case expects its
        // own abnormal reason.
        Assert.Equal([(48m, false, "安全违规"), (0m, false, "缺勤")], await Put(
            RecordRow(booked, items, [80, 90], safety: true),
            RecordRow(other, items, [null, null], Status.Absent)));
        // Makeup with 100 and an empty second item totals 100 × 0.6 = 60, which reaches the pass
        // score of 60 with no abnormal reason. Excused leaves total and pass empty, whatever
        // scores are given.
        Assert.Equal([(60m, true, null), (null, null, "请假")], await Put(
            RecordRow(booked, items, [100, null], Status.Makeup),
            RecordRow(other, items, [50, 50], Status.Excused)));
        // Completed with the mandatory first item empty leaves total, pass flag and reason all
        // empty, even though the second item has 90.
        Assert.Equal((null, null, null), (await Put(RecordRow(booked, items, [null, 90])))[0]);
    }

    [Fact]
    public async Task Records_refuse_repeated_or_foreign_ids_bad_attempts_and_scores_and_a_submitted_sheet()
    {
        var (_, sheetId, teacher) = await ArrangeSheet();
        var items = await ItemIds(sheetId);
        var id = (await Records(sheetId))[0].Id;
        Task<HttpResponseMessage> Put(params object[] rows) => teacher.PutAsJsonAsync(Url + $"sheets/{sheetId}/records", new { records = rows });

        // Each body is refused as a whole with BadRequest. The bodies hold, in turn: the same
        // record twice, an unknown record id, attempt numbers 0 and 21, a score of 101, the same
        // item twice in one record, and an unknown item id.
        foreach (var rows in new[]
        {
            new[] { RecordRow(id, items, [1, 1]), RecordRow(id, items, [1, 1]) },
            [RecordRow(Guid.NewGuid(), items, [1, 1])],
            [RecordRow(id, items, [1, 1], attempt: 0)],
            [RecordRow(id, items, [1, 1], attempt: 21)],
            [RecordRow(id, items, [101, 1])],
            [RecordRow(id, [items[0], items[0]], [1, 1])],
            [RecordRow(id, [Guid.NewGuid()], [1])]
        })
        {
            Assert.Equal(HttpStatusCode.BadRequest, (await Put(rows)).StatusCode);
        }

        // A body that would otherwise be accepted is refused with Conflict once the sheet is
        // Submitted.
        await SetStatus(sheetId, ExperimentGradeSheetStatus.Submitted);
        Assert.Equal(HttpStatusCode.Conflict, (await Put(RecordRow(id, items, [1, 1]))).StatusCode);
    }

    [Fact]
    public async Task Mine_gives_a_student_their_records_on_published_sheets_only()
    {
        var (setup, sheetId, _) = await ArrangeSheet();
        var student = api.Client("Student", userId: setup.StudentUser);

        // The student's list stays empty until the sheet is Published. After that, the booked
        // student sees one record with both item scores.
        Assert.Empty((await student.GetFromJsonAsync<List<Row>>(Url + "mine"))!);
        await SetStatus(sheetId, ExperimentGradeSheetStatus.Published);
        Assert.Equal(2, Assert.Single((await student.GetFromJsonAsync<List<Row>>(Url + "mine"))!).ItemScores.Count);
    }
}
