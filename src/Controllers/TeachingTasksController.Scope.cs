using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.Identity;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Services;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// What the other parts share: the context and services, the caller's data scope and task
/// numbers. A college-scoped caller is held to the courses of their college, and to none when the
/// token names no college.
/// </summary>
public sealed partial class TeachingTasksController(
    AppDbContext db,
    CurrentUserScope currentUser,
    TeachingTaskManagementService teachingTaskManagementService,
    TeachingTaskCourseOptionsService teachingTaskCourseOptionsService)
{
    private const string PublicCourseRemarkTag = "【公共课】";

    /// <summary>
    /// Null when the caller sees every college.
    /// </summary>
    private Guid? ScopedCollegeId() =>
        currentUser.Scope == DataScope.College ? currentUser.RestrictedCollegeId ?? Guid.Empty : null;

    private IQueryable<TeachingTask> ScopedTasks() => ScopedCollegeId() is { } collegeId
        ? db.TeachingTasks.Where(x => x.Course.CollegeId == collegeId)
        : db.TeachingTasks;

    private bool CanManage(Course course) => ScopedCollegeId() is not { } collegeId || course.CollegeId == collegeId;

    private Guid? GetUserId() => User.UserId();

    /// <summary>
    /// The first free number PC001, PC002, …; it is added to the taken numbers, so the next call
    /// draws another.
    /// </summary>
    private static string GenerateUniqueTaskNumber(HashSet<string> existingNumbers)
    {
        var index = 1;
        while (!existingNumbers.Add($"PC{index:D3}"))
        {
            index++;
        }

        return $"PC{index:D3}";
    }
}
