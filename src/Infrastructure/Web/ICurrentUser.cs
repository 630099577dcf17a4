using Jiaowu.Api.Infrastructure.Auth;

namespace Jiaowu.Api.Infrastructure.Web;

/// <summary>
/// The signed-in user under the name GradesController takes; CurrentUserScope serves it.
/// </summary>
public interface ICurrentUser
{
    CurrentUserScope Current { get; }
}
