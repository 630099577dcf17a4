/*
 * Builds per-college student counts for the statistics endpoint. Student records are narrowed by
 * whichever filters are supplied, then grouped by college in the database. A second query looks up
 * names only for the college ids found in those groups, and a third counts the filtered set for
 * the total. Each college's count and share of that total are returned, sorted by count
 * descending.
 */
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Domain.System;
using Jiaowu.Api.Infrastructure.Data;
using Jiaowu.Api.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 统计控制器
/// </summary>
public sealed partial class StatisticsController : ControllerBase
{
    #region 获取学生统计数据

    /// <summary>
    /// 获取学生统计数据
    /// </summary>
    [NonAction]
    public async Task<ActionResult<object>> GetStudentStatistics(
        Guid? collegeId,
        Guid? majorId,
        Guid? classId,
        int? grade,
        int? enrollmentYear,
        bool useCache = true,
        CancellationToken cancellationToken = default)
    {
        // Starts from student-type users and maps each to its first matching student row; the Any
        // check drops users with no student record before First runs.
        var query = db.Users
            .AsNoTracking()
            .Where(user => user.UserType == UserType.Student)
            .Where(user => db.Students.Any(student => student.UserId == user.Id))
            .Select(user => db.Students.First(student => student.UserId == user.Id));

        // A filter is applied only when its argument has a value, so null means no restriction;
        // supplied filters combine with AND.
        if (collegeId.HasValue) query = query.Where(student => student.CollegeId == collegeId.Value);

        if (majorId.HasValue) query = query.Where(student => student.MajorId == majorId.Value);

        if (classId.HasValue) query = query.Where(student => student.AdministrativeClassId == classId.Value);

        if (grade.HasValue) query = query.Where(student => student.Grade == grade.Value);

        if (enrollmentYear.HasValue) query = query.Where(student => student.EnrollmentYear == enrollmentYear.Value);

        var byCollege = await query
            .GroupBy(student => student.CollegeId)
            .Select(group => new { CollegeId = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken);
        // The group keys are sent as a Contains condition, so names are read only for colleges
        // that actually have students in the result.
        var collegesById = (await db.Colleges
                .AsNoTracking()
                .Where(college => byCollege.Select(item => item.CollegeId).Contains(college.Id))
                .Select(college => new { college.Id, college.Name })
                .ToListAsync(cancellationToken))
            .ToDictionary(college => college.Id, college => college.Name);
        var totalCount = await query.CountAsync(cancellationToken);

        // Ids with no name entry show "未知". Percentage example: 1 of 3 students gives 33.33 after
        // rounding to two decimals; when the total is 0 it is 0 rather than a division.
        return Ok(new
        {
            TotalStudents = totalCount,
            ByCollege = byCollege.Select(item => new
                {
                    CollegeId = item.CollegeId,
                    CollegeName = collegesById.TryGetValue(item.CollegeId, out var name) ? name : "未知",
                    Count = item.Count,
                    Percentage = totalCount > 0 ? Math.Round((double)item.Count / totalCount * 100, 2) : 0
                })
                .OrderByDescending(item => item.Count)
                .ToList()
        });
    }

    #endregion
}
