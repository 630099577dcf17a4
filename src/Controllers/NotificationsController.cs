/*
 * Supplies the notifications controller's helpers: a table of role labels, a readable audience
 * description built from a recipient filter, HTML-to-text conversion, input trimming, and
 * Chinese-titled 409/400 problem responses.
 */
using System.Net;
using System.Text.RegularExpressions;
using Jiaowu.Api.Contracts.Communications;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

public sealed partial class NotificationsController : ControllerBase
{
    private static readonly RoleOption[] RoleOptions =
    [
        new("Student", "学生"),
        new("Teacher", "任课教师"),
        new("Counselor", "辅导员"),
        new("CollegeAdmin", "学院管理员"),
        new("AcademicAdmin", "校级教务管理员"),
        new("Leader", "校领导"),
        new("SuperAdmin", "超级管理员")
    ];

    private static string BuildFilteredAudienceName(MessageRecipientFilter? filter)
    {
        if (filter is null) return "当前权限范围内全部账号";
        var parts = new List<string>();
        if (filter.CollegeId.HasValue) parts.Add("指定学院");
        // A role missing from RoleOptions is shown by its raw value.
        if (filter.Role is not null) parts.Add(RoleOptions.FirstOrDefault(x => x.Value == filter.Role)?.Label ?? filter.Role);
        if (filter.AdministrativeClassId.HasValue) parts.Add("指定行政班");
        if (filter.TeachingTaskId.HasValue) parts.Add("指定教学班");
        if (filter.Keyword is not null) parts.Add("关键词“" + filter.Keyword + "”");
        // A filter with no fields set reads the same as a null filter; CollegeId plus Role
        // "Teacher" gives "指定学院 · 任课教师".
        return parts.Count == 0 ? "当前权限范围内全部账号" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Tags become spaces before entity decoding, so adjacent words stay apart and a decoded
    /// "&amp;lt;" is not stripped as a tag.
    /// </summary>
    private static string PlainText(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")).Trim();

    /// <summary>
    /// Null, empty and whitespace-only input all become null.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private ActionResult ConflictProblem(string detail) =>
        Conflict(new ProblemDetails { Title = "无法发送消息", Detail = detail, Status = StatusCodes.Status409Conflict });

    /// <summary>
    /// Hides ControllerBase.ValidationProblem, returning a plain 400 with one detail string.
    /// </summary>
    private new ActionResult ValidationProblem(string detail) =>
        BadRequest(new ProblemDetails { Title = "消息内容不完整", Detail = detail, Status = StatusCodes.Status400BadRequest });
}
