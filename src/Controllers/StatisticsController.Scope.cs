using Jiaowu.Api.Domain.Identity;
using Jiaowu.Api.Infrastructure.Caching;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// The college scope of the caller and the cache of the scoped reports (grades, pass-rates,
/// students).
/// </summary>
public sealed partial class StatisticsController
{
    /// <summary>
    /// The college whose figures the caller gets: a college-scoped caller (CollegeAdmin) is held to
    /// the own college, whatever was asked for; the others get the requested one (null: all).
    /// </summary>
    private Guid? ResolveCollegeId(Guid? requestedCollegeId) =>
        currentUser.Scope == DataScope.College ? currentUser.RestrictedCollegeId ?? Guid.Empty : requestedCollegeId;

    /// <summary>
    /// The report's value under the key, else the one that build computes, cached for the next call.
    /// </summary>
    private async Task<ActionResult<object>> GetCachedSummaryAsync(
        string key,
        Func<CancellationToken, Task<ActionResult<object>>> build,
        CancellationToken cancellationToken) =>
        Ok(await cache.GetOrCreateAsync(key, async ct =>
        {
            var result = await build(ct);
            return result.Value ?? ((ObjectResult)result.Result!).Value!;
        }, CacheDefaults.List, cancellationToken: cancellationToken));

    /// <summary>
    /// A scoped report's key: "stats:{report}:{college}:" and the parts, "all" standing for no filter.
    /// </summary>
    private static string StatisticsKey(string report, Guid? collegeId, params string[] parts) =>
        string.Join(':', [StatisticsCacheKeys.Prefix + report, KeyPart(collegeId), .. parts]);

    private static string KeyPart(object? filter) => filter?.ToString() ?? "all";

    /// <summary>
    /// The grades report's figures, computed as the uncached grades action computes them.
    /// </summary>
    private async Task<object?> BuildGradeStatisticsAsync(
        Guid? academicTermId,
        Guid? collegeId,
        Guid? majorId,
        Guid? classId,
        Guid? courseId,
        Guid? effectiveCollegeId,
        CancellationToken cancellationToken) =>
        (await GetGradeStatistics(academicTermId, collegeId, majorId, classId, courseId, false, cancellationToken)).Value;
}
