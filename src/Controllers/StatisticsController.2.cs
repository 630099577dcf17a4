using Jiaowu.Api.Auth;
using Jiaowu.Api.Caching;
using Jiaowu.Api.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Route("api/statistics")]
[Authorize(Roles = $"{RbacRoles.SuperAdmin},{RbacRoles.AcademicAdmin},{RbacRoles.CollegeAdmin},{RbacRoles.Leader}")]
public sealed partial class StatisticsController : ControllerBase
{
    [HttpGet("grade-distribution")]
    public async Task<ActionResult<object>> GetGradeDistribution(
        [FromQuery] Guid? academicTermId,
        [FromQuery] Guid? collegeId,
        [FromQuery] Guid? majorId,
        [FromQuery] Guid? classId,
        [FromQuery] Guid? courseId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        var query = db.GradeRecords.AsQueryable();

        if (academicTermId.HasValue)
            query = query.Where(x => x.AcademicTermId == academicTermId.Value);
        if (collegeId.HasValue)
            query = query.Where(x => x.College == collegeId.Value.ToString());
        if (majorId.HasValue)
            query = query.Where(x => x.Major == majorId.Value.ToString());
        if (classId.HasValue)
            query = query.Where(x => x.Class == classId.Value.ToString());
        if (courseId.HasValue)
            query = query.Where(x => x.CourseCode == courseId.Value.ToString() || x.CourseName == courseId.Value.ToString());

        var scores = await query.Select(x => x.Score).ToListAsync(cancellationToken);
        var total = scores.Count;

        var excellent = scores.Count(x => x >= 90);
        var good = scores.Count(x => x >= 80 && x < 90);
        var medium = scores.Count(x => x >= 70 && x < 80);
        var pass = scores.Count(x => x >= 60 && x < 70);
        var fail = scores.Count(x => x < 60);

        return new
        {
            TotalCount = total,
            Excellent = excellent,
            Good = good,
            Medium = medium,
            Pass = pass,
            Fail = fail,
            PassRate = total == 0 ? 0 : Math.Round((decimal)(total - fail) / total * 100, 2),
            AverageScore = scores.Count == 0 ? 0 : Math.Round(scores.Average(), 2)
        };
    }

