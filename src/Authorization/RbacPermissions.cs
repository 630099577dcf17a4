using Jiaowu.Api.Common;
using Jiaowu.Api.Infrastructure.Auth;

namespace Jiaowu.Api.Authorization;

/// <summary>
/// Permissions for [HasPermission(...)], each held by the roles that Roles lists for it.
/// </summary>
public static class RbacPermissions
{
    public const string StudentsRead = "students.read";
    public const string ConfigEdit = "config.edit";

    /// <summary>
    /// The roles that hold each permission, as an [Authorize(Roles = ...)] list: students are read
    /// by the managers and leaders, settings are edited by the school-level admins.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Roles = new Dictionary<string, string>
    {
        [StudentsRead] = $"{RoleNames.ManagerRoles},{RoleNames.Leader}",
        [ConfigEdit] = AppRoles.Admin
    };
}
