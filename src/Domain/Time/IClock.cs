/*
 * Supplies the current instant in UTC, as a DateTimeOffset, through an injectable clock.
 */
namespace Jiaowu.Api.Domain.Time;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
