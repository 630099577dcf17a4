/*
 * Serves the pass-rate statistics endpoint, which reports counts and pass rates over grade records
 * on published grade sheets, optionally narrowed by term, college and course. The college scope is
 * resolved first, and a mismatch with the requested college ends the request. With useCache the
 * whole summary is built inside the callback given to GetCachedSummaryAsync under a key made from
 * the effective college, term and course. Otherwise the same summary is built directly. Either way
 * it returns the overall rate and total plus per-college, per-course, hardest-course,
 * per-term-average and per-course-nature breakdowns.
 */
using Jiaowu.Api.Domain.Academic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class StatisticsController
{
    /// <summary>
    /// A record passes only when TotalScore is non-null and at least 60. Records with no score
    /// still count toward every total, so they lower the rates.
    /// </summary>
    [HttpGet("pass-rates")]
    public async Task<ActionResult<object>> PassRates([FromQuery] Guid? academicTermId, [FromQuery] Guid? collegeId, [FromQuery] Guid? courseId, [FromQuery] bool useCache, CancellationToken cancellationToken)
    {
        // When no college is requested, the resolved value may still be non-null, and every filter
        // below then uses it to narrow the results.
        var effectiveCollegeId = ResolveCollegeId(collegeId);
        // A caller who names a college outside the resolved scope gets Forbid instead of data.
        if (collegeId is not null && effectiveCollegeId != collegeId)
            return Forbid();

        // The cache key leaves out useCache itself, so cached and uncached calls with the same
        // filters describe the same summary. The cached result is wrapped in Ok, and the direct
        // path returns the object itself.
        if (useCache)
            return await GetCachedSummaryAsync(StatisticsKey("pass-rates", effectiveCollegeId, KeyPart(academicTermId), KeyPart(courseId)), async token =>
            {
                // The query is only composed here; each grouping and count below runs it again as
                // a separate database round trip.
                var records = db.GradeRecords.AsNoTracking().Where(r => r.GradeSheet.Status == GradeSheetStatus.Published);
                if (academicTermId is not null) records = records.Where(r => r.GradeSheet.TeachingTask.AcademicTermId == academicTermId);
                if (effectiveCollegeId is not null) records = records.Where(r => r.Student.AdministrativeClass.Major.CollegeId == effectiveCollegeId);
                if (courseId is not null) records = records.Where(r => r.GradeSheet.TeachingTask.CourseId == courseId);
                // Grouping by both id and name keeps two colleges that share a name in separate
                // rows.
                var collegeRows = await records.GroupBy(r => new { CollegeId = r.Student.AdministrativeClass.Major.CollegeId, CollegeName = r.Student.AdministrativeClass.Major.College.Name })
                    .Select(g => new { collegeName = g.Key.CollegeName, total = g.Count(), passed = g.Count(r => r.TotalScore != null && r.TotalScore >= 60m) })
                    .ToListAsync(token);
                // Rates are rounded to four decimals and are 0 for an empty group, so nothing
                // divides by zero. For example, 45 passed of 60 gives 0.75.
                var colleges = collegeRows.Select(r => new { r.collegeName, r.total, rate = r.total == 0 ? 0 : Math.Round(r.passed / (double)r.total, 4) })
                    .OrderByDescending(r => r.rate).ToList();
                var courseRows = await records.GroupBy(r => new { CourseId = r.GradeSheet.TeachingTask.CourseId, CourseCode = r.GradeSheet.TeachingTask.Course!.Code, CourseName = r.GradeSheet.TeachingTask.Course.Name })
                    .Select(g => new { courseCode = g.Key.CourseCode, courseName = g.Key.CourseName, total = g.Count(), passed = g.Count(r => r.TotalScore != null && r.TotalScore >= 60m) })
                    .ToListAsync(token);
                var allCourses = courseRows.Select(r => new { r.courseCode, r.courseName, r.total, rate = r.total == 0 ? 0 : Math.Round(r.passed / (double)r.total, 4) })
                    .OrderByDescending(r => r.rate).ToList();
                // The hardest courses are those below 0.6, listed from lowest rate up and capped
                // at ten. A course at 0.5 appears here, but one at exactly 0.6 does not.
                var hardCourses = allCourses.Where(r => r.rate < 0.6).OrderBy(r => r.rate).Take(10).ToList();
                // The trend query leaves out the term filter on purpose, so it covers every term
                // even when academicTermId is given.
                var trendRecords = db.GradeRecords.AsNoTracking().Where(r => r.GradeSheet.Status == GradeSheetStatus.Published);
                if (effectiveCollegeId is not null) trendRecords = trendRecords.Where(r => r.Student.AdministrativeClass.Major.CollegeId == effectiveCollegeId);
                if (courseId is not null) trendRecords = trendRecords.Where(r => r.GradeSheet.TeachingTask.CourseId == courseId);
                var averageTrend = await trendRecords.Select(r => new { Score = r.TotalScore, TermName = r.GradeSheet.TeachingTask.AcademicTerm!.Name })
                    .ToListAsync(token);
                // Grouping and averaging run in memory. Terms are ordered by their name as a
                // string. A term whose scores are all null averages to null, which becomes 0.
                var trend = averageTrend.GroupBy(r => r.TermName)
                    .Select(g => new { termName = g.Key, averageScore = Math.Round((double)(g.Where(r => r.Score is not null).Average(r => r.Score) ?? 0), 4) })
                    .OrderBy(r => r.termName).ToList();
                // Each course-nature key becomes its string name in the response.
                var byNature = await records.GroupBy(r => r.GradeSheet.TeachingTask.Course!.Nature)
                    .Select(g => new { nature = g.Key.ToString(), total = g.Count(), passed = g.Count(r => r.TotalScore != null && r.TotalScore >= 60m) })
                    .ToListAsync(token);
                var courseNature = byNature.Select(r => new { r.nature, r.total, rate = r.total == 0 ? 0 : Math.Round(r.passed / (double)r.total, 4) }).ToList();
                // The overall totals are counted again over the same filtered records rather than
                // summed from the college rows.
                var termRows = await records.CountAsync(token);
                var passedRows = await records.CountAsync(r => r.TotalScore != null && r.TotalScore >= 60m, token);
                return Ok(new { rate = termRows == 0 ? 0 : Math.Round(passedRows / (double)termRows, 4), total = termRows, colleges, courses = allCourses, hardCourses, trend, courseNature });
            }, cancellationToken);

        // From here the uncached path repeats the cached computation step for step, using the
        // request's cancellation token directly.
        var requestedRecords = db.GradeRecords.AsNoTracking().Where(r => r.GradeSheet.Status == GradeSheetStatus.Published);
        if (academicTermId is not null) requestedRecords = requestedRecords.Where(r => r.GradeSheet.TeachingTask.AcademicTermId == academicTermId);
        if (effectiveCollegeId is not null) requestedRecords = requestedRecords.Where(r => r.Student.AdministrativeClass.Major.CollegeId == effectiveCollegeId);
        if (courseId is not null) requestedRecords = requestedRecords.Where(r => r.GradeSheet.TeachingTask.CourseId == courseId);
        var collegeRows = await requestedRecords.GroupBy(r => new { CollegeId = r.Student.AdministrativeClass.Major.CollegeId, CollegeName = r.Student.AdministrativeClass.Major.College.Name })
            .Select(g => new { collegeName = g.Key.CollegeName, total = g.Count(), passed = g.Count(r => r.TotalScore != null && r.TotalScore >= 60m) })
            .ToListAsync(cancellationToken);
        var colleges = collegeRows.Select(r => new { r.collegeName, r.total, rate = r.total == 0 ? 0 : Math.Round(r.passed / (double)r.total, 4) })
            .OrderByDescending(r => r.rate).ToList();
        var courseRows = await requestedRecords.GroupBy(r => new { CourseId = r.GradeSheet.TeachingTask.CourseId, CourseCode = r.GradeSheet.TeachingTask.Course!.Code, CourseName = r.GradeSheet.TeachingTask.Course.Name })
            .Select(g => new { courseCode = g.Key.CourseCode, courseName = g.Key.CourseName, total = g.Count(), passed = g.Count(r => r.TotalScore != null && r.TotalScore >= 60m) })
            .ToListAsync(cancellationToken);
        var allCourses = courseRows.Select(r => new { r.courseCode, r.courseName, r.total, rate = r.total == 0 ? 0 : Math.Round(r.passed / (double)r.total, 4) })
            .OrderByDescending(r => r.rate).ToList();
        var hardCourses = allCourses.Where(r => r.rate < 0.6).OrderBy(r => r.rate).Take(10).ToList();
        // As in the cached path, the trend ignores academicTermId and keeps only the college and
        // course filters.
        var trendRecords = db.GradeRecords.AsNoTracking().Where(r => r.GradeSheet.Status == GradeSheetStatus.Published);
        if (effectiveCollegeId is not null) trendRecords = trendRecords.Where(r => r.Student.AdministrativeClass.Major.CollegeId == effectiveCollegeId);
        if (courseId is not null) trendRecords = trendRecords.Where(r => r.GradeSheet.TeachingTask.CourseId == courseId);
        var averageTrend = await trendRecords.Select(r => new { Score = r.TotalScore, TermName = r.GradeSheet.TeachingTask.AcademicTerm!.Name })
            .ToListAsync(cancellationToken);
        var trend = averageTrend.GroupBy(r => r.TermName)
            .Select(g => new { termName = g.Key, averageScore = Math.Round((double)(g.Where(r => r.Score is not null).Average(r => r.Score) ?? 0), 4) })
            .OrderBy(r => r.termName).ToList();
        var byNature = await requestedRecords.GroupBy(r => r.GradeSheet.TeachingTask.Course!.Nature)
            .Select(g => new { nature = g.Key.ToString(), total = g.Count(), passed = g.Count(r => r.TotalScore != null && r.TotalScore >= 60m) })
            .ToListAsync(cancellationToken);
        var courseNature = byNature.Select(r => new { r.nature, r.total, rate = r.total == 0 ? 0 : Math.Round(r.passed / (double)r.total, 4) }).ToList();
        // An empty result gives a total of 0 and a rate of 0 rather than a division error.
        var totalRows = await requestedRecords.CountAsync(cancellationToken);
        var passedRows = await requestedRecords.CountAsync(r => r.TotalScore != null && r.TotalScore >= 60m, cancellationToken);
        return new { rate = totalRows == 0 ? 0 : Math.Round(passedRows / (double)totalRows, 4), total = totalRows, colleges, courses = allCourses, hardCourses, trend, courseNature };
    }
}
