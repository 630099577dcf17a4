/*
 * Serves a GET endpoint that counts students, narrowed by optional college, major, class, grade
 * and enrollment-year filters, and breaks the counts down several ways into one anonymous JSON
 * object. The college filter is first resolved and checked against the request; a mismatch ends
 * the call. When caching is asked for, the work goes through a cached-summary helper whose factory
 * calls this same action again with caching off. Otherwise every breakdown is built from one
 * shared filtered query, except the per-year series.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

public sealed partial class StatisticsController
{
    [HttpGet("students")]
    public async Task<ActionResult<object>> StudentStatistics(
        [FromQuery] Guid? collegeId,
        [FromQuery] Guid? majorId,
        [FromQuery] Guid? classId,
        [FromQuery] int? grade,
        [FromQuery] int? enrollmentYear,
        [FromQuery] bool useCache,
        CancellationToken cancellationToken)
    {
        // The resolved id, not the raw query value, scopes the queries and forms the cache key.
        var effectiveCollegeId = ResolveCollegeId(collegeId);
        // A college id was supplied but resolves to a different one, so the caller is refused
        // rather than shown another college.
        if (collegeId.HasValue && effectiveCollegeId != collegeId)
            return Forbid();

        if (useCache)
        {
            // The factory passes useCache false, so a computation runs the query path below
            // instead of re-entering this branch; it passes the raw collegeId, which is resolved
            // again inside.
            return await GetCachedSummaryAsync(
                StatisticsKey("students", effectiveCollegeId,
                    KeyPart(majorId), KeyPart(classId), KeyPart(grade), KeyPart(enrollmentYear)),
                ct => StudentStatistics(
                    collegeId, majorId, classId, grade, enrollmentYear, false, ct),
                cancellationToken);
        }

        // Each filter is skipped when its value is null. For example, with only majorId set,
        // students are limited to classes in that major within the resolved college scope.
        var scoped = db.Students.AsNoTracking()
            .Where(s => effectiveCollegeId == null ||
                        s.AdministrativeClass.Major.CollegeId == effectiveCollegeId)
            .Where(s => majorId == null || s.AdministrativeClass.MajorId == majorId)
            .Where(s => classId == null || s.AdministrativeClassId == classId)
            .Where(s => grade == null || s.AdministrativeClass.Grade == grade)
            .Where(s => enrollmentYear == null || s.EnrollmentYear == enrollmentYear);

        // The college name is part of the group key so each row carries it; groups are sorted
        // largest first.
        var byCollege = await scoped
            .GroupBy(s => new
            {
                collegeId = s.AdministrativeClass.Major.CollegeId,
                collegeName = s.AdministrativeClass.Major.College.Name,
            })
            .Select(g => new { g.Key.collegeId, g.Key.collegeName, count = g.Count() })
            .OrderByDescending(x => x.count)
            .ToListAsync(cancellationToken);

        var byMajor = await scoped
            .GroupBy(s => new
            {
                majorId = s.AdministrativeClass.MajorId,
                majorName = s.AdministrativeClass.Major.Name,
                collegeName = s.AdministrativeClass.Major.College.Name,
            })
            .Select(g => new
            {
                g.Key.majorId,
                g.Key.majorName,
                g.Key.collegeName,
                count = g.Count(),
            })
            .OrderByDescending(x => x.count)
            .ToListAsync(cancellationToken);

        var byClass = await scoped
            .GroupBy(s => new
            {
                classId = s.AdministrativeClassId,
                className = s.AdministrativeClass.Name,
                grade = s.AdministrativeClass.Grade,
                majorName = s.AdministrativeClass.Major.Name,
            })
            .Select(g => new
            {
                g.Key.classId,
                g.Key.className,
                g.Key.grade,
                g.Key.majorName,
                count = g.Count(),
            })
            .OrderByDescending(x => x.count)
            .ToListAsync(cancellationToken);

        // Grades are sorted ascending rather than by count.
        var byGrade = await scoped
            .GroupBy(s => s.AdministrativeClass.Grade)
            .Select(g => new { grade = g.Key, count = g.Count() })
            .OrderBy(x => x.grade)
            .ToListAsync(cancellationToken);

        // Status and gender groups come back in no set order, with their keys as strings.
        var byStatus = await scoped
            .GroupBy(s => s.Status)
            .Select(g => new { status = g.Key.ToString(), count = g.Count() })
            .ToListAsync(cancellationToken);

        var byGender = await scoped
            .GroupBy(s => s.Gender)
            .Select(g => new { gender = g.Key.ToString(), count = g.Count() })
            .ToListAsync(cancellationToken);

        // Unlike the breakdowns above, this series is filtered only by college, so it still lists
        // every enrollment year when the other filters are set.
        var byYear = await db.Students.AsNoTracking()
            .Where(s => effectiveCollegeId == null ||
                        s.AdministrativeClass.Major.CollegeId == effectiveCollegeId)
            .GroupBy(s => s.EnrollmentYear)
            .Select(g => new { year = g.Key, count = g.Count() })
            .OrderBy(x => x.year)
            .ToListAsync(cancellationToken);

        // Total applies all filters, so it matches the sum of byGrade counts, not byYear.
        var total = await scoped.CountAsync(cancellationToken);

        return new
        {
            byCollege,
            byMajor,
            byClass,
            byGrade,
            byStatus,
            byGender,
            byYear,
            summary = new { total },
        };
    }
}
