/*
 * Tests the my-sittings endpoint of makeup exams: a published and a draft sitting of the same task
 * share one invigilator, and each role must get back only published sittings tied to the caller.
 * Students get their seat number, teachers the enrolled count, and a role with no sittings gets an
 * empty list.
 */
using System.Net;
using System.Net.Http.Json;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Tests;

public sealed class MakeupExamsTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    private sealed record Sitting(Guid Id, string? SeatNumber, int EnrolledCount);

    [Fact]
    public async Task My_gives_students_their_seat_by_student_number_and_teachers_the_sittings_they_invigilate()
    {
        var college = await api.College();
        var term = await api.Term();
        var task = await api.TeachingTask((await api.Course(college.Id)).Id, term.Id);
        var classId = (await api.Student(college.Id)).AdministrativeClassId;
        var students = new List<Student>();
        // Numbers are added out of order so the seat check shows seats follow student number, not
        // insertion: M01 gets 001, M02 002, M03 003.
        foreach (var number in new[] { "M03", "M01", "M02" })
        {
            students.Add(await api.Add(new Student { StudentNumber = number, UserId = Guid.NewGuid(), AdministrativeClassId = classId }));
        }

        var teacher = await api.Add(new Teacher { Name = "Invigilator", CollegeId = college.Id, UserId = Guid.NewGuid() });
        // Each sitting gets its own plan with the given status, the one invigilator and an
        // enrollment with reason Failed for every student passed in.
        MakeupExamSession NewSitting(MakeupExamPlanStatus status, IEnumerable<Student> enrolled) => new()
        {
            MakeupExamPlan = new MakeupExamPlan { Name = "Makeup", AcademicTermId = term.Id, Status = status },
            TeachingTaskId = task.Id, Invigilators = [new() { TeacherId = teacher.Id }],
            Enrollments = enrolled.Select(x => new MakeupExamEnrollment { StudentId = x.Id, Reason = MakeupReason.Failed }).ToList()
        };
        var published = await api.Add(NewSitting(MakeupExamPlanStatus.Published, students));
        // The draft sitting enrolls only M02, the student checked below, so a draft that leaked
        // into the answer would show as a second sitting.
        await api.Add(NewSitting(MakeupExamPlanStatus.Draft, students.Skip(2)));
        async Task<HttpResponseMessage> My(string role, Guid? userId) => await api.Client(role, userId: userId).GetAsync("api/makeup-exams/my");

        var asStudent = await (await My("Student", students[2].UserId)).Content.ReadFromJsonAsync<List<Sitting>>();
        var asTeacher = await (await My("Teacher", teacher.UserId)).Content.ReadFromJsonAsync<List<Sitting>>();

        // M02 sees only the published sitting with seat 002, and the teacher sees it with all
        // three enrollments.
        Assert.Equal((published.Id, "002"), (Assert.Single(asStudent!).Id, asStudent![0].SeatNumber));
        Assert.Equal((published.Id, 3), (Assert.Single(asTeacher!).Id, asTeacher![0].EnrolledCount));
        // Leader gets an empty array, while a student role whose user has no student record gets
        // 409.
        Assert.Equal("[]", await (await My("Leader", null)).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, (await My("Student", Guid.NewGuid())).StatusCode);
    }
}
