namespace Jiaowu.Api.Infrastructure.Caching;

/// <summary>
/// The application cache as the schedule publisher uses it: entries stored under a tag are
/// dropped together once what they were built from changes (the published timetables).
/// </summary>
public interface IAppCache
{
    Task RemoveByTagAsync(string tag, CancellationToken cancellationToken = default);
}
