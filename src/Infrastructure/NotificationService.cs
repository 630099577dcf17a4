using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;

namespace Jiaowu.Api.Infrastructure;

/// <summary>
/// Writes inbox notifications and saves them together with whatever else the context holds.
/// </summary>
public static class NotificationService
{
    /// <summary>
    /// One notification a user, each user once.
    /// </summary>
    public static Task SendToUserIdsAsync(
        AppDbContext db, IEnumerable<Guid> userIds, string title, string content, string? link,
        CancellationToken cancellationToken, NotificationCategory category = NotificationCategory.General)
    {
        db.Notifications.AddRange(userIds.Distinct().Select(userId => new Notification
        { UserId = userId, Title = title, Content = content, Link = link, Category = category }));
        return db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The program keeps no table tying users to roles, so a role's notification is one row
    /// addressed to the role, within the college when one is given.
    /// </summary>
    public static Task SendToRoleAsync(
        AppDbContext db, string role, string title, string content, Guid? collegeId, string? link,
        CancellationToken cancellationToken, NotificationCategory category = NotificationCategory.General)
    {
        db.Notifications.Add(new Notification
        { Role = role, CollegeId = collegeId, Title = title, Content = content, Link = link, Category = category });
        return db.SaveChangesAsync(cancellationToken);
    }
}
