/*
 * Builds, as one composable query, which students belong to which teaching task, with helpers that
 * load it for a set of tasks or list the tasks of one student.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Infrastructure.Teaching;

/// <summary>
/// A plain class with init-only properties, so EF Core can construct it inside a projection and
/// compare both columns in the UNION.
/// </summary>
public sealed class TeachingTaskRosterEntry
{
    public Guid TeachingTaskId { get; init; }
    public Guid StudentId { get; init; }
}

/// <summary>
/// A teaching task's roster: the active students of its administrative classes together with the
/// students enrolled in it through course selection, each student once per task.
/// </summary>
public static class TeachingTaskRosterQuery
{
    /// <summary>
    /// SQL UNION, unlike UNION ALL, removes duplicate pairs, so a student who is in an attached
    /// class and also enrolled appears once; nothing runs until the query is enumerated.
    /// </summary>
    public static IQueryable<TeachingTaskRosterEntry> Entries(AppDbContext db) =>
        db.TeachingTaskClasses
            .Join(db.Students.Where(x => x.Status == StudentStatus.Active), x => x.AdministrativeClassId, x => x.AdministrativeClassId,
                (link, student) => new TeachingTaskRosterEntry { TeachingTaskId = link.TeachingTaskId, StudentId = student.Id })
            .Union(db.CourseEnrollments
                .Where(x => x.Status == CourseEnrollmentStatus.Enrolled)
                .Select(x => new TeachingTaskRosterEntry { TeachingTaskId = x.CourseSelectionOffering.TeachingTaskId, StudentId = x.StudentId }));

    /// <summary>
    /// Narrows the same roster query to the given task ids with WhereIn and runs it as a single
    /// database query.
    /// </summary>
    public static Task<List<TeachingTaskRosterEntry>> LoadForTasksAsync(
        AppDbContext db, IEnumerable<Guid> teachingTaskIds, CancellationToken cancellationToken) =>
        Entries(db).WhereIn(teachingTaskIds, x => x.TeachingTaskId).ToListAsync(cancellationToken);

    /// <summary>
    /// Returns an unexecuted query that callers can compose further, for example as a subquery
    /// filter on tasks.
    /// </summary>
    public static IQueryable<Guid> TaskIdsForStudent(AppDbContext db, Guid studentId) =>
        Entries(db).Where(x => x.StudentId == studentId).Select(x => x.TeachingTaskId);
}
