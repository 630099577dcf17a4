using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace Jiaowu.Api.Infrastructure.Caching;

/// <summary>
/// The program's one cache, held in this process's memory (a singleton). Every value is kept as its
/// JSON text, so a reader gets its own copy and each entry's size is known: the entries together
/// stay within <see cref="CacheDefaults.BudgetBytes"/>, and an entry that would pass it is not kept.
/// An entry written with a tag goes when RemoveByTagAsync is called with that tag.
/// </summary>
public sealed class ApplicationMemoryCache : IAppCache
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly MemoryCache memory = new(new MemoryCacheOptions { SizeLimit = CacheDefaults.BudgetBytes, TrackStatistics = true });
    private readonly ConcurrentDictionary<string, CancellationTokenSource> tags = new();

    /// <summary>
    /// The cached value under the key, else the factory's value, cached with the options (or the two
    /// expirations when no options are given).
    /// </summary>
    public async Task<T> GetOrCreateAsync<T>(
        string key,
        Func<CancellationToken, Task<T>> factory,
        CacheEntryOptions? options = null,
        TimeSpan? slidingExpiration = null,
        TimeSpan? absoluteExpiration = null,
        CancellationToken cancellationToken = default)
    {
        if (memory.TryGetValue(key, out string? json))
        {
            return JsonSerializer.Deserialize<T>(json!, Json)!;
        }

        var value = await factory(cancellationToken);
        Set(key, value, options ?? new CacheEntryOptions(slidingExpiration, absoluteExpiration));
        return value;
    }

    public Task<T?> GetJsonAsync<T>(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(memory.TryGetValue(key, out string? json) ? JsonSerializer.Deserialize<T>(json!, Json) : default);

    public Task SetJsonAsync<T>(string key, T value, TimeSpan? ttl = null, CancellationToken cancellationToken = default, string? tag = null)
    {
        Set(key, value, new CacheEntryOptions(Absolute: ttl), tag);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Expires every entry written with the tag; entries written with it afterwards are kept again.
    /// </summary>
    public Task RemoveByTagAsync(string tag, CancellationToken cancellationToken = default)
    {
        if (tags.TryRemove(tag, out var source))
        {
            source.Cancel();
            source.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The cached keys that match the pattern, in which "*" stands for any text, in ordinal order,
    /// at most maxKeys of them.
    /// </summary>
    public Task<IReadOnlyList<string>> ListKeysAsync(string pattern, int maxKeys)
    {
        var match = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$");
        IReadOnlyList<string> keys = memory.Keys.OfType<string>().Where(x => match.IsMatch(x)).Order(StringComparer.Ordinal).Take(maxKeys).ToList();
        return Task.FromResult(keys);
    }

    /// <summary>
    /// Whether the entries leave room in the budget, with the budget and their estimated size in bytes.
    /// </summary>
    public Task<(bool allowed, string reason, long budgetBytes, long estimatedUsageBytes)> EvaluateBudgetAsync()
    {
        var used = memory.GetCurrentStatistics()?.CurrentEstimatedSize ?? 0;
        var allowed = used < CacheDefaults.BudgetBytes;
        return Task.FromResult((allowed, allowed ? "within budget" : "budget used up", CacheDefaults.BudgetBytes, used));
    }

    private void Set<T>(string key, T value, CacheEntryOptions options, string? tag = null)
    {
        var json = JsonSerializer.Serialize(value, Json);
        var entry = new MemoryCacheEntryOptions
        {
            Size = json.Length * sizeof(char),
            SlidingExpiration = options.Sliding,
            AbsoluteExpirationRelativeToNow = options.Absolute
        };
        if (tag is not null)
        {
            entry.AddExpirationToken(new CancellationChangeToken(tags.GetOrAdd(tag, _ => new CancellationTokenSource()).Token));
        }

        memory.Set(key, json, entry);
    }
}
