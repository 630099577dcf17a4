/*
 * Computes grade statistics over records on published grade sheets, narrowed by optional term,
 * college, major, class and course filters after the requested college passes a scope check. With
 * caching on, the work goes to GetCachedSummaryAsync under a key built from the filters, with
 * BuildGradeStatisticsAsync as the factory; otherwise everything is computed inline. The inline
 * path loads total scores and grade points into memory to bucket them and to compute the summary,
 * and runs two grouped queries: a per-college comparison and a top-20 course list. Those two
 * grouped queries apply only the term and college filters.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class StatisticsController : ControllerBase
{
    /// <summary>
    /// 统计分析成绩统计接口
    /// </summary>
    /// <remarks>Authorize roles:超级管理员,教务管理员,二级管理员,教学主管</remarks>
    [HttpGet("grades")]
    public async Task<ActionResult<object>> GetGradeStatistics(
        [FromQuery] Guid? academicTermId,
        [FromQuery] Guid? collegeId,
        [FromQuery] Guid? majorId,
        [FromQuery] Guid? classId,
        [FromQuery] Guid? courseId,
        [FromQuery] bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // If a college was requested but ResolveCollegeId maps it to something else, the request
        // is refused. When no college was requested, the resolved value may still be non-null, and
        // it then scopes every query below.
        var effectiveCollegeId = ResolveCollegeId(collegeId);
        if (collegeId.HasValue && effectiveCollegeId != collegeId)
        {
            return Forbid();
        }

        // The key uses the resolved college rather than the requested one, so callers who resolve
        // to the same scope with the same other filters share an entry.
        if (useCache)
        {
            return await GetCachedSummaryAsync(
                StatisticsKey(
                    "grades",
                    effectiveCollegeId,
                    KeyPart(academicTermId),
                    KeyPart(majorId),
                    KeyPart(classId),
                    KeyPart(courseId)),
                async ct => Ok(await BuildGradeStatisticsAsync(
                    academicTermId,
                    collegeId,
                    majorId,
                    classId,
                    courseId,
                    effectiveCollegeId,
                    ct)),
                cancellationToken);
        }

        // Grade statistics query
        var baseQuery = db.GradeRecords.AsNoTracking()
            .Where(r => r.GradeSheet.Status == GradeSheetStatus.Published)
            .Where(r => academicTermId == null || r.GradeSheet.TeachingTask.AcademicTermId == academicTermId)
            .Where(r => effectiveCollegeId == null || r.Student.AdministrativeClass.Major.CollegeId == effectiveCollegeId)
            .Where(r => majorId == null || r.Student.AdministrativeClass.MajorId == majorId)
            .Where(r => classId == null || r.Student.AdministrativeClassId == classId)
            .Where(r => courseId == null || r.GradeSheet.TeachingTask.CourseId == courseId);

        // Score distribution
        var scores = await baseQuery.Where(r => r.TotalScore != null).Select(r => r.TotalScore!.Value).ToListAsync(cancellationToken);
        // Buckets are half-open on the upper bound, so 59.5 counts as 不及格 and 89.9 as 良好. The last
        // bucket has no upper limit and the first has no lower limit, so every loaded score lands
        // in exactly one bucket.
        var scoreDistribution = new[]
        {
            new { range = "0-59", label = "不及格", count = scores.Count(s => s < 60) },
            new { range = "60-69", label = "及格", count = scores.Count(s => s >= 60 && s < 70) },
            new { range = "70-79", label = "中等", count = scores.Count(s => s >= 70 && s < 80) },
            new { range = "80-89", label = "良好", count = scores.Count(s => s >= 80 && s < 90) },
            new { range = "90-100", label = "优秀", count = scores.Count(s => s >= 90) }
        };

        // GPA distribution
        var gpaScores = await baseQuery.Where(r => r.GradePoint != null).Select(r => r.GradePoint!.Value).ToListAsync(cancellationToken);
        // The fourth bucket's label says 3.5, but its bound is below 3.6, so a grade point of 3.55
        // is counted there. Grade points below 0 or above 4 match no bucket, so these counts can
        // sum to less than the number of loaded grade points.
        var gpaDistribution = new[]
        {
            new { range = "0-0.9", count = gpaScores.Count(s => s is >= 0 and < 1) },
            new { range = "1.0-1.9", count = gpaScores.Count(s => s is >= 1 and < 2) },
            new { range = "2.0-2.9", count = gpaScores.Count(s => s is >= 2 and < 3) },
            new { range = "3.0-3.5", count = gpaScores.Count(s => s is >= 3 and < 3.6m) },
            new { range = "3.6-4.0", count = gpaScores.Count(s => s is >= 3.6m and <= 4) }
        };

        // College comparison
        var collegeStats = await db.GradeRecords.AsNoTracking()
            .Where(r => r.GradeSheet.Status == GradeSheetStatus.Published)
            .Where(r => academicTermId == null || r.GradeSheet.TeachingTask.AcademicTermId == academicTermId)
            .Where(r => effectiveCollegeId == null || r.Student.AdministrativeClass.Major.CollegeId == effectiveCollegeId)
            .GroupBy(r => new
            {
                CollegeId = r.Student.AdministrativeClass.Major.CollegeId,
                CollegeName = r.Student.AdministrativeClass.Major.College.Name
            })
            .Select(g => new
            {
                collegeName = g.Key.CollegeName,
                totalRecords = g.Count(),
                passedRecords = g.Count(r => r.TotalScore != null && r.TotalScore >= 60),
                averageScore = g.Where(r => r.TotalScore != null).Average(r => (double?)r.TotalScore) ?? 0
            })
            .OrderByDescending(x => x.totalRecords)
            .ToListAsync(cancellationToken);

        // The pass rate divides by all of a college's records, including those with no total
        // score, so ungraded records lower it. For example, 37 passes out of 50 records gives
        // 0.74. The average is 0 when a college has no scored records.
        var collegeComparison = collegeStats
            .Select(x => new
            {
                x.collegeName,
                x.totalRecords,
                passRate = x.totalRecords > 0 ? Math.Round((double)x.passedRecords / x.totalRecords, 4) : 0,
                averageScore = Math.Round(x.averageScore, 1)
            })
            .ToList();

        // Course analysis: record count and average score
        var courseStats = await db.GradeRecords.AsNoTracking()
            .Where(r => r.GradeSheet.Status == GradeSheetStatus.Published)
            .Where(r => academicTermId == null || r.GradeSheet.TeachingTask.AcademicTermId == academicTermId)
            .Where(r => effectiveCollegeId == null || r.GradeSheet.TeachingTask.Course.CollegeId == effectiveCollegeId)
            .GroupBy(r => new
            {
                CourseId = r.GradeSheet.TeachingTask.CourseId,
                CourseName = r.GradeSheet.TeachingTask.Course.Name
            })
            .Select(g => new
            {
                courseName = g.Key.CourseName,
                recordCount = g.Count(),
                averageScore = g.Where(r => r.TotalScore != null).Average(r => (double?)r.TotalScore) ?? 0
            })
            .OrderByDescending(x => x.recordCount)
            .Take(20)
            .ToListAsync(cancellationToken);

        // Courses are scoped by the college that owns the course, not the student's college. Only
        // the 20 courses with the most records are kept. This Select is lazy and is enumerated
        // when the response is serialized.
        var courseAnalysis = courseStats.Select(x => new
        {
            x.courseName,
            x.recordCount,
            averageScore = Math.Round(x.averageScore, 1)
        });

        // Summary stats
        var totalCount = scores.Count;
        // Unlike the college comparison, these figures count only records that have a score. For
        // example, scores 55, 70 and 90 give an average of 71.7 and a pass rate of 0.6667; with no
        // scores, both are 0.
        var averageScore = totalCount > 0 ? Math.Round(scores.Average(), 1) : 0;
        var passRate = totalCount > 0 ? Math.Round((double)scores.Count(s => s >= 60) / totalCount, 4) : 0;

        // The anonymous object converts implicitly to ActionResult<object>, which returns it as
        // the response body.
        return new
        {
            scoreDistribution,
            gpaDistribution,
            collegeComparison,
            courseAnalysis,
            summary = new { averageScore, passRate, totalCount }
        };
    }
}
