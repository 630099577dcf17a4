/*
 * Exposes curriculum plans over HTTP to authenticated callers, with endpoints to list, read,
 * clone, add modules and courses, and freeze. Each action merges route ids with body fields into a
 * service DTO and passes it to CurriculumService, which does the work and returns the updated
 * plan. The request records at the end carry the validation rules that run before any action.
 */
using System.ComponentModel.DataAnnotations;

using Jiaowu.Api.Application.Academic;
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Domain.Academic;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// 培养方案接口。
/// </summary>
[ApiController]
[Route("api/curriculum-plans")]
[Authorize]
public sealed class CurriculumController(CurriculumService curriculumService) : ControllerBase
{
    /// <summary>
    /// Returns the service's list unchanged with status 200; an empty list is still a 200.
    /// </summary>
    [HttpGet]
    public async Task<IReadOnlyList<CurriculumPlanDto>> List(CancellationToken cancellationToken)
        => await curriculumService.ListAsync(cancellationToken);

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<CurriculumPlanDto>> Get(Guid id, CancellationToken cancellationToken)
    {
        var result = await curriculumService.GetAsync(id, cancellationToken);
        // A null from the service becomes 404; otherwise the DTO converts implicitly to a 200
        // result.
        return result is null ? NotFound() : result;
    }

    [HttpPost("{id:guid}/clone")]
    public async Task<ActionResult<CurriculumPlanDto>> Clone(
        Guid id,
        [FromBody] CloneCurriculumPlanRequest request,
        CancellationToken cancellationToken)
    {
        // The source plan id comes from the route, not the body. When User.UserId() yields null,
        // Guid.Empty is passed in its place.
        var result = await curriculumService.CloneAsync(
            new CloneCurriculumPlanRequestDto(id, request.Name, request.Version, request.EffectiveGrade),
            User.UserId() ?? Guid.Empty,
            cancellationToken);
        // Replies 201 with a Location header built from the Get route and the new plan's id.
        return CreatedAtAction(nameof(Get), new { id = result.Id }, result);
    }

    [HttpPost("{id:guid}/modules")]
    public async Task<ActionResult<CurriculumPlanDto>> AddModule(
        Guid id,
        [FromBody] CurriculumModuleRequest request,
        CancellationToken cancellationToken)
    {
        // The target plan comes only from the route id; the body supplies the module fields.
        var result = await curriculumService.AddModuleAsync(
            new AddCurriculumModuleRequestDto(
                id,
                request.Code,
                request.Name,
                request.RequiredCredits,
                request.SortOrder),
            cancellationToken);
        return Ok(result);
    }

    [HttpPost("{id:guid}/modules/{moduleId:guid}/courses")]
    public async Task<ActionResult<CurriculumPlanDto>> AddCourse(
        Guid id,
        Guid moduleId,
        [FromBody] CurriculumCourseRequest request,
        CancellationToken cancellationToken)
    {
        // Both the plan and the module come from the route; the body names the course to place in
        // that module.
        var result = await curriculumService.AddCourseAsync(
            new AddCurriculumCourseRequestDto(
                id,
                moduleId,
                request.CourseId,
                request.RecommendedSemester,
                request.Type,
                request.Notes),
            cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Returns the service's DTO as 200 directly, with no null check or 404 branch in this action.
    /// </summary>
    [HttpPost("{id:guid}/freeze")]
    public async Task<ActionResult<CurriculumPlanDto>> Freeze(Guid id, CancellationToken cancellationToken)
        => await curriculumService.FreezeAsync(id, cancellationToken);
}

/// <summary>
/// With [ApiController], a failing attribute here produces an automatic 400 before Clone runs;
/// EffectiveGrade must be 2000 to 2200 inclusive.
/// </summary>
public sealed record CloneCurriculumPlanRequest(
    [Required][MaxLength(120)] string Name,
    [Required][MaxLength(30)] string Version,
    [Range(2000, 2200)] int EffectiveGrade);

public sealed record CurriculumModuleRequest(
    [Required][MaxLength(30)] string Code,
    [Required][MaxLength(100)] string Name,
    [Range(typeof(decimal), "0", "999")] decimal RequiredCredits,
    [Range(0, 9999)] int SortOrder);

/// <summary>
/// Only RecommendedSemester (1 to 20) and the length of Notes carry attributes here.
/// </summary>
public sealed record CurriculumCourseRequest(
    Guid CourseId,
    [Range(1, 20)] int RecommendedSemester,
    CurriculumCourseType Type,
    [MaxLength(500)] string Notes);
