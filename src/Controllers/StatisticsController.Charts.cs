/*
 * Serves chart and dashboard statistics built from grade records. Each data endpoint follows the
 * same path. It builds a colon-separated cache key from its filters and returns the cached payload
 * when useCache is set and an entry exists. Otherwise it queries db.GradeRecords with the optional
 * term, college and course filters, shapes the rows into chart-ready series, stores them under the
 * key with a fixed lifetime and wraps them as { source, data }. The dashboard overview calls the
 * three chart endpoints with caching turned off and takes the data out of their results, while the
 * diagnostics endpoint reads only the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure;
using Jiaowu.Api.Infrastructure.Caching;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class StatisticsController : ControllerBase
{
    /// <summary>
    /// Returns one row per college and course name with the count of passing records and their
    /// average score, highest averages first.
    /// </summary>
    [HttpGet("college-course")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<object>> GetByCollegeAndCourse(Guid? academicTermId, Guid? collegeId, Guid? courseId, bool useCache = true, CancellationToken cancellationToken = default)
    {
        // An absent filter is written as "all", so a call with only a term set gives
        // stats:college-course:<term>:all:all, and each distinct combination of filter values gets
        // its own entry.
        var cacheKey = new StringBuilder()
            .Append("stats:college-course:")
            .Append(academicTermId?.ToString() ?? "all")
            .Append(':')
            .Append(collegeId?.ToString() ?? "all")
            .Append(':')
            .Append(courseId?.ToString() ?? "all")
            .ToString();

        if (useCache)
        {
            // A null from the cache counts as a miss and falls through to the database query.
            var cached = await cache.GetJsonAsync<object>(cacheKey, cancellationToken);
            if (cached is not null)
            {
                return Ok(new { source = "cache", data = cached });
            }
        }

        // Only records scoring 60 or more are grouped, so StudentCount counts passing records
        // rather than all records.
        var query = db.GradeRecords
            .Include(x => x.Student.AdministrativeClass.Major)
            .ThenInclude(x => x.College)
            .Include(x => x.GradeSheet.TeachingTask.Course)
            .Where(x => x.TotalScore >= 60);

        // Each filter is added only when supplied and the Where calls combine with AND, so a call
        // with no filters aggregates every passing record.
        if (academicTermId.HasValue)
        {
            query = query.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);
        }

        if (collegeId.HasValue)
        {
            query = query.Where(x => x.Student.AdministrativeClass.Major.CollegeId == collegeId.Value);
        }

        if (courseId.HasValue)
        {
            query = query.Where(x => x.GradeSheet.TeachingTask.CourseId == courseId.Value);
        }

        // The grouping key is the college and course names rather than their ids, so two colleges
        // or courses with the same name share one row. Because the 60 filter already drops records
        // without a score, the ?? 0 does not lower any average here.
        var passRows = await query
            .GroupBy(x => new
            {
                CollegeName = x.Student.AdministrativeClass.Major.College.Name,
                CourseName = x.GradeSheet.TeachingTask.Course.Name
            })
            .Select(g => new
            {
                g.Key.CollegeName,
                g.Key.CourseName,
                StudentCount = g.Count(),
                AverageScore = g.Average(x => x.TotalScore ?? 0)
            })
            .OrderByDescending(x => x.AverageScore)
            .ToListAsync(cancellationToken);

        if (useCache)
        {
            // The entry lives for 15 minutes, so a cached caller does not see grade changes made
            // within that window.
            await cache.SetJsonAsync(cacheKey, passRows, ttl: TimeSpan.FromMinutes(15), cancellationToken: cancellationToken);
        }

        return Ok(new { source = "db", data = passRows });
    }

    /// <summary>
    /// Builds line-chart series of average score per class and course across terms, with terms
    /// placed on the x axis in start order.
    /// </summary>
    [HttpGet("class-trend")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<object>> GetClassTrend(Guid? academicTermId, Guid? collegeId, Guid? courseId, bool useCache = true, CancellationToken cancellationToken = default)
    {
        var cacheKey = new StringBuilder()
            .Append("stats:class-trend:")
            .Append(academicTermId?.ToString() ?? "all")
            .Append(':')
            .Append(collegeId?.ToString() ?? "all")
            .Append(':')
            .Append(courseId?.ToString() ?? "all")
            .ToString();

        if (useCache)
        {
            var cached = await cache.GetJsonAsync<object>(cacheKey, cancellationToken);
            if (cached is not null)
            {
                return Ok(new { source = "cache", data = cached });
            }
        }

        // Records whose teaching task has no term are dropped up front, because every trend point
        // needs a term for its x position.
        var classTrendQuery = db.GradeRecords
            .Include(x => x.Student.AdministrativeClass)
            .Include(x => x.GradeSheet.TeachingTask.Course)
            .Where(x => x.GradeSheet.TeachingTask.AcademicTermId != null);

        if (academicTermId.HasValue)
        {
            classTrendQuery = classTrendQuery.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);
        }

        if (collegeId.HasValue)
        {
            classTrendQuery = classTrendQuery.Where(x => x.Student.AdministrativeClass.Major.CollegeId == collegeId.Value);
        }

        if (courseId.HasValue)
        {
            classTrendQuery = classTrendQuery.Where(x => x.GradeSheet.TeachingTask.CourseId == courseId.Value);
        }

        // Gives one row per class, course and term. The term start date is part of the key so the
        // rows can be sorted chronologically, and within a term the higher averages come first.
        var rows = await classTrendQuery
            .GroupBy(x => new
            {
                ClassName = x.Student.AdministrativeClass.Name,
                CourseName = x.GradeSheet.TeachingTask.Course.Name,
                AcademicTermId = (Guid?)x.GradeSheet.TeachingTask.AcademicTermId,
                x.GradeSheet.TeachingTask.AcademicTerm.StartDate
            })
            .Select(g => new
            {
                g.Key.ClassName,
                g.Key.CourseName,
                g.Key.AcademicTermId,
                g.Key.StartDate,
                AverageScore = g.Average(x => x.TotalScore ?? 0)
            })
            .OrderBy(x => x.StartDate)
            .ThenByDescending(x => x.AverageScore)
            .ToListAsync(cancellationToken);

        // The second grouping runs in memory and builds one series per class and course, with one
        // point per term. Series are ordered by their highest rounded point, then by name. A
        // point's x is its term's place among the terms in the order they start, from 0.
        var terms = rows.Select(x => x.AcademicTermId).Distinct().ToList();
        // For example, if rows cover terms A and B and A starts first, terms is [A, B]. A class
        // and course averaging 78.456 in A and 81.2 in B becomes points (0, 78.46) and (1, 81.2),
        // and a pair seen only in B gets one point at x = 1. Points keep row order, so they run
        // from earliest to latest term.
        var grouped = rows
            .GroupBy(x => new { x.ClassName, x.CourseName })
            .Select(g => new
            {
                className = g.Key.ClassName,
                courseName = g.Key.CourseName,
                points = g.Select(p => new
                {
                    x = terms.IndexOf(p.AcademicTermId),
                    xLabel = p.AcademicTermId == null ? "Unknown" : p.AcademicTermId.Value.ToString(),
                    y = Math.Round(p.AverageScore, 2)
                }).ToList()
            })
            .OrderByDescending(g => g.points.Max(p => p.y))
            .ThenBy(g => g.className)
            .ThenBy(g => g.courseName)
            .ToList();

        // The axis labels and chart type travel with the series, and this whole object is what
        // gets cached and returned as data.
        var result = new
        {
            type = "class-trend",
            series = grouped,
            yAxisLabel = "Average Score",
            xAxisLabel = "Academic Term"
        };

        if (useCache)
        {
            await cache.SetJsonAsync(cacheKey, result, ttl: TimeSpan.FromMinutes(15), cancellationToken: cancellationToken);
        }

        return Ok(new { source = "db", data = result });
    }

    /// <summary>
    /// Counts scored records per class and course in five fixed score ranges for a bar-style chart.
    /// </summary>
    [HttpGet("grade-distribution")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<object>> GetGradeDistribution(Guid? academicTermId, Guid? collegeId, Guid? courseId, bool useCache = true, CancellationToken cancellationToken = default)
    {
        var cacheKey = new StringBuilder()
            .Append("stats:grade-distribution:")
            .Append(academicTermId?.ToString() ?? "all")
            .Append(':')
            .Append(collegeId?.ToString() ?? "all")
            .Append(':')
            .Append(courseId?.ToString() ?? "all")
            .ToString();

        if (useCache)
        {
            var cached = await cache.GetJsonAsync<object>(cacheKey, cancellationToken);
            if (cached is not null)
            {
                return Ok(new { source = "cache", data = cached });
            }
        }

        // Only records with a score are read, and only the score, class name and course name are
        // fetched; the bucketing then happens in memory.
        var query = db.GradeRecords
            .Include(x => x.Student.AdministrativeClass)
            .Include(x => x.GradeSheet.TeachingTask.Course)
            .Where(x => x.TotalScore != null);

        if (academicTermId.HasValue)
        {
            query = query.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);
        }

        if (collegeId.HasValue)
        {
            query = query.Where(x => x.Student.AdministrativeClass.Major.CollegeId == collegeId.Value);
        }

        if (courseId.HasValue)
        {
            query = query.Where(x => x.GradeSheet.TeachingTask.CourseId == courseId.Value);
        }

        var rows = await query
            .Select(x => new
            {
                Score = x.TotalScore,
                ClassName = x.Student.AdministrativeClass.Name,
                CourseName = x.GradeSheet.TeachingTask.Course.Name
            })
            .ToListAsync(cancellationToken);

        // The labels fix the x order and also select each bucket's range in the count below, so
        // renaming one without changing its matching comparison leaves that bucket at zero.
        var bucketOrder = new List<string> { "0-59", "60-69", "70-79", "80-89", "90-100" };
        // The ranges are half-open and together cover every value, so each record falls in exactly
        // one bucket. A score of 69.5 counts in 60-69 because it is below 70, and anything from 90
        // up, including over 100, counts in 90-100. A series' point sum is therefore its record
        // count, which orders the series largest first, then by class and course name.
        var series = rows
            .GroupBy(x => new { x.ClassName, x.CourseName })
            .Select(g => new
            {
                className = g.Key.ClassName,
                courseName = g.Key.CourseName,
                points = bucketOrder.Select((bucket, index) => new
                {
                    x = index,
                    xLabel = bucket,
                    y = g.Count(t =>
                        (t.Score == null) ? false :
                        (bucket == "0-59" && t.Score < 60) ||
                        (bucket == "60-69" && t.Score >= 60 && t.Score < 70) ||
                        (bucket == "70-79" && t.Score >= 70 && t.Score < 80) ||
                        (bucket == "80-89" && t.Score >= 80 && t.Score < 90) ||
                        (bucket == "90-100" && t.Score >= 90))
                }).ToList()
            })
            .OrderByDescending(x => x.points.Sum(p => p.y))
            .ThenBy(x => x.className)
            .ThenBy(x => x.courseName)
            .ToList();

        var result = new
        {
            type = "distribution",
            series,
            yAxisLabel = "Student Count",
            xAxisLabel = "Score Range"
        };

        if (useCache)
        {
            await cache.SetJsonAsync(cacheKey, result, ttl: TimeSpan.FromMinutes(15), cancellationToken: cancellationToken);
        }

        return Ok(new { source = "db", data = result });
    }

    /// <summary>
    /// Combines the three chart payloads for one set of filters; the include flags decide whether
    /// the trend and distribution sections are filled or left null.
    /// </summary>
    [HttpGet("dashboard-overview")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<object>> GetDashboardOverview(Guid? academicTermId, Guid? collegeId, Guid? courseId, bool includeTrend = true, bool includeDistribution = true, bool useCache = true, CancellationToken cancellationToken = default)
    {
        // The include flags are part of the key, written as True or False, so variants with
        // different sections never share an entry.
        var cacheKey = new StringBuilder()
            .Append("stats:dashboard-overview:")
            .Append(academicTermId?.ToString() ?? "all")
            .Append(':')
            .Append(collegeId?.ToString() ?? "all")
            .Append(':')
            .Append(courseId?.ToString() ?? "all")
            .Append(':')
            .Append(includeTrend)
            .Append(':')
            .Append(includeDistribution)
            .ToString();

        if (useCache)
        {
            var cached = await cache.GetJsonAsync<object>(cacheKey, cancellationToken);
            if (cached is not null)
            {
                return Ok(new { source = "cache", data = cached });
            }
        }

        // The chart methods are called with useCache false, so they neither read nor write their
        // own entries and every overview miss runs fresh queries. All three queries run whatever
        // the include flags say.
        var collegeCourseData = await GetByCollegeAndCourse(academicTermId, collegeId, courseId, false, cancellationToken);
        var classTrendData = await GetClassTrend(academicTermId, collegeId, courseId, false, cancellationToken);
        var distributionData = await GetGradeDistribution(academicTermId, collegeId, courseId, false, cancellationToken);

        // Each section is read from the Ok result's value through dynamic access to its data
        // property. If a result is not an ObjectResult, the section becomes null instead of
        // throwing.
        var result = new
        {
            summary = new
            {
                academicTermId,
                collegeId,
                courseId,
                includeTrend,
                includeDistribution
            },
            collegeCourse = ((collegeCourseData.Result as ObjectResult)?.Value as dynamic)?.data,
            classTrend = includeTrend ? ((classTrendData.Result as ObjectResult)?.Value as dynamic)?.data : null,
            gradeDistribution = includeDistribution ? ((distributionData.Result as ObjectResult)?.Value as dynamic)?.data : null
        };

        if (useCache)
        {
            // This combined entry expires after 10 minutes, shorter than the 15 used by the
            // individual charts.
            await cache.SetJsonAsync(cacheKey, result, ttl: TimeSpan.FromMinutes(10), cancellationToken: cancellationToken);
        }

        return Ok(new { source = "db", data = result });
    }

    /// <summary>
    /// Builds pass and fail rankings, an 85-point average count per college and a per-student
    /// average distribution, all measured against a caller-chosen pass threshold.
    /// </summary>
    [HttpGet("advanced-overview")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<object>> GetAdvancedOverview(Guid? academicTermId, int passThreshold = 70, bool useCache = true, CancellationToken cancellationToken = default)
    {
        // Only the term and threshold shape this report, so they alone form the key; thresholds 60
        // and 70 are cached apart.
        var cacheKey = new StringBuilder()
            .Append("stats:advanced-overview:")
            .Append(academicTermId?.ToString() ?? "all")
            .Append(':')
            .Append(passThreshold)
            .ToString();

        if (useCache)
        {
            var cached = await cache.GetJsonAsync<object>(cacheKey, cancellationToken);
            if (cached is not null)
            {
                return Ok(new { source = "cache", data = cached });
            }
        }

        // Unscored records are excluded here, so in every grouped row below each record is either
        // passed or failed, and passed plus failed equals total.
        var baseQuery = db.GradeRecords
            .Include(x => x.Student.AdministrativeClass.Major)
            .ThenInclude(x => x.College)
            .Include(x => x.GradeSheet.TeachingTask.Course)
            .Where(x => x.TotalScore != null);

        if (academicTermId.HasValue)
        {
            baseQuery = baseQuery.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);
        }

        // Pass rate is the passing share as a percentage rounded to two places: 18 passed of 24
        // gives 18 * 100 / 24 = 75. Rows with the most failures come first, larger groups break
        // ties, and only the first 30 are returned.
        var passFailByCollegeCourse = await baseQuery
            .GroupBy(x => new
            {
                CollegeName = x.Student.AdministrativeClass.Major.College.Name,
                CourseName = x.GradeSheet.TeachingTask.Course.Name
            })
            .Select(g => new
            {
                g.Key.CollegeName,
                g.Key.CourseName,
                total = g.Count(),
                passed = g.Count(x => x.TotalScore >= passThreshold),
                failed = g.Count(x => x.TotalScore < passThreshold),
                passRate = g.Count() == 0 ? 0 : Math.Round((double)g.Count(x => x.TotalScore >= passThreshold) * 100.0 / g.Count(), 2)
            })
            .OrderByDescending(x => x.failed)
            .ThenByDescending(x => x.total)
            .Take(30)
            .ToListAsync(cancellationToken);

        // Classes are grouped by name alone. The 20 weakest are kept, ordered by lowest pass rate
        // first and then by most failures.
        var classWeaknessRows = await baseQuery
            .GroupBy(x => new
            {
                ClassName = x.Student.AdministrativeClass.Name
            })
            .Select(g => new
            {
                g.Key.ClassName,
                total = g.Count(),
                passed = g.Count(x => x.TotalScore >= passThreshold),
                failed = g.Count(x => x.TotalScore < passThreshold),
                passRate = g.Count() == 0 ? 0 : Math.Round((double)g.Count(x => x.TotalScore >= passThreshold) * 100.0 / g.Count(), 2)
            })
            // Math.Round of a double has no SQL form, so the rows are ranked here.
            .AsAsyncEnumerable()
            .OrderBy(x => x.passRate)
            .ThenByDescending(x => x.failed)
            .Take(20)
            .ToListAsync(cancellationToken);

        // Declared as a list of object so that either these college rows or the differently shaped
        // fallback rows below can be held and serialized as they are.
        IReadOnlyList<object> collegePassRankingRows = await baseQuery
            .GroupBy(x => x.Student.AdministrativeClass.Major.College.Name)
            .Select(g => new
            {
                collegeName = g.Key,
                total = g.Count(),
                passed = g.Count(x => x.TotalScore >= passThreshold),
                passRate = g.Count() == 0 ? 0 : Math.Round((double)g.Count(x => x.TotalScore >= passThreshold) * 100.0 / g.Count(), 2)
            })
            // Math.Round of a double has no SQL form, so the rows are ranked here.
            .AsAsyncEnumerable()
            .OrderByDescending(x => x.passRate)
            .ThenBy(x => x.collegeName)
            .ToListAsync(cancellationToken);

        // This per-student average query is only composed here; the fallback branch below is the
        // only place it executes.
        var scholarshipEligibleProxyQuery = baseQuery
            .GroupBy(x => new
            {
                StudentId = x.StudentId
            })
            .Select(g => new
            {
                StudentId = g.Key.StudentId,
                AvgScore = g.Average(x => x.TotalScore ?? 0)
            });

        // In the fallback each row is one student under the college name Unknown, and passRate
        // holds that student's rounded average, not a percentage. An average of 86.456 gives
        // passRate 86.46, passed 1 when it reaches the threshold, and eligibleProxy 1 because it
        // is at least 85.
        if (collegePassRankingRows.Count == 0)
        {
            var fallbackRows = await scholarshipEligibleProxyQuery
                .Select(x => new
                {
                    collegeName = "Unknown",
                    total = 1,
                    passed = x.AvgScore >= passThreshold ? 1 : 0,
                    eligibleProxy = x.AvgScore >= 85 ? 1 : 0,
                    passRate = Math.Round(x.AvgScore, 2)
                })
                .ToListAsync(cancellationToken);

            collegePassRankingRows = fallbackRows
                .OrderByDescending(x => x.passRate)
                .Cast<object>()
                .ToList();
        }

        // Counts, per college, the students whose average over their scored records there is at
        // least 85. A student with 90 and 82 averages 86 and is counted; one with 88 and 80
        // averages 84 and is not.
        var scholarshipEligibleCollegeProxy = await baseQuery
            .GroupBy(x => x.Student.AdministrativeClass.Major.College.Name)
            .Select(g => new
            {
                collegeName = g.Key,
                eligibleProxy = g.GroupBy(x => x.StudentId).Count(s => s.Average(x => x.TotalScore ?? 0) >= 85)
            })
            .OrderByDescending(x => x.eligibleProxy)
            .ThenBy(x => x.collegeName)
            .ToListAsync(cancellationToken);

        // Averages are rounded to two places before bucketing, which closes the gap between one
        // bucket's maximum and the next bucket's minimum. For example, 79.996 becomes 80.00 and
        // counts in 80-89 instead of matching no bucket.
        var gradeDistributionRows = await baseQuery
            .GroupBy(x => new
            {
                x.StudentId
            })
            .Select(g => new
            {
                StudentId = g.Key.StudentId,
                AvgScore = Math.Round(g.Average(x => x.TotalScore ?? 0), 2)
            })
            .ToListAsync(cancellationToken);

        var distributionBuckets = new List<string> { "0-59", "60-69", "70-79", "80-89", "90-100" };
        // Each bucket counts students, not records, and both bounds are inclusive through GetMin
        // and GetMax. An average below 0 or above 100 matches no bucket and is left out of every
        // count.
        var gradeDistributionSeries = distributionBuckets.Select((bucket, index) => new
        {
            x = index,
            xLabel = bucket,
            y = gradeDistributionRows.Count(x => x.AvgScore >= GetMin(bucket) && x.AvgScore <= GetMax(bucket))
        }).ToList();

        // Any label other than the first four maps to the top range's lower bound, 90.
        static decimal GetMin(string bucket) => bucket switch
        {
            "0-59" => 0,
            "60-69" => 60,
            "70-79" => 70,
            "80-89" => 80,
            _ => 90
        };

        // Upper bounds end at .99 because averages carry at most two decimals after the rounding
        // above.
        static decimal GetMax(string bucket) => bucket switch
        {
            "0-59" => 59.99m,
            "60-69" => 69.99m,
            "70-79" => 79.99m,
            "80-89" => 89.99m,
            _ => 100m
        };

        var result = new
        {
            passFailByCollegeCourse,
            classWeaknessRanking = classWeaknessRows,
            collegePassRanking = collegePassRankingRows,
            scholarshipEligibleCollegeProxy,
            gradeDistribution = new
            {
                buckets = gradeDistributionSeries
            }
        };

        if (useCache)
        {
            await cache.SetJsonAsync(cacheKey, result, ttl: TimeSpan.FromMinutes(10), cancellationToken: cancellationToken);
        }

        return Ok(new { source = "db", data = result });
    }

    /// <summary>
    /// Reports the cache's own budget check and at most maxKeys keys matching pattern, which
    /// defaults to every key under the statistics prefix; nothing is read from the database.
    /// </summary>
    [HttpGet("cache-diagnostics")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult<object>> GetCacheDiagnostics(string pattern = StatisticsCacheKeys.Prefix + "*", int maxKeys = 50)
    {
        var budget = await cache.EvaluateBudgetAsync();
        var keys = await cache.ListKeysAsync(pattern, maxKeys);

        // The top-level group comes from the first listed key only, or is none when no key
        // matches.
        var group = keys.Count == 0 ? "none" : ExtractTopGroup(keys[0]);

        return Ok(new
        {
            pattern,
            maxKeys,
            budget = new
            {
                budget.allowed,
                budget.reason,
                budget.budgetBytes,
                budget.estimatedUsageBytes
            },
            keyCount = keys.Count,
            group,
            keys = keys.Select(k => new
            {
                group = ExtractTopGroup(k),
                keyName = k
            })
        });
    }

    /// <summary>
    /// Returns the fourth colon-separated segment of a key, or misc when the key has fewer than
    /// four segments: a:b:c:d:e gives d, while stats:class-trend:all gives misc. Guid text uses
    /// hyphens, so a filter id never adds segments.
    /// </summary>
    private static string ExtractTopGroup(string key)
    {
        var parts = key.Split(':');
        return parts.Length < 4 ? "misc" : parts[3];
    }
}
