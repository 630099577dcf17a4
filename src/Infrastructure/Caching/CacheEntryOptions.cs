namespace Jiaowu.Api.Infrastructure.Caching;

/// <summary>
/// How long an entry of <see cref="ApplicationMemoryCache"/> lives: Sliding after its last read,
/// Absolute after it was written; null means no such limit.
/// </summary>
public sealed record CacheEntryOptions(TimeSpan? Sliding = null, TimeSpan? Absolute = null)
{
    public static CacheEntryOptions From(TimeSpan absolute) => new(Absolute: absolute);
}

public static class CacheDefaults
{
    /// <summary>
    /// Report lists: kept 30 minutes at most, and 5 minutes after their last read.
    /// </summary>
    public static readonly CacheEntryOptions List = new(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30));

    /// <summary>
    /// The memory that the cache's entries may take together: 64 MiB.
    /// </summary>
    public const long BudgetBytes = 64L * 1024 * 1024;
}

public static class CacheKeyBuilder
{
    /// <summary>
    /// A key of the prefix and each property of the query, e.g. "statistics:course-coverage:CollegeId=".
    /// </summary>
    public static string Query(string prefix, object query) =>
        string.Join(':', [prefix, .. query.GetType().GetProperties().Select(x => $"{x.Name}={x.GetValue(query)}")]);
}

public static class StatisticsCacheKeys
{
    /// <summary>
    /// The start of the statistics reports' keys that cache-diagnostics lists.
    /// </summary>
    public const string Prefix = "stats:";
}
