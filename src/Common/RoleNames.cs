namespace Jiaowu.Api.Common;

/// <summary>
/// Role names as the token's "role" claims carry them, for [Authorize(Roles = ...)].
/// </summary>
public static class RoleNames
{
    public const string SuperAdmin = "SuperAdmin";
    public const string AcademicAdmin = "AcademicAdmin";
    public const string CollegeAdmin = "CollegeAdmin";
    public const string Leader = "Leader";
    public const string Student = "Student";

    /// <summary>
    /// The managers of teaching: the school-level admins and the college admins.
    /// </summary>
    public const string ManagerRoles = $"{SuperAdmin},{AcademicAdmin},{CollegeAdmin}";
}
