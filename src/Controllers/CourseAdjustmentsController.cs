/*
 * Builds a reusable expression that flattens a course adjustment into an anonymous object carrying
 * its task, course, college, teachers, source slot, target slot, room, substitute and timestamps.
 * The source room name is looked up from the context's classrooms by id, as building name, a
 * space, then room name.
 */
using System.Linq.Expressions;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

public sealed partial class CourseAdjustmentsController(AppDbContext db) : ControllerBase
{
    /// <summary>
    /// Held in a field so the projection's classroom lookup can reach the context.
    /// </summary>
    private readonly AppDbContext _db = db;

    /// <summary>
    /// Teacher names list primary teachers first. A missing source room, target room or substitute
    /// yields null names.
    /// </summary>
    private Expression<Func<CourseAdjustment, object>> AdjustmentProjection() => x => new
    {
        x.Id,
        x.TeachingTaskId,
        x.TeachingTask.TaskNumber,
        TaskName = x.TeachingTask.Name,
        CourseCode = x.TeachingTask.Course.Code,
        CourseName = x.TeachingTask.Course.Name,
        CollegeName = x.TeachingTask.Course.College!.Name,
        TeacherNames = x.TeachingTask.Teachers.OrderByDescending(t => t.IsPrimary).Select(t => t.Teacher.Name),
        x.Type,
        x.Status,
        x.Reason,
        x.ReviewComment,
        x.SourceScheduleEntryId,
        x.SourceWeek,
        x.SourceDate,
        x.SourceStartPeriod,
        x.SourcePeriodCount,
        SourceClassroomName = x.SourceClassroomId == null ? null : _db.Classrooms.Where(room => room.Id == x.SourceClassroomId).Select(room => room.Building.Name + " " + room.Name).FirstOrDefault(),
        x.TargetDate,
        x.DayOfWeek,
        x.StartPeriod,
        x.PeriodCount,
        ClassroomName = x.Classroom == null ? null : x.Classroom.Name,
        BuildingName = x.Classroom == null ? null : x.Classroom.Building.Name,
        SubstituteTeacherName = x.SubstituteTeacher == null ? null : x.SubstituteTeacher.Name,
        x.CancelWeek,
        x.CancelDate,
        x.ApplicantUserId,
        x.SubmittedAt,
        x.ReviewedAt,
        x.CreatedAt
    };
}
