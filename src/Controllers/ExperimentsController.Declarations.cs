/*
 * Exposes the experiment endpoints and forwards each one to one of four services. All four are
 * built from this request's database context and campus, so they share one context. The controller
 * methods make no checks of their own beyond role attributes, and refusals arrive from the
 * services as ProblemException. The review routes are limited to teachers and admins, while the
 * other routes here carry no role attribute.
 */
using Jiaowu.Api.Application;
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Contracts.Experiments;
using Jiaowu.Api.Infrastructure.Auth;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 实验管理：必开/选开实验目录、学生申报、教师批阅课表、结果回写。
/// </summary>
public sealed partial class ExperimentsController(AppDbContext db, ICurrentCampus campus) : ControllerBase
{
    /// <summary>申报原子流水线（行锁 · 双查重 · 形式分区间 · 流水号 · EXP/SAVE 快照）。</summary>
    private readonly ExperimentSubmissionService submissions = new(db, campus);
    /// <summary>实验目录（学生前台列表 / 管理端分页）。</summary>
    private readonly ExperimentCatalogQueryService catalog = new(db, campus);
    /// <summary>教师批阅（分页 · 通过/驳回 · 结果回写）。</summary>
    private readonly ExperimentApprovalService approvals = new(db, campus);
    /// <summary>申报记录查询（个人记录校验）。</summary>
    private readonly ExperimentPersonalQueryService personalQueries = new(db);

    /// <summary>可申报课程期号下拉（可按学期过滤，本期有本人带实验课的教学任务，带出班级/人数），供申报表单选择。</summary>
    [HttpGet("periods")]
    public async Task<ActionResult> ListPeriods([FromQuery] Guid? academicTermId, CancellationToken cancellationToken)
    {
        // The caller's user id decides which teaching tasks appear under each period.
        return Ok(await catalog.ListPeriodsAsync(academicTermId, User.UserId(), cancellationToken));
    }

    /// <summary>实验目录（学生申报前台）。</summary>
    [HttpGet("catalog")]
    public async Task<ActionResult<List<ExperimentCatalogDto>>> Catalog(CancellationToken cancellationToken)
    {
        // Takes no user id; the list is limited to the campus that the service resolves.
        return Ok(await catalog.QueryAsync(cancellationToken));
    }

    /// <summary>
    /// 实验目录 · 分页。
    /// 数据范围硬隔离；按学期/可申报课程期号/项目名称模糊匹配。
    /// </summary>
    [HttpGet("catalog-page")]
    public async Task<ActionResult> CatalogPage(
        [FromQuery] Guid? academicTermId, [FromQuery] Guid? periodId, [FromQuery] string? name,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 20, CancellationToken cancellationToken = default)
    {
        // The service normalizes page and size, so out-of-range values are clamped rather than
        // refused.
        return Ok(await catalog.QueryPageAsync(academicTermId, periodId, name, User.UserId(), page, pageSize, cancellationToken));
    }

    /// <summary>平台规则设置（外部规则配置）。</summary>
    [HttpGet("rule")]
    public async Task<ActionResult<ExperimentRuleDto>> Rule(CancellationToken cancellationToken)
    {
        return Ok(await submissions.GetRuleAsync(cancellationToken));
    }

    /// <summary>申报记录（当前用户）+ 可选按实验名称模糊搜索。</summary>
    [HttpGet("my-requests")]
    public async Task<ActionResult<List<ExperimentRequestListItemDto>>> MyRequests(
        [FromQuery] string? keyword, CancellationToken cancellationToken)
    {
        return Ok(await personalQueries.GetMyRequestsAsync(User.UserId(), keyword, cancellationToken));
    }

    /// <summary>申报记录 · 实验类型可选字典（标记实验类型下拉）。</summary>
    [HttpGet("experiment-types")]
    public async Task<ActionResult> ExperimentTypes(CancellationToken cancellationToken)
    {
        // Experiment types come from a static service call on the shared context, not from one of
        // the service fields.
        return Ok(await ExperimentTypeOptionsService.ListAsync(db, cancellationToken));
    }

    /// <summary>
    /// 个人实验记录校验：按日期区间分页查询本人申报记录。
    /// </summary>
    [HttpGet("personal-record")]
    public async Task<ActionResult> PersonalRecord(
        [FromQuery] DateOnly from, [FromQuery] DateOnly to,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 10, CancellationToken cancellationToken = default)
    {
        // Both dates are required query values, and the teacher flag is read from the caller's
        // claims.
        return Ok(await personalQueries.GetPersonalRecordAsync(User.UserId(), User.IsTeacher(), from, to, page, pageSize, cancellationToken));
    }

    /// <summary>教师待批阅分页（班级 × 必开/选开 过滤）。</summary>
    [Authorize(Roles = "Teacher," + AppRoles.Admin)]
    [HttpGet("pending")]
    public async Task<ActionResult<PageResult<ExperimentRequestListItemDto>>> Pending(
        [FromQuery] string? classNo, [FromQuery] int? experimentCategory,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 20, CancellationToken cancellationToken = default)
    {
        // The category query value is an int that the service casts to CurriculumCourseType.
        return Ok(await approvals.GetPendingAsync(User.UserId(), classNo, experimentCategory, page, pageSize, cancellationToken));
    }

    /// <summary>学生申报（原子：重复预约 → 同课查重 → 形式分区间 → 课程卡 → 流水号 → 快照 → 提交）。</summary>
    [HttpPost]
    public async Task<ActionResult<ExperimentRequestDetailDto>> Submit(
        [FromBody] SubmitExperimentDto dto, CancellationToken cancellationToken)
    {
        // A caller with no linked student record gets a 409 from the service before any
        // transaction starts.
        return Ok(await submissions.SubmitAsync(User.UserId(), dto, cancellationToken));
    }

    /// <summary>当前用户申报详情（不改版本）。</summary>
    [HttpGet("{id:guid}")]
    public async Task<ActionResult<ExperimentRequestDetailDto>> ResolveDetail(
        Guid id, CancellationToken cancellationToken = default)
    {
        // Only the caller's own declaration resolves; any other id gives a 404.
        return Ok(await catalog.ResolveRequestDetailAsync(id, User.UserId(), cancellationToken));
    }

    /// <summary>申报详情（教师审核用 · ByIdAndCourseNo 硬约束 · 含带入可选）。</summary>
    [Authorize(Roles = "Teacher," + AppRoles.Admin)]
    [HttpGet("students/{studentNumber}/{courseNo}")]
    public async Task<ActionResult<TeacherReviewDetailDto>> ResolveTeacherDetail(
        string studentNumber, string courseNo, [FromQuery] Guid? id, CancellationToken cancellationToken)
    {
        // Without an id, this shows the newest declaration of that student and course within the
        // caller's scope.
        return Ok(await approvals.GetTeacherReviewAsync(id, studentNumber, courseNo, cancellationToken));
    }

    /// <summary>教师审核（历史 ①② 成绩一次性算 → 编辑 → 保存评阅枚举 → 终态 ③）。</summary>
    [Authorize(Roles = "Teacher," + AppRoles.Admin)]
    [HttpPost("students/{studentNumber}/{courseNo}/review")]
    public async Task<ActionResult<TeacherReviewDetailDto>> Review(
        string studentNumber, string courseNo,
        [FromBody] ReviewExperimentDto dto, CancellationToken cancellationToken)
    {
        // The declaration id comes from the body, and the route's student number and course code
        // must also match that declaration.
        return Ok(await approvals.ReviewAsync(User.UserId(), studentNumber, courseNo, dto, cancellationToken));
    }
}
