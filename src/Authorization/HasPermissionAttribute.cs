using Microsoft.AspNetCore.Authorization;

namespace Jiaowu.Api.Authorization;

/// <summary>
/// Lets in the users holding one of the roles that have the permission (see RbacPermissions).
/// </summary>
public sealed class HasPermissionAttribute : AuthorizeAttribute
{
    public HasPermissionAttribute(string permission) => Roles = RbacPermissions.Roles[permission];
}
