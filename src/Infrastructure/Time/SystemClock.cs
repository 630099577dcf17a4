using Jiaowu.Api.Domain.Time;

namespace Jiaowu.Api.Infrastructure.Time;

public interface IAppClock : IClock;

/// <summary>
/// The one clock: the system's time in UTC, served as both IClock and IAppClock.
/// </summary>
public sealed class SystemClock : IAppClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
