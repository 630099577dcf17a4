using Jiaowu.Api.Domain.Academic;
using System.ComponentModel.DataAnnotations;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 创建 / 更新教师的入参结构。
/// </summary>
public sealed record TeacherRequest(
    /// <summary>教师工号。必填；最大 30 字符。</summary>
    [Required, MaxLength(30)] string TeacherNumber,
    /// <summary>姓名。必填；最大 50 字符。</summary>
    [Required, MaxLength(50)] string Name,
    /// <summary>性别（Domain 枚举）。</summary>
    Gender Gender,
    /// <summary>所属学院 Guid。</summary>
    Guid CollegeId,
    /// <summary>职称，最大 30 字符，可空。</summary>
    [MaxLength(30)] string? Title,
    /// <summary>在职状态（Domain 枚举）。</summary>
    TeacherStatus Status,
    /// <summary>入职日期，可空。</summary>
    DateOnly? HireDate,
    /// <summary>是否外聘。</summary>
    bool IsExternal,
    /// <summary>联系电话，最大 30 字符，可空。</summary>
    [MaxLength(30)] string? Phone,
    /// <summary>邮箱。最大 100 字符 + 必须是合法邮箱；可空。</summary>
    [EmailAddress, MaxLength(100)] string? Email,
    /// <summary>备注。最大 500 字符，可空。</summary>
    [MaxLength(500)] string? Notes);
