namespace Jiaowu.Api.Infrastructure.Auth;

/// <summary>
/// The roles a token's "role" claims name; nameof gives the claim value.
/// </summary>
public enum CampusRole
{
    SuperAdmin = 1,
    AcademicAdmin = 2,
    CollegeAdmin = 3,
    Counselor = 4,
    Teacher = 5,
    Student = 6,
    Leader = 7,
}
