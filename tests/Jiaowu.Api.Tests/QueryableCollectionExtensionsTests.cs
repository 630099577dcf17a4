/*
 * Checks that WhereIn and WhereNotIn run as database filters for repeated and empty id sets. Names
 * limits the query to the colleges named WI-…, keeping other rows of the shared fixture database
 * out of the results.
 */
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Tests;

public sealed class QueryableCollectionExtensionsTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task WhereIn_and_WhereNotIn_filter_on_the_database_for_empty_and_repeated_values()
    {
        var a = await api.College("WI-A");
        var b = await api.College("WI-B");
        await api.College("WI-C");

        async Task<string[]> Names(Func<IQueryable<Domain.Academic.College>, IQueryable<Domain.Academic.College>> filter) =>
            await api.Db(db => filter(db.Colleges.Where(x => x.Name.StartsWith("WI-"))).OrderBy(x => x.Name).Select(x => x.Name).ToArrayAsync());

        Assert.Equal(["WI-A", "WI-B"], await Names(q => q.WhereIn([a.Id, b.Id, a.Id], x => x.Id)));
        Assert.Equal(["WI-C"], await Names(q => q.WhereNotIn([a.Id, b.Id, b.Id], x => x.Id)));
        // Duplicate ids add no rows, an empty WhereIn matches nothing and an empty WhereNotIn
        // keeps all three.
        Assert.Empty(await Names(q => q.WhereIn(Array.Empty<Guid>(), x => x.Id)));
        Assert.Equal(["WI-A", "WI-B", "WI-C"], await Names(q => q.WhereNotIn(Array.Empty<Guid>(), x => x.Id)));
    }
}
