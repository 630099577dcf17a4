namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A message in the site's inbox, addressed either to one user or to everyone holding a role
/// (within a college when CollegeId is set).
/// </summary>
public sealed class Notification
{
    public Guid Id { get; set; }
    public Guid? UserId { get; set; }
    public string? Role { get; set; }
    public Guid? CollegeId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Link { get; set; }
    public NotificationCategory Category { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