    [HttpGet("pass-rate-by-dimension")]
    public async Task<ActionResult<object>> GetPassRateByDimension(
        [FromQuery] Guid? academicTermId,
        [FromQuery] string dimension = "College",
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        var query = db.GradeRecords.AsQueryable();

        if (academicTermId.HasValue)
            query = query.Where(x => x.AcademicTermId == academicTermId.Value);

        switch (dimension.ToUpperInvariant())
        {
            case "MAJOR":
                var majorData = await query
                    .GroupBy(x => x.Major)
                    .Select(g => new
                    {
                        Name = g.Key,
                        Total = g.Count(),
                        Fail = g.Count(x => x.Score < 60),
                        AvgScore = g.Average(x => x.Score)
                    })
                    .ToListAsync(cancellationToken);

                return majorData.Select(x => new
                {
                    x.Name,
                    x.Total,
                    x.Fail,
                    PassRate = x.Total == 0 ? 0 : Math.Round((decimal)(x.Total - x.Fail) / x.Total * 100, 2),
                    x.AvgScore
                }).OrderByDescending(x => x.PassRate).ToList();

            case "CLASS":
                var classData = await query
                    .GroupBy(x => x.Class)
                    .Select(g => new
                    {
                        Name = g.Key,
                        Total = g.Count(),
                        Fail = g.Count(x => x.Score < 60),
                        AvgScore = g.Average(x => x.Score)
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
                var courseData = await query
                    .GroupBy(x => new { x.CourseCode, x.CourseName })
                    .Select(g => new
                    {
                        g.Key.CourseCode,
                        g.Key.CourseName,
                        Total = g.Count(),
                        Fail = g.Count(x => x.Score < 60),
                        AvgScore = g.Average(x => x.Score)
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
                var collegeData = await query
                    .GroupBy(x => x.College)
                    .Select(g => new
                    {
                        Name = g.Key,
                        Total = g.Count(),
                        Fail = g.Count(x => x.Score < 60),
                        AvgScore = g.Average(x => x.Score)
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
        var query = db.GradeRecords.Where(x => x.Score < 60);

        if (academicTermId.HasValue)
            query = query.Where(x => x.AcademicTermId == academicTermId.Value);

        var failRecords = await query
            .OrderByDescending(x => x.Score)
            .Take(100)
            .Select(x => new
            {
                x.StudentNo,
                x.StudentName,
                x.CourseCode,
                x.CourseName,
                x.Score,
                x.Credit,
                x.College,
                x.Major,
                x.Class
            })
            .ToListAsync(cancellationToken);

        return new
        {
            TotalFailCount = failRecords.Count,
            Records = failRecords
        };
    }

    [HttpGet("major-comparison")]
    public async Task<ActionResult<object>> GetMajorComparison(
        [FromQuery] Guid? academicTermId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        var query = db.GradeRecords.AsQueryable();

        if (academicTermId.HasValue)
            query = query.Where(x => x.AcademicTermId == academicTermId.Value);

        var majorData = await query
            .GroupBy(x => x.Major)
            .Select(g => new
            {
                Major = g.Key,
                StudentCount = g.Count(),
                AvgScore = g.Average(x => x.Score),
                PassCount = g.Count(x => x.Score >= 60),
                PassRate = g.Count() == 0 ? 0 : Math.Round((decimal)g.Count(x => x.Score >= 60) / g.Count() * 100, 2),
                ExcellentRate = g.Count() == 0 ? 0 : Math.Round((decimal)g.Count(x => x.Score >= 90) / g.Count() * 100, 2)
            })
            .OrderByDescending(x => x.AvgScore)
            .ToListAsync(cancellationToken);

        return majorData;
    }

    [HttpGet("college/{collegeId:guid}/summary")]
    [Authorize(Roles = $"{RbacRoles.SuperAdmin},{RbacRoles.AcademicAdmin},{RbacRoles.CollegeAdmin}")]
    public async Task<ActionResult<object>> GetCollegeSummary(Guid collegeId, [FromQuery] Guid? academicTermId)
    {
        var query = db.GradeRecords.AsQueryable();

        if (academicTermId.HasValue)
            query = query.Where(x => x.AcademicTermId == academicTermId.Value);

        query = query.Where(x => x.College == collegeId.ToString());

        var scores = await query.Select(x => x.Score).ToListAsync();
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
        if (useCache && !academicTermId.HasValue)
        {
            // PERF: 仅对无复杂筛选的请求启用 Redis 缓存
            var cacheKey = $"dashboard_{academicTermId?.ToString() ?? "all"}";
            return await Cache.GetOrCreateAsync(cacheKey, _ => _loadDashboardData(academicTermId, cancellationToken), 
                CacheEntryOptions.From(TimeSpan.FromMinutes(30)));
        }
        return await _loadDashboardData(academicTermId, cancellationToken);
    }

    private async Task<object> _loadDashboardData(Guid? academicTermId, CancellationToken cancellationToken)
    {
        var query = db.GradeRecords.AsQueryable();

        if (academicTermId.HasValue)
            query = query.Where(x => x.AcademicTermId == academicTermId.Value);

        var scores = await query.Select(x => x.Score).ToListAsync(cancellationToken);  // 1 次 SQL
        var total = scores.Count;

        var collegeNames = await db.DepartmentProfiles.AsNoTracking().Select(d => new { d.Id, d.Name }).ToDictionaryAsync(d => d.Id, d => d.Name);
        var collegeData = query.AsEnumerable()
            .GroupBy(x => x.College)
            .Select(g => new { name = collegeNames.GetValueOrDefault(Guid.Parse(g.Key), "未知"), avg = g.Average(x => (double)x.Score) })
            .ToList();

        var majorNames = await db.Majors.AsNoTracking().Select(m => new { m.Id, m.Name }).ToDictionaryAsync(m => m.Id, m => m.Name);
        var majorData = query.AsEnumerable()
            .GroupBy(x => x.Major)
            .Select(g => new { name = majorNames.GetValueOrDefault(Guid.Parse(g.Key), "未知"), avg = g.Average(x => (double)x.Score), cnt = g.Count() })
            .OrderByDescending(x => x.avg).Take(5).ToList();

        var failCount = query.Count(x => x.Score < 60);

        var colleges = collegeData.Select(x => new
        {
            college = x.name,
            avg = Math.Round(x.avg, 1),
            pass = 0,
            excellent = 0
        }).ToList();

        var majors = majorData.Select(x => new
        {
            name = x.name,
            rate = Math.Round(x.avg, 1),
            students = x.cnt
        }).ToList();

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
