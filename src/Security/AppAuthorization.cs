namespace Jiaowu.Api.Security;

/// <summary>
/// The authorization policies that Program.cs registers.
/// </summary>
public static class AppAuthorization
{
    /// <summary>
    /// Requires the Student role.
    /// </summary>
    public const string StudentPolicy = "Student";
}
