/*
 * Serves read-only course statistics over HTTP to the four admin and leader roles. Each endpoint
 * holds a PostgreSQL aggregate query with {n} placeholders, which FetchStatisticsRowsAsync runs
 * through the injected AppDbContext and maps onto a row type. Unless useCache is false, the row
 * list is read through ApplicationMemoryCache under a key built from the endpoint name and its
 * filters, with the list sliding and absolute expirations. Ratios, sums and response shapes are
 * computed from those rows on every request, cached or not. The aggregate endpoint keeps two cache
 * entries and runs its two queries one after the other because they share one context.
 */
using Jiaowu.Api.Common;
using Jiaowu.Api.Infrastructure.Persistence;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Caching;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 教务统计与分析 API。
/// 提供专业课占比统计、学分修读情况、课程覆盖率等核心指标。
/// 所有统计查询均在数据库端聚合，严禁将全量行拉取到应用层。
/// </summary>
[ApiController]
[Authorize(Roles = $"{RoleNames.SuperAdmin},{RoleNames.AcademicAdmin},{RoleNames.CollegeAdmin},{RoleNames.Leader}")]
[Route("api/statistics")]
public sealed partial class StatisticsController(
    AppDbContext db,
    CurrentUserScope currentUser,
    ApplicationMemoryCache cache) : ControllerBase
{
    /// <summary>
    /// 按学院/专业分组统计课程性质比例（专业课占比）。
    /// "CoreRatio" 指必修课（<see cref="CourseNature.GeneralRequired"/>、<see cref="CourseNature.MajorRequired"/>）占比 — 教务统计习惯把必修课
    /// 命名为“核心专业课”，因此本接口字段名沿用历史 wire 契约（与前端对齐）。
    /// </summary>
    [HttpGet("course-nature-ratio")]
    public async Task<ActionResult<object>> GetCourseNatureRatio(
        [FromQuery] Guid? collegeId,
        [FromQuery] Guid? categoryId,
        [FromQuery] CourseNature? nature,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Courses without a college survive the LEFT JOIN and are merged into one row under a
        // fixed placeholder id and name. Core counts the required natures (1, 2) and elective the
        // elective ones (3, 4), as CourseNature stores them.
        const string rowSql = """
            SELECT
                COALESCE(c."CollegeId", '00000000-0000-0000-0000-000000000000'::uuid) AS "CollegeId",
                COALESCE(col."Name", '未分配学院') AS "CollegeName",
                COUNT(*)::int AS "TotalCount",
                SUM(CASE WHEN c."Nature" IN (1, 2) THEN 1 ELSE 0 END)::int AS "CoreCount",
                SUM(CASE WHEN c."Nature" IN (3, 4) THEN 1 ELSE 0 END)::int AS "ElectiveCount"
            FROM "Courses" c
            LEFT JOIN "Colleges" col ON c."CollegeId" = col."Id"
            WHERE c."IsActive" = true
              AND ({0}::uuid IS NULL OR c."CollegeId" = {0})
              AND ({1}::uuid IS NULL OR c."CategoryId" = {1})
              AND ({2}::int IS NULL OR c."Nature" = {2})
            GROUP BY c."CollegeId", col."Name"
            ORDER BY "TotalCount" DESC;
            """;

        // Local function so the cached and uncached paths run the same query. The enum is cast to
        // int? so it binds to the {2}::int placeholder, and a null filter makes each "IS NULL OR"
        // condition true, so that filter is skipped.
        Task<List<CourseNatureRatioRow<Guid, string, int>>> RowQuery(CancellationToken ct) =>
            FetchStatisticsRowsAsync<CourseNatureRatioRow<Guid, string, int>>(rowSql, ct, collegeId, categoryId, (int?)nature);

        // The program has one tenant, so no tenant id is part of the key. Each
        // filter combination gets its own entry.
        var rows = useCache
            ? await cache.GetOrCreateAsync(
                  CacheKeyBuilder.Query("statistics:course-nature-ratio", new
                  {
                      CollegeId = collegeId,
                      CategoryId = categoryId,
                      Nature = nature
                  }),
                  ct => RowQuery(ct),
                  slidingExpiration: CacheDefaults.List.Sliding,
                  absoluteExpiration: CacheDefaults.List.Absolute,
                  cancellationToken: cancellationToken)
            : await RowQuery(cancellationToken);

        // Rows keep the SQL order, largest TotalCount first.
        var items = rows.Select(r =>
        {
            var total = r.TotalCount;
            // A row's ratio is computed here rather than in SQL: 12 core of 40 gives 0.3, returned
            // as 30.00. The zero guard only matters for safety, since a GROUP BY group always has
            // at least one course.
            var coreRatio = total > 0 ? (decimal)r.CoreCount / total : 0m;
            return new
            {
                collegeId = r.CollegeId,
                collegeName = r.CollegeName,
                totalCourses = total,
                coreCourses = r.CoreCount,
                electiveCourses = r.ElectiveCount,
                coreRatio = Math.Round(coreRatio * 100, 2)
            };
        }).ToList();

        // The summary's electiveCourses is total minus core, so it counts every non-core course.
        // Each row's electiveCourses counts only the elective natures (3, 4).
        var overallTotal = items.Sum(i => i.totalCourses);
        // Math.Round on decimal rounds midpoints to even, so 12.345 becomes 12.34.
        var overallCore = items.Sum(i => i.coreCourses);
        // The summary ratio comes from the summed counts, not from averaging row ratios: rows of
        // 1/2 and 3/10 give 4/12 = 33.33, not 40.00.
        var overallRatio = overallTotal > 0 ? Math.Round((decimal)overallCore / overallTotal * 100, 2) : 0m;

        return Ok(new
        {
            items,
            summary = new
            {
                totalCourses = overallTotal,
                coreCourses = overallCore,
                electiveCourses = overallTotal - overallCore,
                coreRatio = overallRatio
            }
        });
    }

    /// <summary>
    /// 按学院分组统计课程总门数与覆盖率。
    /// </summary>
    [HttpGet("course-coverage")]
    public async Task<ActionResult<object>> GetCourseCoverage(
        [FromQuery] Guid? collegeId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Every college (or the one asked for) gets a row, with 0 when it has no active course.
        const string rowSql = """
            SELECT
                col."Id" AS "CollegeId",
                col."Name" AS "CollegeName",
                COUNT(c."Id")::int AS "CourseCount"
            FROM "Colleges" col
            LEFT JOIN "Courses" c ON c."CollegeId" = col."Id" AND c."IsActive" = true
            WHERE {0}::uuid IS NULL OR col."Id" = {0}
            GROUP BY col."Id", col."Name"
            ORDER BY "CourseCount" DESC;
            """;

        // collegeId binds to {0}; with null every college is listed, otherwise at most the one
        // matching college.
        Task<List<CourseCoverageRow<Guid?, string, int>>> RowQuery(CancellationToken ct) =>
            FetchStatisticsRowsAsync<CourseCoverageRow<Guid?, string, int>>(rowSql, ct, collegeId);

        // With useCache false the query runs directly and its result is not stored, so the cached
        // entry is neither read nor refreshed. An unknown collegeId leaves rows empty, so every
        // total and the rate are 0.
        var rows = useCache
            ? await cache.GetOrCreateAsync(
                  CacheKeyBuilder.Query("statistics:course-coverage", new { CollegeId = collegeId }),
                  ct => RowQuery(ct),
                  slidingExpiration: CacheDefaults.List.Sliding,
                  absoluteExpiration: CacheDefaults.List.Absolute,
                  cancellationToken: cancellationToken)
            : await RowQuery(cancellationToken);

        // The rate is the share of the listed colleges that have an active course: 4 of 5 gives
        // 80.00, and none gives 0.
        var totalCourses = rows.Sum(r => r.CourseCount);
        var collegesWithCourses = rows.Count(r => r.CourseCount > 0);
        // Math.Max only guards the division, because collegesWithCourses > 0 already means at
        // least one row exists.
        var coverageRate = collegesWithCourses > 0 ? Math.Round((decimal)collegesWithCourses / Math.Max(rows.Count, 1) * 100, 2) : 0m;

        return Ok(new
        {
            totalCourses,
            collegesWithCourses,
            coverageRate,
            breakdown = rows.Select(r => new
            {
                collegeId = r.CollegeId,
                collegeName = r.CollegeName,
                courseCount = r.CourseCount
            }).ToList()
        });
    }

    /// <summary>
    /// 学分修读情况统计（按专业类别分组，平均值）。
    /// </summary>
    [HttpGet("credit-completion")]
    public async Task<ActionResult<object>> GetCreditCompletion(
        [FromQuery] Guid? majorInfoId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Inner joins mean a category appears only if some active course of it is linked through
        // MajorInfoCourses. The optional filter compares majorInfoId with
        // CurriculumModules.CurriculumPlanId. CourseCount counts distinct courses, while AVG and
        // SUM run over every joined row, so a course linked several times adds its credits once
        // per link. COALESCE turns a null AVG or SUM into 0. Rows follow the category
        // DisplayOrder.
        const string rowSql = """
            SELECT
                ct."Id" AS "CategoryId",
                ct."Name" AS "CategoryName",
                ct."Code" AS "CategoryCode",
                COUNT(DISTINCT mic."CourseId")::int AS "CourseCount",
                COALESCE(AVG(c."Credits"), 0)::NUMERIC(10,2) AS "AverageCredit",
                COALESCE(SUM(c."Credits"), 0)::numeric(10,2) AS "TotalCredits"
            FROM "MajorInfoCourses" mic
            INNER JOIN "Courses" c ON mic."CourseId" = c."Id"
            INNER JOIN "Categories" ct ON c."CategoryId" = ct."Id"
            WHERE c."IsActive" = true
              AND ({0}::uuid IS NULL OR mic."CurriculumModuleId" IN (SELECT "Id" FROM "CurriculumModules" WHERE "CurriculumPlanId" = {0}))
            GROUP BY ct."Id", ct."Name", ct."Code"
            ORDER BY ct."DisplayOrder";
            """;

        // majorInfoId binds to {0}; null lets every linked course through.
        Task<List<CreditCompletionRow<string, string, int>>> RowQuery(CancellationToken ct) =>
            FetchStatisticsRowsAsync<CreditCompletionRow<string, string, int>>(rowSql, ct, majorInfoId);

        var rows = useCache
            ? await cache.GetOrCreateAsync(
                  CacheKeyBuilder.Query("statistics:credit-completion", new
                  {
                      MajorInfoId = majorInfoId
                  }),
                  ct => RowQuery(ct),
                  slidingExpiration: CacheDefaults.List.Sliding,
                  absoluteExpiration: CacheDefaults.List.Absolute,
                  cancellationToken: cancellationToken)
            : await RowQuery(cancellationToken);

        return Ok(new
        {
            items = rows.Select(r => new
            {
                categoryId = r.CategoryId,
                categoryName = r.CategoryName,
                categoryCode = r.CategoryCode,
                courseCount = r.CourseCount,
                averageCredit = r.AverageCredit,
                totalCredits = r.TotalCredits
            }).ToList()
        });
    }

    /// <summary>
    /// 按类别统计课程分布。
    /// </summary>
    [HttpGet("category-distribution")]
    public async Task<ActionResult<object>> GetCategoryDistribution(
        [FromQuery] Guid? collegeId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Declared as var rather than const because the text is extended below, depending on the
        // filter.
        var rowSql = """
            SELECT
                ct."Id" AS "CategoryId",
                ct."Name" AS "CategoryName",
                ct."Code" AS "CategoryCode",
                COUNT(c."Id")::int AS "CourseCount",
                SUM(CASE WHEN c."Nature" IN (1, 2) THEN 1 ELSE 0 END)::int AS "CoreCount",
                SUM(CASE WHEN c."Nature" IN (3, 4) THEN 1 ELSE 0 END)::int AS "ElectiveCount",
                COALESCE(SUM(c."Credits"), 0)::numeric(10,2) AS "TotalCredits"
            FROM "Categories" ct
            LEFT JOIN "Courses" c ON ct."Id" = c."CategoryId" AND c."IsActive" = true
        """;
        // With no filter the SQL holds no placeholder, so an empty argument list is passed.
        var sqlParameters = Array.Empty<object>();
        if (collegeId.HasValue)
        {
            // The condition is appended after the ON clause, before WHERE, so it narrows which
            // courses join rather than which categories are listed. An active category with no
            // course in that college still appears, with zero counts and 0 credits through
            // COALESCE.
            rowSql += "\n  AND c.\"CollegeId\" = {0}";
            sqlParameters = [collegeId.Value];
        }
        // This WHERE only filters categories, so it must come after the optional join condition;
        // appending it earlier would put the college test in the WHERE and drop categories without
        // matching courses.
        rowSql += "\n" + """
            WHERE ct."IsActive" = true
            GROUP BY ct."Id", ct."Name", ct."Code"
            ORDER BY ct."DisplayOrder";
        """;

        // sqlParameters is passed as the params array itself, so it supplies either no argument or
        // the single college id for {0}.
        Task<List<CategoryDistributionRow<string, string, int>>> RowQuery(CancellationToken ct) =>
            FetchStatisticsRowsAsync<CategoryDistributionRow<string, string, int>>(rowSql, ct, sqlParameters);

        var rows = useCache
            ? await cache.GetOrCreateAsync(
                  CacheKeyBuilder.Query("statistics:category-distribution", new { CollegeId = collegeId }),
                  ct => RowQuery(ct),
                  slidingExpiration: CacheDefaults.List.Sliding,
                  absoluteExpiration: CacheDefaults.List.Absolute,
                  cancellationToken: cancellationToken)
            : await RowQuery(cancellationToken);

        return Ok(new
        {
            items = rows.Select(r => new
            {
                categoryId = r.CategoryId,
                categoryName = r.CategoryName,
                categoryCode = r.CategoryCode,
                courseCount = r.CourseCount,
                coreCourses = r.CoreCount,
                electiveCourses = r.ElectiveCount,
                totalCredits = r.TotalCredits
            }).ToList()
        });
    }

    /// <summary>
    /// 聚合统计（专业课占比 + 学分修读 + 课程覆盖率）。
    /// </summary>
    [HttpGet("aggregate")]
    public async Task<ActionResult<object>> GetAggregateStatistics(
        [FromQuery] Guid? collegeId,
        [FromQuery] Guid? majorInfoId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Four scalar subqueries repeat the same filter, so the query always returns exactly one
        // row. ElectiveCourses counts only natures 3 and 4, so core plus elective can be less than
        // the total here, unlike the summary of the nature-ratio endpoint. CollegesWithCourses
        // skips courses without a college and is at most 1 when a college is given.
        const string courseSql = """
            SELECT
                (SELECT COUNT(*)::int FROM "Courses" WHERE "IsActive" = true AND ({0}::uuid IS NULL OR "CollegeId" = {0})) AS "TotalCourses",
                (SELECT COUNT(*)::int FROM "Courses" WHERE "IsActive" = true AND ({0}::uuid IS NULL OR "CollegeId" = {0}) AND "Nature" IN (1, 2)) AS "CoreCourses",
                (SELECT COUNT(*)::int FROM "Courses" WHERE "IsActive" = true AND ({0}::uuid IS NULL OR "CollegeId" = {0}) AND "Nature" IN (3, 4)) AS "ElectiveCourses",
                (SELECT COUNT(DISTINCT "CollegeId")::int FROM "Courses" WHERE "IsActive" = true AND ({0}::uuid IS NULL OR "CollegeId" = {0}) AND "CollegeId" IS NOT NULL) AS "CollegesWithCourses";
        """;

        // Without GROUP BY this returns exactly one row even when nothing matches: a 0 count and,
        // through COALESCE, zero credit values.
        const string creditSql = """
            SELECT
                COUNT(DISTINCT mic."CourseId")::int AS "CoursesInPlan",
                COALESCE(AVG(c."Credits"), 0)::NUMERIC(10,2) AS "AverageCredit",
                COALESCE(SUM(c."Credits"), 0)::numeric(10,2) AS "TotalCredits"
            FROM "MajorInfoCourses" mic
            INNER JOIN "Courses" c ON mic."CourseId" = c."Id"
            WHERE c."IsActive" = true
              AND ({0}::uuid IS NULL OR mic."CurriculumModuleId" IN (SELECT "Id" FROM "CurriculumModules" WHERE "CurriculumPlanId" = {0}));
        """;

        Task<List<AggregateCourseRow<int, int, int, int>>> CourseRowsQuery(CancellationToken ct) =>
            FetchStatisticsRowsAsync<AggregateCourseRow<int, int, int, int>>(courseSql, ct, collegeId);

        // Only majorInfoId reaches this query; collegeId does not affect the credit figures.
        Task<List<AggregateCreditRow<int, decimal, decimal>>> CreditRowsQuery(CancellationToken ct) =>
            FetchStatisticsRowsAsync<AggregateCreditRow<int, decimal, decimal>>(creditSql, ct, majorInfoId);

        AggregateCourseRow<int, int, int, int>[] courseRows;
        AggregateCreditRow<int, decimal, decimal>[] creditRows;
        if (useCache)
        {
            // Both filters go into one key, and the ":rows" part plus the ":courses" or ":credits"
            // suffix give the two entries distinct keys. The credit entry is therefore stored once
            // per collegeId too, even though its query ignores that filter.
            var aggregateKey = CacheKeyBuilder.Query("statistics:aggregate", new
            {
                CollegeId = collegeId,
                MajorInfoId = majorInfoId
            }) + ":rows";
            var courseRowsTask = cache.GetOrCreateAsync(
                aggregateKey + ":courses",
                ct => CourseRowsQuery(ct),
                slidingExpiration: CacheDefaults.List.Sliding,
                absoluteExpiration: CacheDefaults.List.Absolute,
                cancellationToken: cancellationToken);
            // The context runs one query at a time, so on a miss the credit query waits for the
            // course lookup.
            var creditRowsTask = cache.GetOrCreateAsync(
                aggregateKey + ":credits",
                async ct => { await courseRowsTask; return await CreditRowsQuery(ct); },
                slidingExpiration: CacheDefaults.List.Sliding,
                absoluteExpiration: CacheDefaults.List.Absolute,
                cancellationToken: cancellationToken);
            // The course task is awaited first; the credit task is already chained after it, so
            // neither query overlaps the other on the context.
            courseRows = (await courseRowsTask).ToArray();
            creditRows = (await creditRowsTask).ToArray();
        }
        else
        {
            // Awaited one after the other for the same reason as the cached path: starting both
            // before awaiting would put two queries on one context at once.
            courseRows = (await CourseRowsQuery(cancellationToken)).ToArray();
            creditRows = (await CreditRowsQuery(cancellationToken)).ToArray();
        }
        // Each query yields a single row, so the first element holds every value used below.
        var courseRow = courseRows.FirstOrDefault();
        var creditRow = creditRows.FirstOrDefault();

        var totalCourses = courseRow.TotalCourses;
        var coreCourses = courseRow.CoreCourses;
        var electiveCourses = courseRow.ElectiveCourses;
        var collegesWithCourses = courseRow.CollegesWithCourses;
        // Same rounding as the other ratios: 15 core of 45 gives 33.33, and no courses gives 0.
        var coreRatio = totalCourses > 0 ? Math.Round((decimal)coreCourses / totalCourses * 100, 2) : 0m;

        return Ok(new
        {
            courseStats = new
            {
                totalCourses,
                coreCourses,
                electiveCourses,
                coreRatio,
                collegesWithCourses
            },
            creditStats = new
            {
                coursesInPlan = creditRow.CoursesInPlan,
                averageCredit = creditRow.AverageCredit,
                totalCredits = creditRow.TotalCredits
            }
        });
    }

    /// <summary>
    /// FromSqlRaw binds each {n} in the text to parameters[n] as a database parameter, so filter
    /// values are not spliced into the SQL. T must be a type the context maps through Set&lt;T&gt;.
    /// Results are read without change tracking because the rows are only read, cached and
    /// projected.
    /// </summary>
    private async Task<List<T>> FetchStatisticsRowsAsync<T>(string sql, CancellationToken cancellationToken, params object[] parameters)
        where T : class
        => await db.Set<T>()
            .FromSqlRaw(sql, parameters)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
}
