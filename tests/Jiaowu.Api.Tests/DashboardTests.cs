/*
 * Tests the dashboard endpoint at api/dashboard: which audience each role gets, and the counts and
 * pending items worked out for it. The main test seeds two colleges, Alpha and Beta, a current and
 * a past term, and for almost every entity kind adds rows in both colleges plus rows the dashboard
 * must leave out: suspended, retired, disabled, draft, withdrawn, closed or past-term. Then one
 * school-wide result and one result for Alpha's college admin are compared field by field. A
 * second test class gets its own fixture, so it can run without any current term.
 */
using System.Net.Http.Json;
using Jiaowu.Api.Controllers;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Tests;

public sealed class DashboardTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Counts_the_current_term_for_the_school_and_for_a_college_admins_own_college()
    {
        var a = await api.College("Alpha");
        var b = await api.College("Beta");
        var term = await api.Term();
        // A past term, so the tasks, rounds, offerings and grade sheets seeded against it show
        // that term-bound figures look only at the current term.
        var oldTerm = await api.Term(isCurrent: false);
        var studentA = await api.Student(a.Id);
        var studentB = await api.Student(b.Id);
        // One suspended student, one retired teacher and one disabled course, all in Alpha. The
        // expected counts leave them out: the school sees 2 students, 2 teachers and 2 courses,
        // and Alpha sees 1 of each.
        await api.Student(a.Id, StudentStatus.Suspended);
        var teacherA = await api.Teacher(a.Id);
        var teacherB = await api.Teacher(b.Id);
        await api.Teacher(a.Id, TeacherStatus.Retired);
        var courseA = await api.Course(a.Id);
        var courseB = await api.Course(b.Id);
        await api.Course(a.Id, isEnabled: false);
        var taskA = await api.TeachingTask(courseA.Id, term.Id);
        // Alpha gets one normal task and one Draft task in the current term, plus one task in the
        // past term. Beta gets a single current-term task.
        var draftTaskA = await api.TeachingTask(courseA.Id, term.Id, TeachingTaskStatus.Draft);
        var taskB = await api.TeachingTask(courseB.Id, term.Id);
        var oldTaskA = await api.TeachingTask(courseA.Id, oldTerm.Id);

        var plan = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Published });
        var draftPlan = await api.Add(new SchedulePlan { AcademicTermId = term.Id, Status = SchedulePlanStatus.Draft });
        // taskA gets two entries in the published plan, and the draft plan gets one entry for the
        // draft task. This lets the counts tell entries from tasks and published plans from draft
        // ones.
        foreach (var (planId, taskId) in new[] { (plan.Id, taskA.Id), (plan.Id, taskA.Id), (plan.Id, taskB.Id), (draftPlan.Id, draftTaskA.Id) })
        {
            await api.Add(new ScheduleEntry { SchedulePlanId = planId, TeachingTaskId = taskId });
        }

        // Grade sheets are spread over Alpha's normal, draft and past-term tasks and over Beta's
        // task, with two statuses, so that term, college and status each change some figure.
        var sheetA = await api.Add(new GradeSheet { TeachingTaskId = taskA.Id, Status = GradeSheetStatus.Published });
        await api.Add(new GradeSheet { TeachingTaskId = draftTaskA.Id, Status = GradeSheetStatus.Submitted });
        var sheetB = await api.Add(new GradeSheet { TeachingTaskId = taskB.Id, Status = GradeSheetStatus.Submitted });
        await api.Add(new GradeSheet { TeachingTaskId = oldTaskA.Id, Status = GradeSheetStatus.Submitted });

        // Only one round is Open in the current term. The Closed round and the past-term Open
        // round are there to be excluded.
        var round = await api.Add(new CourseSelectionRound { AcademicTermId = term.Id, Status = CourseSelectionRoundStatus.Open });
        await api.Add(new CourseSelectionRound { AcademicTermId = term.Id, Status = CourseSelectionRoundStatus.Closed });
        var oldRound = await api.Add(new CourseSelectionRound { AcademicTermId = oldTerm.Id, Status = CourseSelectionRoundStatus.Open });
        var offeringA = await api.Add(new CourseSelectionOffering { CourseSelectionRoundId = round.Id, TeachingTaskId = taskA.Id });
        var offeringB = await api.Add(new CourseSelectionOffering { CourseSelectionRoundId = round.Id, TeachingTaskId = taskB.Id });
        var oldOffering = await api.Add(new CourseSelectionOffering { CourseSelectionRoundId = oldRound.Id, TeachingTaskId = oldTaskA.Id });
        // All enrollments belong to studentA and are split by the task's college through their
        // offering: two Enrolled in Alpha, one Withdrawn in Alpha, one Enrolled in Beta, and one
        // in the past term.
        foreach (var (offeringId, status) in new[]
                 {
                     (offeringA.Id, CourseEnrollmentStatus.Enrolled), (offeringA.Id, CourseEnrollmentStatus.Enrolled),
                     (offeringA.Id, CourseEnrollmentStatus.Withdrawn), (offeringB.Id, CourseEnrollmentStatus.Enrolled),
                     (oldOffering.Id, CourseEnrollmentStatus.Enrolled)
                 })
        {
            await api.Add(new CourseEnrollment { CourseSelectionOfferingId = offeringId, StudentId = studentA.Id, Status = status });
        }

        // Pending items: school admins review college-approved changes, college admins the earlier stage.
        await api.Add(new TeacherCourseApplication { TeacherId = teacherA.Id, Status = TeacherCourseApplicationStatus.Pending });
        // Each kind of pending item below has one row in the state that is waiting for review and
        // rows in other states or in the other college. Because of this, the school and college
        // pending figures differ from each other.
        await api.Add(new TeacherCourseApplication { TeacherId = teacherA.Id, Status = TeacherCourseApplicationStatus.Approved });
        await api.Add(new TeacherCourseApplication { TeacherId = teacherB.Id, Status = TeacherCourseApplicationStatus.Pending });
        await api.Add(new CourseAdjustment { TeachingTaskId = taskA.Id, Status = CourseAdjustmentStatus.Submitted });
        await api.Add(new CourseAdjustment { TeachingTaskId = taskA.Id, Status = CourseAdjustmentStatus.Draft });
        await api.Add(new CourseAdjustment { TeachingTaskId = taskB.Id, Status = CourseAdjustmentStatus.Submitted });
        await api.Add(new StudentStatusChange { StudentId = studentA.Id, State = StudentStatusChangeState.CounselorApproved });
        await api.Add(new StudentStatusChange { StudentId = studentA.Id, State = StudentStatusChangeState.CollegeApproved });
        await api.Add(new StudentStatusChange { StudentId = studentB.Id, State = StudentStatusChangeState.CollegeApproved });
        var recordA = await api.Add(new GradeRecord { GradeSheetId = sheetA.Id, StudentId = studentA.Id });
        var recordB = await api.Add(new GradeRecord { GradeSheetId = sheetB.Id, StudentId = studentB.Id });
        await api.Add(new GradeModification { GradeRecordId = recordA.Id, Status = GradeModificationStatus.TeacherSubmitted });
        await api.Add(new GradeModification { GradeRecordId = recordA.Id, Status = GradeModificationStatus.CollegeApproved });
        await api.Add(new GradeModification { GradeRecordId = recordB.Id, Status = GradeModificationStatus.CollegeApproved });
        // A classroom needs a building and campus, so they are created inline. Reservations are
        // assigned to a college through ApplicantCollegeId.
        var room = await api.Add(new Classroom { Building = new Building { Campus = new Campus() } });
        await api.Add(new ClassroomReservation { AcademicTermId = term.Id, ClassroomId = room.Id, ApplicantCollegeId = a.Id, Status = ClassroomReservationStatus.Submitted });
        await api.Add(new ClassroomReservation { AcademicTermId = term.Id, ClassroomId = room.Id, ApplicantCollegeId = a.Id, Status = ClassroomReservationStatus.Approved });
        await api.Add(new ClassroomReservation { AcademicTermId = term.Id, ClassroomId = room.Id, ApplicantCollegeId = b.Id, Status = ClassroomReservationStatus.Submitted });
        // Exemptions, deferred exams and attendance appeals reach a college through the teaching
        // task. The substitution has no task, only the student.
        await api.Add(new CourseExemption { StudentId = studentA.Id, TeachingTaskId = taskA.Id, Status = ApprovalStatus.Submitted });
        await api.Add(new CourseExemption { StudentId = studentA.Id, TeachingTaskId = taskB.Id, Status = ApprovalStatus.Submitted });
        await api.Add(new DeferredExam { StudentId = studentA.Id, TeachingTaskId = taskA.Id, Status = ApprovalStatus.Submitted });
        await api.Add(new DeferredExam { StudentId = studentA.Id, TeachingTaskId = taskA.Id, Status = ApprovalStatus.Approved });
        await api.Add(new CourseSubstitution { StudentId = studentA.Id, Status = ApprovalStatus.Submitted });
        var attendance = await api.Add(new AttendanceSheet { TeachingTaskId = taskA.Id });
        foreach (var (studentId, appeal) in new[]
                 {
                     (studentA.Id, AttendanceAppealStatus.Pending), (studentA.Id, AttendanceAppealStatus.None),
                     (studentB.Id, AttendanceAppealStatus.Pending)
                 })
        {
            await api.Add(new AttendanceRecord { AttendanceSheetId = attendance.Id, StudentId = studentId, AppealStatus = appeal });
        }

        // The second argument to Client scopes the college admin to Alpha, and the audience's
        // ScopeName later reads Alpha.
        var school = await api.Client("AcademicAdmin").GetFromJsonAsync<DashboardResponse>("api/dashboard");
        var college = await api.Client("CollegeAdmin", a.Id).GetFromJsonAsync<DashboardResponse>("api/dashboard");

        Assert.Equal(new DashboardTerm(term.Id, term.Name, term.StartDate, term.EndDate), school!.CurrentTerm);
        // The school audience reports level School with a fixed scope name rather than a college
        // name.
        Assert.Equal(("School", "全校"), (school.Audience.Level, school.Audience.ScopeName));
        // Every Alpha figure is at most the school figure. Figures that come only from
        // current-term rounds, like the single Open round, are the same for both audiences.
        Assert.Equal(new DashboardCounts(2, 2, 2, 3, 2, 2, 3, 3, 1, 2, 1), school.Counts);
        Assert.Equal(new DashboardPending(2, 3, 2, 2, 2, 0, 6), school.Pending);
        Assert.Equal(("College", "Alpha"), (college!.Audience.Level, college.Audience.ScopeName));
        Assert.Equal(new DashboardCounts(1, 1, 1, 2, 1, 1, 2, 2, 1, 1, 1), college.Counts);
        Assert.Equal(new DashboardPending(1, 2, 1, 1, 1, 1, 4), college.Pending);
    }

    [Fact]
    public async Task Other_roles_get_their_own_view_and_no_pending_items()
    {
        // A client can hold several roles, given as one comma-separated string. SuperAdmin
        // together with Teacher still gives the System view, so the higher role decides the level.
        // Students share the Teaching view with teachers.
        foreach (var (roles, level) in new[]
                 {
                     ("SuperAdmin,Teacher", "System"), ("Leader", "Leadership"), ("Counselor", "Counselor"),
                     ("Teacher", "Teaching"), ("Student", "Teaching")
                 })
        {
            var dashboard = await api.Client(roles).GetFromJsonAsync<DashboardResponse>("api/dashboard");

            Assert.Equal(level, dashboard!.Audience.Level);
            // Pending items are all zero for every non-System view. The System view's pending
            // figures are not checked here.
            if (level != "System")
            {
                Assert.Equal(new DashboardPending(0, 0, 0, 0, 0, 0, 0), dashboard.Pending);
            }
        }
    }
}

/// <summary>
/// xUnit creates one ApiFactory per test class, so this class does not see the current term that
/// DashboardTests seeds.
/// </summary>
public sealed class DashboardWithoutCurrentTermTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Term_bound_counts_are_zero_without_a_current_term()
    {
        var college = await api.College();
        var course = await api.Course(college.Id);
        var oldTerm = await api.Term(isCurrent: false);
        // The task and the Open round exist, but only in a past term, so they count for nothing
        // here.
        await api.TeachingTask(course.Id, oldTerm.Id);
        await api.Add(new CourseSelectionRound { AcademicTermId = oldTerm.Id, Status = CourseSelectionRoundStatus.Open });
        await api.Student(college.Id);

        var dashboard = await api.Client("SuperAdmin").GetFromJsonAsync<DashboardResponse>("api/dashboard");

        Assert.Null(dashboard!.CurrentTerm);
        // Only the figures that don't depend on a term are non-zero: one student and one course.
        // Teaching tasks, rounds and everything else bound to a term are 0, and CurrentTerm is
        // null rather than a past term.
        Assert.Equal(new DashboardCounts(1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0), dashboard.Counts);
    }
}
