/*
 * Tests course selection through the HTTP API and through the pure rules. It covers admin batch
 * enrolment, a student's view of a round's offerings, and selection and withdrawal with waitlists
 * and seat promotion. It also covers round limits and deadlines, finishing a round, importing
 * courses from a curriculum plan, and uploaded planned-course workbooks kept as import sessions.
 * SceneAsync builds the shared fixture of a class, an open round and one offering, and
 * OfferingAsync adds more offerings. Tests seed enrolments directly through EnrolmentAsync, call
 * the endpoints with role-specific clients from ApiFactory, and check both responses and leftover
 * rows, so a refused request is shown to write nothing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.CourseSelection;
using Jiaowu.Api.Services.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class CourseSelectionTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Holds what SceneAsync creates, so tests can add offerings to the same round and plan, or
    /// students to the same class.
    /// </summary>
    private sealed record Scene(AdministrativeClass Class, CourseSelectionRound Round, SchedulePlan Plan, CourseSelectionOffering Offering);

    /// <summary>
    /// The round stays raw JSON because only its isOpen flag is read; the offerings bind to the
    /// API's DTO.
    /// </summary>
    private sealed record StudentOfferings(JsonElement Round, List<StudentOfferingDto> Offerings);

    // A grade-2025 class, an open round for that grade, and an offering of a public required
    // course taught on Mondays, periods 1-2, in the term's published plan.
    private async Task<Scene> SceneAsync(int capacity = 30)
    {
        var college = await api.College();
        var major = await api.Add(new Major { CollegeId = college.Id });
        var administrativeClass = await api.Add(new AdministrativeClass { Name = "CS 25-1", Grade = 2025, MajorId = major.Id });
        var term = await api.Term();
        // The round opened a day ago and runs five more days, with withdrawal allowed for three.
        // It caps selection at 10 credits and 5 courses and admits only grade 2025, the grade of
        // the class above.
        var round = await api.Add(new CourseSelectionRound
        {
            AcademicTermId = term.Id, Status = CourseSelectionRoundStatus.Open, Name = "R1",
            StartsAt = DateTimeOffset.UtcNow.AddDays(-1), EndsAt = DateTimeOffset.UtcNow.AddDays(5), WithdrawalEndsAt = DateTimeOffset.UtcNow.AddDays(3),
            MaxCredits = 10, MaxCourseCount = 5, EligibleGrades = [new CourseSelectionRoundGrade { Grade = 2025 }]
        });
        // The plan is Published, so the entries OfferingAsync adds to it serve as the offerings'
        // timetable in clash checks and in the student view.
        var plan = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Published });
        return new Scene(administrativeClass, round, plan, await OfferingAsync(round, plan, capacity, startPeriod: 1));
    }

    private async Task<CourseSelectionOffering> OfferingAsync(
        CourseSelectionRound round, SchedulePlan plan, int capacity, int startPeriod, Guid? courseId = null, bool isOpenToAll = true)
    {
        // Without a courseId, a new two-credit course is created, so each call yields a distinct
        // course. Passing a courseId gives a second offering of the same course, which the
        // waitlist-expiry and other-term tests need.
        if (courseId is null)
        {
            var category = await api.Add(new CourseCategory { Name = "Public" });
            courseId = (await api.Add(new Course
            {
                Code = "PR-" + Guid.NewGuid().ToString("N")[..6], Name = "Public", CollegeId = (await api.College()).Id,
                CourseCategoryId = category.Id, Credits = 2, Nature = CourseNature.GeneralRequired, AssessmentMethod = AssessmentMethod.Examination
            })).Id;
        }

        var task = await api.Add(new TeachingTask
        {
            TaskNumber = "T", Name = "Task", CourseId = courseId.Value, AcademicTermId = round.AcademicTermId,
            Status = TeachingTaskStatus.Published, SchedulingMode = TeachingTaskSchedulingMode.Standard
        });
        // Every offering meets on Monday for two periods starting at startPeriod, in weeks 1-16,
        // with no classroom. Start periods 1 and 2 overlap, while 5, 7 and 9 stay clear of periods
        // 1-2.
        await api.Add(new ScheduleEntry
        {
            SchedulePlanId = plan.Id, TeachingTaskId = task.Id, DayOfWeek = 1, StartPeriod = startPeriod, PeriodCount = 2,
            StartWeek = 1, EndWeek = 16, WeekPattern = WeekPattern.All
        });
        // IsOpenToAll false limits the offering to classes linked to its teaching task.
        return await api.Add(new CourseSelectionOffering
        {
            CourseSelectionRoundId = round.Id, TeachingTaskId = task.Id, Capacity = capacity, IsOpenToAll = isOpenToAll
        });
    }

    /// <summary>
    /// The userId links the row to the identity a Student client signs in as. The random suffix
    /// keeps student numbers distinct across tests.
    /// </summary>
    private Task<Student> StudentAsync(Guid classId, Guid? userId = null) => api.Add(new Student
    {
        AdministrativeClassId = classId, UserId = userId, StudentNumber = "S" + Guid.NewGuid().ToString("N")[..6], Name = "Student", Status = StudentStatus.Active
    });

    /// <summary>
    /// Seeds enrolment rows straight into the database rather than through the selection endpoints.
    /// </summary>
    private Task<CourseEnrollment> EnrolmentAsync(Guid offeringId, Guid studentId, CourseEnrollmentStatus status, DateTimeOffset? waitlistedAt = null) =>
        api.Add(new CourseEnrollment { CourseSelectionOfferingId = offeringId, StudentId = studentId, Status = status, WaitlistedAt = waitlistedAt });

    /// <summary>
    /// Posts as AcademicAdmin; the first admin test also shows a Student client being refused on
    /// this route.
    /// </summary>
    private Task<HttpResponseMessage> EnrollAsync(Guid offeringId, params Guid[] studentIds) =>
        api.Client("AcademicAdmin").PostAsJsonAsync($"api/course-selections/offerings/{offeringId}/admin-enroll", new EnrollStudentsRequest(studentIds));

    [Fact]
    public async Task Admin_enroll_seats_the_batch_reusing_a_withdrawn_row_and_expiring_other_waitlists_of_the_course()
    {
        var scene = await SceneAsync();
        var a = await StudentAsync(scene.Class.Id);
        var b = await StudentAsync(scene.Class.Id);
        // Student a already has a Withdrawn row for this offering, which the enrolment must reuse.
        var withdrawn = await EnrolmentAsync(scene.Offering.Id, a.Id, CourseEnrollmentStatus.Withdrawn);
        var sameCourse = await api.Db(db => db.TeachingTasks.Where(x => x.Id == scene.Offering.TeachingTaskId).Select(x => x.CourseId).SingleAsync());
        var other = await OfferingAsync(scene.Round, scene.Plan, 30, startPeriod: 5, sameCourse);
        // Student a is also waitlisted for another offering of the same course.
        var waitlist = await EnrolmentAsync(other.Id, a.Id, CourseEnrollmentStatus.Waitlisted, DateTimeOffset.UtcNow);

        var response = await EnrollAsync(scene.Offering.Id, a.Id, b.Id);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // enrolledCount counts both students of the batch.
        Assert.Equal(2, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("enrolledCount").GetInt32());
        var rows = await api.Db(db => db.CourseEnrollments.Where(x => x.StudentId == a.Id || x.StudentId == b.Id).ToListAsync());
        // Three rows: a's reused row, b's new row, and a's waitlist row for the other offering.
        Assert.Equal(3, rows.Count);
        var reused = rows.Single(x => x.Id == withdrawn.Id);
        // Reuse sets the row back to Enrolled and clears WithdrawnAt.
        Assert.Equal((CourseEnrollmentStatus.Enrolled, (DateTimeOffset?)null), (reused.Status, reused.WithdrawnAt));
        Assert.Equal(CourseEnrollmentStatus.Enrolled, rows.Single(x => x.StudentId == b.Id).Status);
        // Enrolling a in one offering of the course expired a's waitlist place in the other.
        Assert.Equal(CourseEnrollmentStatus.Expired, rows.Single(x => x.Id == waitlist.Id).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client("Student").PostAsJsonAsync(
            $"api/course-selections/offerings/{scene.Offering.Id}/admin-enroll", new EnrollStudentsRequest([b.Id]))).StatusCode);
    }

    [Fact]
    public async Task Admin_enroll_refuses_a_bad_batch_the_seats_it_lacks_and_a_clash_and_writes_nothing()
    {
        // Capacity 4 with the two students seated below leaves exactly 2 free seats.
        var scene = await SceneAsync(capacity: 4);
        var (a, b, c) = (await StudentAsync(scene.Class.Id), await StudentAsync(scene.Class.Id), await StudentAsync(scene.Class.Id));
        foreach (var seated in new[] { await StudentAsync(scene.Class.Id), await StudentAsync(scene.Class.Id) })
        {
            await EnrolmentAsync(scene.Offering.Id, seated.Id, CourseEnrollmentStatus.Enrolled);
        }

        // Another course on Monday periods 2-3 overlaps the offering's periods 1-2.
        var clashing = await OfferingAsync(scene.Round, scene.Plan, 30, startPeriod: 2);
        await EnrolmentAsync(clashing.Id, a.Id, CourseEnrollmentStatus.Enrolled);

        // An empty batch is a bad request, and so is a batch naming the same student twice.
        Assert.Equal(HttpStatusCode.BadRequest, (await EnrollAsync(scene.Offering.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await EnrollAsync(scene.Offering.Id, b.Id, b.Id)).StatusCode);
        // Three students for two seats is a Conflict whose detail says only 2 seats remain. The
        // seat shortfall is reported even though a also clashes.
        var full = await EnrollAsync(scene.Offering.Id, a.Id, b.Id, c.Id);
        Assert.Equal(HttpStatusCode.Conflict, full.StatusCode);
        Assert.Contains("仅剩 2 个名额", (await full.Content.ReadFromJsonAsync<ProblemDetails>())!.Detail);
        // Two students fit here, but a's enrolment on Monday periods 2-3 clashes with the
        // offering's periods 1-2, so the whole batch is refused with a time-conflict detail.
        var clash = await EnrollAsync(scene.Offering.Id, b.Id, a.Id);
        Assert.Equal(HttpStatusCode.Conflict, clash.StatusCode);
        Assert.Contains("时间冲突", (await clash.Content.ReadFromJsonAsync<ProblemDetails>())!.Detail);
        // None of the refused batches wrote anything: b, who alone would fit, and c have no rows
        // at all.
        Assert.False(await api.Db(db => db.CourseEnrollments.AnyAsync(x => x.StudentId == b.Id || x.StudentId == c.Id)));
    }

    [Fact]
    public async Task Student_offerings_list_the_rounds_offerings_for_the_class_with_counts_status_timetable_and_waitlist_place()
    {
        var scene = await SceneAsync();
        var userId = Guid.NewGuid();
        var me = await StudentAsync(scene.Class.Id, userId);
        var ahead = await StudentAsync(scene.Class.Id);
        // ahead joined the waitlist an hour before me, so me is second in the queue.
        await EnrolmentAsync(scene.Offering.Id, ahead.Id, CourseEnrollmentStatus.Waitlisted, DateTimeOffset.UtcNow.AddHours(-2));
        await EnrolmentAsync(scene.Offering.Id, me.Id, CourseEnrollmentStatus.Waitlisted, DateTimeOffset.UtcNow.AddHours(-1));
        // Restricted to the scene's class through the TeachingTaskClass link below, so it is
        // listed; ahead's enrolment gives it an enrolled count of 1.
        var forClass = await OfferingAsync(scene.Round, scene.Plan, 30, startPeriod: 5, isOpenToAll: false);
        await api.Add(new TeachingTaskClass { TeachingTaskId = forClass.TeachingTaskId, AdministrativeClassId = scene.Class.Id });
        await EnrolmentAsync(forClass.Id, ahead.Id, CourseEnrollmentStatus.Enrolled);
        // Restricted but linked to no class, so it must not appear in the list.
        await OfferingAsync(scene.Round, scene.Plan, 30, startPeriod: 7, isOpenToAll: false);
        // An enrolment in the same course in another term's round.
        var oldRound = await api.Add(new CourseSelectionRound { AcademicTermId = (await api.Term(false)).Id, Status = CourseSelectionRoundStatus.Closed });
        var sameCourse = await api.Db(db => db.TeachingTasks.Where(x => x.Id == forClass.TeachingTaskId).Select(x => x.CourseId).SingleAsync());
        // me's enrolment in the old round's offering of forClass's course sets
        // HasEnrollmentInOtherTerm on forClass only.
        await EnrolmentAsync((await OfferingAsync(oldRound, scene.Plan, 30, startPeriod: 9, sameCourse)).Id, me.Id, CourseEnrollmentStatus.Enrolled);
        var client = api.Client("Student", userId: userId);

        var view = await client.GetFromJsonAsync<StudentOfferings>($"api/course-selections/rounds/{scene.Round.Id}/student/offerings");

        Assert.True(view!.Round.GetProperty("isOpen").GetBoolean());
        Assert.Equal(new HashSet<Guid> { forClass.Id, scene.Offering.Id }, view.Offerings.Select(x => x.Id).ToHashSet());
        var waiting = view.Offerings.Single(x => x.Id == scene.Offering.Id);
        // Nobody is enrolled in the scene's offering, both students are waiting, and me is second
        // by waitlist time.
        Assert.Equal((0, 2, CourseEnrollmentStatus.Waitlisted, 2, false), (waiting.EnrolledCount, waiting.WaitlistedCount, waiting.EnrollmentStatus, waiting.WaitlistPosition, waiting.HasEnrollmentInOtherTerm));
        var other = view.Offerings.Single(x => x.Id == forClass.Id);
        // me has no row in forClass, so its status and waitlist position are null.
        Assert.Equal((1, (CourseEnrollmentStatus?)null, (int?)null, true), (other.EnrolledCount, other.EnrollmentStatus, other.WaitlistPosition, other.HasEnrollmentInOtherTerm));
        // The timetable reports Monday periods 5-6. The entry has no classroom, so the room name
        // is the no-room label.
        Assert.Equal((1, 5, 2, "不占用教室"), (other.Schedule[0].DayOfWeek, other.Schedule[0].StartPeriod, other.Schedule[0].PeriodCount, other.Schedule[0].ClassroomName));

        var draft = await api.Add(new CourseSelectionRound { AcademicTermId = scene.Round.AcademicTermId, Status = CourseSelectionRoundStatus.Draft });
        // Students get NotFound for a Draft round.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/course-selections/rounds/{draft.Id}/student/offerings")).StatusCode);
        var seniorUser = Guid.NewGuid();
        var seniors = await api.Add(new AdministrativeClass { Name = "CS 24-1", Grade = 2024, MajorId = scene.Class.MajorId });
        await StudentAsync(seniors.Id, seniorUser);
        // A grade-2024 student is outside the round's eligible grades and is Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client("Student", userId: seniorUser)
            .GetAsync($"api/course-selections/rounds/{scene.Round.Id}/student/offerings")).StatusCode);
        // A Student identity with no student row gets NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("Student")
            .GetAsync($"api/course-selections/rounds/{scene.Round.Id}/student/offerings")).StatusCode);
    }

    /// <summary>
    /// Builds a two-period entry; weeks default to 1-16.
    /// </summary>
    private static ScheduleEntry Entry(int day, int start, WeekPattern pattern, int fromWeek = 1, int toWeek = 16) =>
        new() { DayOfWeek = day, StartPeriod = start, PeriodCount = 2, WeekPattern = pattern, StartWeek = fromWeek, EndWeek = toWeek };

    /// <summary>
    /// Checks a single pair of entries through the list-based rule.
    /// </summary>
    private static bool Clash(ScheduleEntry a, ScheduleEntry b) => CourseSelectionRules.HasScheduleConflict([a], [b]);

    [Fact]
    public void Schedule_clash_needs_one_day_overlapping_periods_and_a_week_both_are_taught()
    {
        // Periods 1-2 and 2-3 share period 2.
        Assert.True(Clash(Entry(1, 1, WeekPattern.All), Entry(1, 2, WeekPattern.All)));
        // Periods 1-2 and 3-4 only touch, so they do not clash.
        Assert.False(Clash(Entry(1, 1, WeekPattern.All), Entry(1, 3, WeekPattern.All)));
        Assert.False(Clash(Entry(1, 1, WeekPattern.All), Entry(2, 1, WeekPattern.All)));
        // Odd and even patterns never share a week; odd against All shares every odd week.
        Assert.False(Clash(Entry(1, 1, WeekPattern.Odd), Entry(1, 1, WeekPattern.Even)));
        Assert.True(Clash(Entry(1, 1, WeekPattern.Odd), Entry(1, 1, WeekPattern.All)));
        Assert.False(Clash(Entry(1, 1, WeekPattern.All, 1, 8), Entry(1, 1, WeekPattern.All, 9, 16)));
        // The week ranges share only week 8, which is even, and the odd-week entry is not taught
        // then.
        Assert.False(Clash(Entry(1, 1, WeekPattern.Odd, 1, 8), Entry(1, 1, WeekPattern.All, 8, 10)));
    }

    [Fact]
    public void Course_limit_counts_up_to_the_maximum_and_selection_is_open_only_in_an_open_rounds_window()
    {
        // Equal arguments count as reached; a second argument one below the first does not.
        Assert.True(CourseSelectionRules.HasReachedCourseLimit(3, 3));
        Assert.False(CourseSelectionRules.HasReachedCourseLimit(3, 2));
        var now = DateTimeOffset.UtcNow;
        var round = new CourseSelectionRound { Status = CourseSelectionRoundStatus.Open, StartsAt = now.AddDays(-1), EndsAt = now.AddDays(1) };
        Assert.True(CourseSelectionRules.IsSelectionOpen(round, now));
        // One day before StartsAt and one day after EndsAt both fall outside the window.
        Assert.False(CourseSelectionRules.IsSelectionOpen(round, now.AddDays(-2)));
        Assert.False(CourseSelectionRules.IsSelectionOpen(round, now.AddDays(2)));
        round.Status = CourseSelectionRoundStatus.Closed;
        // A Closed round is shut even inside its window.
        Assert.False(CourseSelectionRules.IsSelectionOpen(round, now));
    }

    private const string Selections = "api/course-selections";

    /// <summary>
    /// A fresh user id on each call gives every test student its own signed-in client.
    /// </summary>
    private async Task<(Student Student, HttpClient Client)> SignedInAsync(Guid classId)
    {
        var userId = Guid.NewGuid();
        return (await StudentAsync(classId, userId), api.Client("Student", userId: userId));
    }

    /// <summary>
    /// Single() expects exactly one outcome, so callers select or withdraw one offering at a time.
    /// </summary>
    private static async Task<StudentCourseSelectionOutcomeDto> MutateAsync(HttpClient client, Guid[]? select = null, Guid[]? withdraw = null) =>
        (await (await client.PostAsJsonAsync(Selections, new StudentCourseSelectionMutationRequest(select, withdraw)))
            .Content.ReadFromJsonAsync<StudentCourseSelectionMutationResultDto>())!.Items.Single();

    /// <summary>
    /// Accepts or declines the seat held for a student promoted from the waitlist.
    /// </summary>
    private static Task<HttpResponseMessage> ConfirmAsync(HttpClient client, Guid offeringId, bool accept) =>
        client.PostAsJsonAsync($"{Selections}/promoted-candidate-confirmations", new PromotedCandidateConfirmationRequest(offeringId, accept));

    [Fact]
    public async Task Courses_list_what_the_student_may_select_in_a_term_with_an_open_round_and_204_without_a_student_row()
    {
        var scene = await SceneAsync();
        var (_, client) = await SignedInAsync(scene.Class.Id);
        // A restricted offering not linked to the class must be left out of the list.
        await OfferingAsync(scene.Round, scene.Plan, 30, startPeriod: 5, isOpenToAll: false);

        var view = await client.GetFromJsonAsync<JsonElement>($"{Selections}/courses?academicTermId={scene.Round.AcademicTermId}");

        Assert.True(view.GetProperty("isCourseSelectionInProgress").GetBoolean());
        Assert.Equal(scene.Offering.Id, view.GetProperty("offerings").EnumerateArray().Single().GetProperty("id").GetGuid());
        // The term from api.Term(false) has no open round here, so selection is not in progress
        // and no offerings are listed.
        var closed = await client.GetFromJsonAsync<JsonElement>($"{Selections}/courses?academicTermId={(await api.Term(false)).Id}");
        Assert.Equal((false, 0), (closed.GetProperty("isCourseSelectionInProgress").GetBoolean(), closed.GetProperty("offerings").GetArrayLength()));
        // A Student identity without a student row gets 204 No Content; a Teacher is Forbidden.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client("Student").GetAsync($"{Selections}/courses")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client("Teacher").GetAsync($"{Selections}/courses")).StatusCode);
    }

    [Fact]
    public async Task A_full_offering_waitlists_and_the_first_in_the_queue_confirms_a_freed_seat_or_declines_it_as_history_shows()
    {
        // With one seat, the first student takes it and the second waits.
        var scene = await SceneAsync(capacity: 1);
        var (_, first) = await SignedInAsync(scene.Class.Id);
        var (_, second) = await SignedInAsync(scene.Class.Id);
        Assert.Equal(CourseEnrollmentStatus.Enrolled, (await MutateAsync(first, select: [scene.Offering.Id])).Status);
        Assert.Equal(CourseEnrollmentStatus.Waitlisted, (await MutateAsync(second, select: [scene.Offering.Id])).Status);
        // Confirming while no seat has been freed is a Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await ConfirmAsync(second, scene.Offering.Id, accept: true)).StatusCode);

        Assert.Equal(CourseEnrollmentStatus.Withdrawn, (await MutateAsync(first, withdraw: [scene.Offering.Id])).Status);
        // The freed seat is the waiting student's: selecting again queues behind them.
        Assert.Equal(CourseEnrollmentStatus.Waitlisted, (await MutateAsync(first, select: [scene.Offering.Id])).Status);
        // The second student, promoted by the withdrawal, accepts and is enrolled.
        var confirmed = await ConfirmAsync(second, scene.Offering.Id, accept: true);
        Assert.Equal(CourseEnrollmentStatus.Enrolled, (await confirmed.Content.ReadFromJsonAsync<PromotedCandidateConfirmationResultDto>())!.Status);
        // The first student, queued again, declines the offer, and the call succeeds.
        Assert.Equal(HttpStatusCode.OK, (await ConfirmAsync(first, scene.Offering.Id, accept: false)).StatusCode);

        // The first student's history holds a single item for the offering: Withdrawn, with a
        // withdrawal time.
        var history = Assert.Single((await first.GetFromJsonAsync<List<StudentCourseSelectionHistoryItemDto>>($"{Selections}/history"))!);
        Assert.Equal((scene.Offering.Id, CourseEnrollmentStatus.Withdrawn, true), (history.OfferingId, history.Status, history.WithdrawnAt is not null));
    }

    [Fact]
    public async Task Concurrent_selections_of_one_offering_fill_its_capacity_and_waitlist_the_rest()
    {
        // Two seats are raced for by six students and one admin enrolment.
        var scene = await SceneAsync(capacity: 2);
        var clients = new List<HttpClient>();
        for (var i = 0; i < 6; i++)
        {
            clients.Add((await SignedInAsync(scene.Class.Id)).Client);
        }

        var byAdmin = await StudentAsync(scene.Class.Id);

        // Admin enrolment takes the same lock, so no seat is filled twice.
        var admin = EnrollAsync(scene.Offering.Id, byAdmin.Id);
        var outcomes = await Task.WhenAll(clients.Select(client => MutateAsync(client, select: [scene.Offering.Id])));
        await admin;

        // Whatever the interleaving, exactly two seats are filled.
        Assert.Equal(2, await api.Db(db => db.CourseEnrollments.CountAsync(x => x.CourseSelectionOfferingId == scene.Offering.Id && x.Status == CourseEnrollmentStatus.Enrolled)));
        // Every student gets either a seat or a waitlist place; none is refused.
        Assert.Equal(6, outcomes.Count(x => x.Status is CourseEnrollmentStatus.Enrolled or CourseEnrollmentStatus.Waitlisted));
    }

    [Fact]
    public async Task Mutation_refuses_a_withdrawal_after_the_deadline_and_a_selection_past_the_credit_limit()
    {
        var scene = await SceneAsync();
        var (me, client) = await SignedInAsync(scene.Class.Id);
        await EnrolmentAsync(scene.Offering.Id, me.Id, CourseEnrollmentStatus.Enrolled);
        var other = await OfferingAsync(scene.Round, scene.Plan, 30, startPeriod: 5);
        // ExecuteUpdateAsync changes the round directly in the database: withdrawal closed an hour
        // ago and the credit cap drops to 3.
        await api.Db(db => db.CourseSelectionRounds.Where(x => x.Id == scene.Round.Id).ExecuteUpdateAsync(x => x
            .SetProperty(round => round.WithdrawalEndsAt, DateTimeOffset.UtcNow.AddHours(-1))
            .SetProperty(round => round.MaxCredits, 3)));

        // A late withdrawal leaves the row Enrolled and explains why in the message.
        var late = await MutateAsync(client, withdraw: [scene.Offering.Id]);
        // The student already holds 2 credits, so another 2-credit course would make 4, over the
        // cap of 3; no status is returned.
        var over = await MutateAsync(client, select: [other.Id]);

        Assert.Equal((CourseEnrollmentStatus.Enrolled, "已过本轮退课截止时间。"), (late.Status!.Value, late.Message));
        Assert.Equal(((CourseEnrollmentStatus?)null, "选课后将超过本轮 3 学分上限。"), (over.Status, over.Message));
        // The student still has exactly one enrolment.
        Assert.Equal(1, await api.Db(db => db.CourseEnrollments.CountAsync(x => x.StudentId == me.Id && x.Status == CourseEnrollmentStatus.Enrolled)));
    }

    [Fact]
    public async Task A_student_who_finished_the_round_may_change_nothing_more()
    {
        var scene = await SceneAsync();
        var (_, client) = await SignedInAsync(scene.Class.Id);

        // Finishing posts no body and stamps FinishedAt.
        var finished = await (await client.PostAsync($"{Selections}/finish", null)).Content.ReadFromJsonAsync<StudentCourseSelectionMutationResultDto>();

        Assert.NotNull(finished!.FinishedAt);
        // Finishing twice is a Conflict, and a later selection is refused with a message instead
        // of a status.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"{Selections}/finish", null)).StatusCode);
        var refused = await MutateAsync(client, select: [scene.Offering.Id]);
        Assert.Equal(((CourseEnrollmentStatus?)null, "你已完成本轮选课，不能再更改。"), (refused.Status, refused.Message));
    }

    [Fact]
    public async Task Scheme_import_selects_an_offering_for_each_requested_course_of_the_students_curriculum_plan()
    {
        var scene = await SceneAsync();
        var (me, client) = await SignedInAsync(scene.Class.Id);
        var courseId = await api.Db(db => db.TeachingTasks.Where(x => x.Id == scene.Offering.TeachingTaskId).Select(x => x.CourseId).SingleAsync());
        // A published plan for the class's major and grade 2025 that lists the scene's course.
        var plan = await api.Add(new CurriculumPlan
        {
            MajorId = scene.Class.MajorId, EffectiveGrade = 2025, Status = CurriculumPlanStatus.Published,
            Modules = [new CurriculumModule { Courses = [new CurriculumCourse { CourseId = courseId, RecommendedSemester = 1 }] }]
        });
        // A random course id that no plan contains.
        var outside = Guid.NewGuid();

        var response = await client.PostAsJsonAsync($"{Selections}/scheme-imports", new CourseSchemeImportAppliedRequest(scene.Round.AcademicTermId, [courseId, outside]));

        var result = await response.Content.ReadFromJsonAsync<CourseSchemeImportAppliedResultDto>();
        Assert.Equal(plan.Id, result!.CurriculumPlanId);
        // The listed course is matched to the round's offering and enrolled. The unknown course
        // gets no offering and a message that it is not in the plan.
        Assert.Equal(new CourseSchemeImportItemDto(courseId, scene.Offering.Id, CourseEnrollmentStatus.Enrolled, null), result.Items[0]);
        Assert.Equal(new CourseSchemeImportItemDto(outside, null, null, "该课程不在培养方案中。"), result.Items[1]);
        Assert.True(await api.Db(db => db.CourseEnrollments.AnyAsync(x => x.StudentId == me.Id && x.Status == CourseEnrollmentStatus.Enrolled)));
    }

    private const string Sessions = "api/course-selections/scheme-import-sessions";

    /// <summary>
    /// The header row expected in uploaded workbooks: course code, term, and task number.
    /// </summary>
    private static readonly string[] Columns = ["课程代码", "学期", "教学任务编号"];

    private sealed record ImportScene(Student Student, HttpClient Client, Course Course, CourseSelectionOffering Offering);

    // A signed-in student of the scene's class, and the scene's offering with its course.
    private async Task<ImportScene> ImportSceneAsync()
    {
        var scene = await SceneAsync();
        var (student, client) = await SignedInAsync(scene.Class.Id);
        var course = await api.Db(db => db.TeachingTasks.Where(x => x.Id == scene.Offering.TeachingTaskId).Select(x => x.Course).SingleAsync());
        return new ImportScene(student, client, course, scene.Offering);
    }

    /// <summary>
    /// Sends the bytes under the PlannedCourseWorkbookFile form field with the given file name;
    /// tests pass bad bytes or names to check refusals.
    /// </summary>
    private static MultipartFormDataContent Upload(byte[] content, string fileName) =>
        new() { { new ByteArrayContent(content), "PlannedCourseWorkbookFile", fileName } };

    /// <summary>
    /// Writes the headers to row 1 and each data row below them as text cells in a sheet named
    /// Plan. A row shorter than the headers leaves its remaining cells empty, and the file always
    /// gets a non-ASCII name so the download headers can be checked.
    /// </summary>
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

    /// <summary>
    /// Uploads a workbook with the standard columns and returns the session it created.
    /// </summary>
    private static async Task<StudentPlannedCourseImportSessionDto> CreateAsync(HttpClient client, params string[][] rows) =>
        (await (await client.PostAsync(Sessions, Workbook(Columns, rows))).Content.ReadFromJsonAsync<StudentPlannedCourseImportSessionDto>())!;

    [Fact]
    public async Task Upload_stores_the_rows_which_the_student_reads_back_and_nobody_else_finds()
    {
        var scene = await ImportSceneAsync();

        // The first row gives only a course code; the second fills all three columns.
        var created = await CreateAsync(scene.Client, [scene.Course.Code, "", ""], ["X-9", "2026-2027-1", "T9"]);

        Assert.Equal((PlannedCourseImportSessionStatus.Pending, "方案 1.xlsx"), (created.Status, created.FileName));
        var read = await scene.Client.GetFromJsonAsync<StudentPlannedCourseImportSessionDto>($"{Sessions}/{created.Id}");
        // Blank cells come back as null.
        Assert.Equal((scene.Course.Code, (string?)null, (string?)null), (read!.Rows[0].CourseCode, read.Rows[0].AcademicTermName, read.Rows[0].TaskNumber));
        Assert.Equal(("X-9", "2026-2027-1", "T9"), (read.Rows[1].CourseCode, read.Rows[1].AcademicTermName!, read.Rows[1].TaskNumber!));
        var other = await ImportSceneAsync();
        // Another student cannot see the session, and an unknown id is not found either.
        Assert.Equal(HttpStatusCode.NotFound, (await other.Client.GetAsync($"{Sessions}/{created.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await scene.Client.GetAsync($"{Sessions}/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Upload_refuses_a_file_that_is_no_xlsx_too_large_unreadable_or_without_the_columns()
    {
        var scene = await ImportSceneAsync();

        // A name that is not .xlsx is refused, and so are two bytes that only carry an .xlsx name.
        Assert.Equal(HttpStatusCode.BadRequest, (await scene.Client.PostAsync(Sessions, Upload([1, 2], "plan.csv"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await scene.Client.PostAsync(Sessions, Upload([1, 2], "plan.xlsx"))).StatusCode);
        // One byte past MaxFileSize is refused with a message about the size limit.
        var large = await scene.Client.PostAsync(Sessions, Upload(new byte[PlannedCourseImportWorkbookService.MaxFileSize + 1], "plan.xlsx"));
        Assert.Equal(HttpStatusCode.BadRequest, large.StatusCode);
        Assert.Contains("不能超过 2 MB", await large.Content.ReadAsStringAsync());
        // Headers other than the expected columns are refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await scene.Client.PostAsync(Sessions, Workbook(["课程", "学期"], ["C1", ""]))).StatusCode);
        // None of the refused uploads left a session behind.
        Assert.False(await api.Db(db => db.PlannedCourseImportSessions.AnyAsync(x => x.StudentId == scene.Student.Id)));
    }

    [Fact]
    public async Task Download_returns_the_stored_workbook_under_its_name_or_the_session_id()
    {
        var scene = await ImportSceneAsync();
        var created = await CreateAsync(scene.Client, [scene.Course.Code]);
        // A session stored without a file name; its content is not a workbook, since only its
        // download headers are checked.
        var unnamed = await api.Add(new PlannedCourseImportSession { StudentId = scene.Student.Id, ContentType = "application/octet-stream", FileContent = [7] });

        var response = await scene.Client.GetAsync($"{Sessions}/{created.Id}/download");

        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        // Row 2, column 1 holds the course code, below the header row.
        Assert.Equal(scene.Course.Code, workbook.Worksheet(1).Cell(2, 1).GetString());
        // The non-ASCII name is sent in the UTF-8 percent-encoded filename* form.
        Assert.Contains("filename*=UTF-8''%E6%96%B9%E6%A1%88%201.xlsx", response.Content.Headers.ContentDisposition!.ToString());
        var fallback = await scene.Client.GetAsync($"{Sessions}/{unnamed.Id}/download");
        // Without a stored name, the download is named from the session id in N format.
        Assert.Contains($"{unnamed.Id:N}.xlsx", fallback.Content.Headers.ContentDisposition!.ToString());
    }

    [Fact]
    public async Task Continue_selects_each_rows_offering_records_the_outcome_and_applies_once()
    {
        var scene = await ImportSceneAsync();
        // Row one names the scene's course with task number T, which OfferingAsync gives every
        // task. Row two names a course with no offering this term.
        var created = await CreateAsync(scene.Client, [scene.Course.Code, "2026-2027-1", "T"], ["X-9"]);

        var response = await scene.Client.PostAsync($"{Sessions}/{created.Id}/continue", null);

        var result = await response.Content.ReadFromJsonAsync<StudentCourseSelectionMutationResultDto>();
        Assert.Equal(new StudentCourseSelectionOutcomeDto(scene.Offering.Id, CourseEnrollmentStatus.Enrolled, null), result!.Items[0]);
        // A row without an offering reports an empty offering id and a message.
        Assert.Equal(new StudentCourseSelectionOutcomeDto(Guid.Empty, null, "本学期没有可选的教学班。"), result.Items[1]);
        Assert.True(await api.Db(db => db.CourseEnrollments.AnyAsync(x => x.StudentId == scene.Student.Id && x.Status == CourseEnrollmentStatus.Enrolled)));
        var read = await scene.Client.GetFromJsonAsync<StudentPlannedCourseImportSessionDto>($"{Sessions}/{created.Id}");
        // The session is now Applied and keeps each row's outcome.
        Assert.Equal((PlannedCourseImportSessionStatus.Applied, CourseEnrollmentStatus.Enrolled), (read!.Status, read.Rows[0].Status!.Value));
        // An applied session cannot be continued or cancelled again, and another student gets
        // NotFound for it.
        Assert.Equal(HttpStatusCode.Conflict, (await scene.Client.PostAsync($"{Sessions}/{created.Id}/continue", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await scene.Client.PostAsync($"{Sessions}/{created.Id}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await (await ImportSceneAsync()).Client.PostAsync($"{Sessions}/{created.Id}/continue", null)).StatusCode);
    }

    [Fact]
    public async Task A_cancelled_session_cannot_be_continued()
    {
        var scene = await ImportSceneAsync();
        var created = await CreateAsync(scene.Client, [scene.Course.Code]);

        var cancelled = await (await scene.Client.PostAsync($"{Sessions}/{created.Id}/cancel", null)).Content.ReadFromJsonAsync<StudentPlannedCourseImportSessionDto>();

        Assert.Equal(PlannedCourseImportSessionStatus.Cancelled, cancelled!.Status);
        var refused = await scene.Client.PostAsync($"{Sessions}/{created.Id}/continue", null);
        // Continuing a cancelled session is a Conflict, and no enrolment is created.
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Equal("该选课方案已取消。", (await refused.Content.ReadFromJsonAsync<ProblemDetails>())!.Detail);
        Assert.False(await api.Db(db => db.CourseEnrollments.AnyAsync(x => x.StudentId == scene.Student.Id)));
    }
}
