namespace Jiaowu.Api.Infrastructure.Auth;

public static class AppRoles
{
    /// <summary>
    /// The school-level admins, as an [Authorize(Roles = ...)] list.
    /// </summary>
    public const string Admin = "SuperAdmin,AcademicAdmin";
}
