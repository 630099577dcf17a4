/*
 * Grade statistics endpoints over grade records. Each starts from records that have a total score,
 * optionally limited to one term, and groups them by college, major, class or course. Pass means a
 * total of 60 or more and excellent means 90 or more, and rates are percentages rounded to two
 * places. The dashboard builds overall, college and major figures into one object and can serve
 * the unfiltered version from a 30-minute cache.
 */
using Jiaowu.Api.Common;
using Jiaowu.Api.Infrastructure.Caching;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class StatisticsController : ControllerBase
{
    [HttpGet("pass-rate-by-dimension")]
    public async Task<ActionResult<object>> GetPassRateByDimension(
        [FromQuery] Guid? academicTermId,
        [FromQuery] string dimension = "College",
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Records without a total score are left out of every count and average below.
        var query = db.GradeRecords.Where(x => x.TotalScore != null);

        if (academicTermId.HasValue)
            query = query.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);

        // The dimension is matched case-insensitively, and any value other than major, class or
        // course, including the default, groups by college.
        switch (dimension.ToUpperInvariant())
        {
            case "MAJOR":
                // Grouping, counts and the average run in the database; only the pass rate is
                // computed after loading.
                var majorData = await query
                    .GroupBy(x => x.Student.AdministrativeClass.Major.Name)
                    .Select(g => new
                    {
                        Name = g.Key,
                        Total = g.Count(),
                        Fail = g.Count(x => x.TotalScore < 60),
                        AvgScore = g.Average(x => x.TotalScore)
                    })
                    .ToListAsync(cancellationToken);

                // Pass rate is (Total minus Fail) divided by Total, times 100, in decimal; for
                // example, 40 records with 6 below 60 give 34 / 40 × 100 = 85.00. Every group
                // comes from GroupBy, so Total is at least 1 here, and rows sort highest rate
                // first.
                return majorData.Select(x => new
                {
                    x.Name,
                    x.Total,
                    x.Fail,
                    PassRate = x.Total == 0 ? 0 : Math.Round((decimal)(x.Total - x.Fail) / x.Total * 100, 2),
                    x.AvgScore
                }).OrderByDescending(x => x.PassRate).ToList();

            case "CLASS":
                // Groups by class name, so classes that share a name are merged into one row.
                var classData = await query
                    .GroupBy(x => x.Student.AdministrativeClass.Name)
                    .Select(g => new
                    {
                        Name = g.Key,
                        Total = g.Count(),
                        Fail = g.Count(x => x.TotalScore < 60),
                        AvgScore = g.Average(x => x.TotalScore)
                    })
                    .ToListAsync(cancellationToken);

                return classData.Select(x => new
                {
                    x.Name,
                    x.Total,
                    x.Fail,
                    PassRate = x.Total == 0 ? 0 : Math.Round((decimal)(x.Total - x.Fail) / x.Total * 100, 2),
                    x.AvgScore
                }).OrderByDescending(x => x.PassRate).ToList();

            case "COURSE":
                // Groups by code and name together, and the label joins them with a space.
                var courseData = await query
                    .GroupBy(x => new { CourseCode = x.GradeSheet.TeachingTask.Course.Code, CourseName = x.GradeSheet.TeachingTask.Course.Name })
                    .Select(g => new
                    {
                        g.Key.CourseCode,
                        g.Key.CourseName,
                        Total = g.Count(),
                        Fail = g.Count(x => x.TotalScore < 60),
                        AvgScore = g.Average(x => x.TotalScore)
                    })
                    .ToListAsync(cancellationToken);

                return courseData.Select(x => new
                {
                    Name = x.CourseCode + " " + x.CourseName,
                    x.CourseCode,
                    x.Total,
                    x.Fail,
                    PassRate = x.Total == 0 ? 0 : Math.Round((decimal)(x.Total - x.Fail) / x.Total * 100, 2),
                    x.AvgScore
                }).OrderByDescending(x => x.PassRate).ToList();

            default: // College
                // Groups by college name, reached through the student's class and major.
                var collegeData = await query
                    .GroupBy(x => x.Student.AdministrativeClass.Major.College.Name)
                    .Select(g => new
                    {
                        Name = g.Key,
                        Total = g.Count(),
                        Fail = g.Count(x => x.TotalScore < 60),
                        AvgScore = g.Average(x => x.TotalScore)
                    })
                    .ToListAsync(cancellationToken);

                return collegeData.Select(x => new
                {
                    x.Name,
                    x.Total,
                    x.Fail,
                    PassRate = x.Total == 0 ? 0 : Math.Round((decimal)(x.Total - x.Fail) / x.Total * 100, 2),
                    x.AvgScore
                }).OrderByDescending(x => x.PassRate).ToList();
        }
    }

    [HttpGet("fail-distribution")]
    public async Task<ActionResult<object>> GetFailDistribution(
        [FromQuery] Guid? academicTermId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Keeps only failing records; a null total does not satisfy the comparison, so those
        // records are excluded too.
        var query = db.GradeRecords.Where(x => x.TotalScore < 60);

        if (academicTermId.HasValue)
            query = query.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);

        // Lists the 100 highest failing scores, closest to passing first, while the count below
        // covers every failing record.
        var failRecords = await query
            .OrderByDescending(x => x.TotalScore)
            .Take(100)
            .Select(x => new
            {
                StudentNo = x.Student.StudentNumber,
                StudentName = x.Student.Name,
                CourseCode = x.GradeSheet.TeachingTask.Course.Code,
                CourseName = x.GradeSheet.TeachingTask.Course.Name,
                Score = x.TotalScore,
                Credit = x.GradeSheet.TeachingTask.Course.Credits,
                College = x.Student.AdministrativeClass.Major.College.Name,
                Major = x.Student.AdministrativeClass.Major.Name,
                Class = x.Student.AdministrativeClass.Name
            })
            .ToListAsync(cancellationToken);

        return new
        {
            TotalFailCount = await query.CountAsync(cancellationToken),
            Records = failRecords
        };
    }

    [HttpGet("major-comparison")]
    public async Task<ActionResult<object>> GetMajorComparison(
        [FromQuery] Guid? academicTermId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        var query = db.GradeRecords.Where(x => x.TotalScore != null);

        if (academicTermId.HasValue)
            query = query.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);

        // Both rates are computed inside the database grouping. For example, a major with 50
        // records, 45 of them at 60 or more and 10 at 90 or more, gets PassRate 90.00 and
        // ExcellentRate 20.00. Rows sort by average score, highest first.
        var majorData = await query
            .GroupBy(x => x.Student.AdministrativeClass.Major.Name)
            .Select(g => new
            {
                Major = g.Key,
                StudentCount = g.Count(),
                AvgScore = g.Average(x => x.TotalScore),
                PassCount = g.Count(x => x.TotalScore >= 60),
                PassRate = g.Count() == 0 ? 0 : Math.Round((decimal)g.Count(x => x.TotalScore >= 60) / g.Count() * 100, 2),
                ExcellentRate = g.Count() == 0 ? 0 : Math.Round((decimal)g.Count(x => x.TotalScore >= 90) / g.Count() * 100, 2)
            })
            .OrderByDescending(x => x.AvgScore)
            .ToListAsync(cancellationToken);

        return majorData;
    }

    [HttpGet("college/{collegeId:guid}/summary")]
    [Authorize(Roles = RoleNames.ManagerRoles)]
    public async Task<ActionResult<object>> GetCollegeSummary(Guid collegeId, [FromQuery] Guid? academicTermId)
    {
        var query = db.GradeRecords.Where(x => x.TotalScore != null);

        if (academicTermId.HasValue)
            query = query.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);

        // Limits the records to students whose major belongs to the given college.
        query = query.Where(x => x.Student.AdministrativeClass.Major.CollegeId == collegeId);

        // The scores are loaded into memory and every figure is computed there; with no records,
        // every figure is 0.
        var scores = await query.Select(x => x.TotalScore!.Value).ToListAsync();
        var total = scores.Count;

        return new
        {
            TotalStudents = total,
            PassRate = total == 0 ? 0 : Math.Round((decimal)scores.Count(x => x >= 60) / total * 100, 2),
            ExcellentRate = total == 0 ? 0 : Math.Round((decimal)scores.Count(x => x >= 90) / total * 100, 2),
            AvgScore = total == 0 ? 0 : Math.Round(scores.Average(), 2)
        };
    }

    [HttpGet("dashboard")]
    public async Task<ActionResult<object>> GetDashboard([FromQuery] Guid? academicTermId, [FromQuery] bool useCache = true, CancellationToken cancellationToken = default)
    {
        // Only requests without a term filter are cached, all under one shared key; a term filter
        // or useCache set to false loads fresh data.
        if (useCache && !academicTermId.HasValue)
        {
            // 仅对无复杂筛选的请求启用缓存
            var cacheKey = $"dashboard_{academicTermId?.ToString() ?? "all"}";
            return await cache.GetOrCreateAsync(cacheKey, _ => LoadDashboardDataAsync(academicTermId, cancellationToken), 
                CacheEntryOptions.From(TimeSpan.FromMinutes(30)));
        }
        return await LoadDashboardDataAsync(academicTermId, cancellationToken);
    }

    private async Task<object> LoadDashboardDataAsync(Guid? academicTermId, CancellationToken cancellationToken)
    {
        var query = db.GradeRecords.Where(x => x.TotalScore != null);

        if (academicTermId.HasValue)
            query = query.Where(x => x.GradeSheet.TeachingTask.AcademicTermId == academicTermId.Value);

        // All scores are loaded once, for the total count and the overall average.
        var scores = await query.Select(x => x.TotalScore!.Value).ToListAsync(cancellationToken);  // 1 次 SQL
        var total = scores.Count;

        // College and major names are loaded into dictionaries so the in-memory grouping can turn
        // ids into names, with a fixed fallback for an id that has no row.
        var collegeNames = await db.Colleges.AsNoTracking().Select(d => new { d.Id, d.Name }).ToDictionaryAsync(d => d.Id, d => d.Name);
        // AsEnumerable moves this grouping into memory: the records are loaded again with the
        // student's class and major and then grouped by college id.
        var collegeData = query.Include(x => x.Student.AdministrativeClass.Major).AsEnumerable()
            .GroupBy(x => x.Student.AdministrativeClass.Major.CollegeId)
            .Select(g => new { name = collegeNames.GetValueOrDefault(g.Key, "未知"), avg = g.Average(x => (double)x.TotalScore!.Value) })
            .ToList();

        var majorNames = await db.Majors.AsNoTracking().Select(m => new { m.Id, m.Name }).ToDictionaryAsync(m => m.Id, m => m.Name);
        // A second in-memory load, grouped by major id; only the five majors with the highest
        // average are kept.
        var majorData = query.Include(x => x.Student.AdministrativeClass.Major).AsEnumerable()
            .GroupBy(x => x.Student.AdministrativeClass.MajorId)
            .Select(g => new { name = majorNames.GetValueOrDefault(g.Key, "未知"), avg = g.Average(x => (double)x.TotalScore!.Value), cnt = g.Count() })
            .OrderByDescending(x => x.avg).Take(5).ToList();

        // A separate database count of the records below 60.
        var failCount = query.Count(x => x.TotalScore < 60);

        var colleges = collegeData.Select(x => new
        {
            college = x.name,
            avg = Math.Round(x.avg, 1),
            pass = 0,
            excellent = 0
        }).ToList();

        // A major's rate field holds its average score rounded to one place.
        var majors = majorData.Select(x => new
        {
            name = x.name,
            rate = Math.Round(x.avg, 1),
            students = x.cnt
        }).ToList();

        // Pass rate here is (total minus failCount) divided by total, times 100, rounded to one
        // place; for example, 200 scores with 30 failing give 85.0. With no scores the rate is 0.
        return new
        {
            kpis = new
            {
                totalStudents = total,
                passRate = total == 0 ? 0 : Math.Round((decimal)(total - failCount) / total * 100, 1),
                failCount = failCount,
                avgGpa = scores.Count == 0 ? 0 : Math.Round(scores.Average() / 15, 2)
            },
            colleges,
            majors
        };
    }
}
