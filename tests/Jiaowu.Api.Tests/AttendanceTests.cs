/*
 * Checks what the attendance sheet endpoint returns to a linked teacher, a student and unrelated
 * callers, using a sheet with three students and three check-in attempts from one device.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Tests;

public sealed class AttendanceTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// These records declare only the response fields the assertions read; other JSON properties
    /// are ignored when deserializing.
    /// </summary>
    private sealed record Audit(string? LastFailureCode, int DeviceStudentCount);
    private sealed record Record(string StudentNumber, bool CanCheckIn, int AttemptCount, int FailedAttemptCount, Audit CheckInAudit, string[] RiskFlags);
    private sealed record Stats(int RiskCount, int SharedDeviceCount, int HighFrequencyCount);
    private sealed record Sheet(bool IsCheckInOpen, int CheckedInCount, List<Record> Records, Stats CheckInStats);
    private sealed record Response(Sheet Sheet, bool ShowAttemptDetails);

    [Fact]
    public async Task Sheet_gives_check_in_state_audit_and_risk_flags_to_the_callers_accessible_tasks_only()
    {
        var college = await api.College();
        var task = await api.TeachingTask((await api.Course(college.Id)).Id, (await api.Term()).Id);
        var teacher = await api.Add(new Teacher { Name = "T", CollegeId = college.Id, UserId = Guid.NewGuid() });
        await api.Add(new TeachingTaskTeacher { TeachingTaskId = task.Id, TeacherId = teacher.Id });
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        await api.Add(new TeachingTaskClass { TeachingTaskId = task.Id, AdministrativeClassId = classId });
        // The check-in window runs from an hour before to an hour after now, so the sheet reads as
        // open.
        var now = DateTime.UtcNow;
        var sheet = await api.Add(new AttendanceSheet
        {
            TeachingTaskId = task.Id, Name = "Week 1", Status = AttendanceSheetStatus.Draft, CheckInMethod = AttendanceCheckInMethod.QrCode,
            CheckInStartsAt = now.AddHours(-1), CheckInEndsAt = now.AddHours(1)
        });
        var students = new List<Student>();
        // A1 and A2 have a CheckInAt and A3 does not, which gives CanCheckIn false, false, true
        // and a checked-in count of 2.
        foreach (var (number, checkedIn) in new[] { ("A1", true), ("A2", true), ("A3", false) })
        {
            var student = await api.Add(new Student { StudentNumber = number, UserId = Guid.NewGuid(), AdministrativeClassId = classId, Status = StudentStatus.Active });
            students.Add(student);
            await api.Add(new AttendanceRecord { AttendanceSheetId = sheet.Id, StudentId = student.Id, CheckInAt = checkedIn ? now : null });
        }

        // A1 fails once and then succeeds, A2 succeeds once, and all attempts share device-1; the
        // stored flags are one comma separated string.
        foreach (var (student, success, flags) in new[] { (0, false, "HighFrequency, RepeatedFailures"), (0, true, "HighFrequency"), (1, true, "") })
        {
            await api.Add(new AttendanceCheckInAttempt
            {
                AttendanceSheetId = sheet.Id, StudentId = students[student].Id, IsSuccessful = success, RiskFlags = flags,
                FailureCode = success ? null : "TooFar", DeviceIdentifierHash = "device-1"
            });
        }

        var response = await api.Client("Teacher", userId: teacher.UserId).GetFromJsonAsync<Response>($"api/attendance/sheets/{sheet.Id}");

        var (result, records) = (response!.Sheet, response.Sheet.Records);
        Assert.True(response.ShowAttemptDetails && result.IsCheckInOpen);
        Assert.Equal(["A1", "A2", "A3"], records.Select(x => x.StudentNumber));
        Assert.Equal([false, false, true], records.Select(x => x.CanCheckIn));
        // SharedDevice is stored on no attempt, so the endpoint adds it; the DeviceStudentCount of
        // 2 below is the two students on device-1.
        Assert.Equal(["HighFrequency", "RepeatedFailures", "SharedDevice"], records[0].RiskFlags);
        Assert.Equal(["SharedDevice"], records[1].RiskFlags);
        Assert.Equal((2, 1, null, 2), (records[0].AttemptCount, records[0].FailedAttemptCount, records[0].CheckInAudit.LastFailureCode, records[0].CheckInAudit.DeviceStudentCount));
        // Stats(2, 2, 1) means both students are at risk and on a shared device, and only A1
        // carries HighFrequency.
        Assert.Equal((2, new Stats(2, 2, 1)), (result.CheckedInCount, result.CheckInStats));
        // The student view hides attempt details and returns no audit on any record.
        var studentView = (await api.Client("Student", userId: students[0].UserId).GetFromJsonAsync<Response>($"api/attendance/sheets/{sheet.Id}"))!;
        Assert.False(studentView.ShowAttemptDetails);
        Assert.All(studentView.Sheet.Records, x => Assert.Null(x.CheckInAudit));
        // A teacher not linked to the task, a college admin of another college and an unknown
        // sheet id all get 404 rather than 403.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("Teacher").GetAsync($"api/attendance/sheets/{sheet.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("CollegeAdmin", Guid.NewGuid()).GetAsync($"api/attendance/sheets/{sheet.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client("AcademicAdmin").GetAsync($"api/attendance/sheets/{Guid.NewGuid()}")).StatusCode);
    }
}
