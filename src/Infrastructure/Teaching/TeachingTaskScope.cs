using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Identity;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;

namespace Jiaowu.Api.Infrastructure.Teaching;

public static class TeachingTaskScope
{
    /// <summary>
    /// The tasks within the user's data scope: every task, the tasks of the admin's college, the
    /// tasks taught to classes of the counselor's college, or a teacher's own tasks and the tasks
    /// whose roster holds the student (unless withRoster is false, so that only a teacher's own
    /// tasks remain).
    /// </summary>
    public static IQueryable<TeachingTask> Accessible(AppDbContext db, CurrentUserScope user, bool withRoster = true)
    {
        var userId = user.UserId;
        var collegeId = user.RestrictedCollegeId;
        return user.Scope switch
        {
            DataScope.All => db.TeachingTasks,
            DataScope.College => db.TeachingTasks.Where(x => x.Course.CollegeId == collegeId),
            DataScope.Class => db.TeachingTasks.Where(x => x.Classes.Any(c => c.AdministrativeClass.Major.CollegeId == collegeId)),
            _ => db.TeachingTasks.Where(x =>
                x.Teachers.Any(t => t.Teacher.UserId == userId) ||
                withRoster && TeachingTaskRosterQuery.Entries(db).Any(r => r.TeachingTaskId == x.Id && db.Students.Any(s => s.Id == r.StudentId && s.UserId == userId)))
        };
    }

    /// <summary>
    /// The experiment projects a manager handles: every project for the school-level roles, the
    /// projects of the college's courses for a college admin, and those of a teacher's own tasks.
    /// </summary>
    public static IQueryable<ExperimentProject> ManagedProjects(AppDbContext db, CurrentUserScope user)
    {
        var userId = user.UserId;
        var collegeId = user.RestrictedCollegeId;
        return user.Scope switch
        {
            DataScope.All => db.ExperimentProjects,
            DataScope.College => db.ExperimentProjects.Where(x => x.TeachingTask.Course.CollegeId == collegeId),
            _ => db.ExperimentProjects.Where(x => x.TeachingTask.Teachers.Any(t => t.Teacher.UserId == userId))
        };
    }
}
