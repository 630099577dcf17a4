using Jiaowu.Api.Domain.Academic;
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 人员列表查询参数：分页（Page / PageSize）、关键字，
/// 以及学院 / 专业 / 班级 / 入学年份 / 教师状态 / 学生状态筛选。
/// </summary>
public sealed record PersonnelQuery(
    int Page = 1,
    int PageSize = 20,
    string? Keyword = null,
    Guid? CollegeId = null,
    Guid? MajorId = null,
    Guid? ClassId = null,
    int? EnrollmentYear = null,
    TeacherStatus? TeacherStatus = null,
    StudentStatus? StudentStatus = null);
