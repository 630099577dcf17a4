/*
 * Serves a student's academic plan over HTTP, scoped to one school, with a GET that builds the
 * plan and a PUT that saves a manual one. Each action first resolves the school from the route and
 * returns the base class's not-found response if that fails, before calling the service. The
 * resolved school's Id, not the raw route value, is what the planning service receives. Argument
 * errors from the service become a 400 carrying the exception message.
 */
using System.ComponentModel.DataAnnotations;
using Jiaowu.Api.Authorization;
using Jiaowu.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

[ApiController]
[Produces("application/json")]
[Route("api/schools/{schoolId}/students/{studentId}/academic-plan")]
public class AcademicPlanningController : ScopedControllerBase
{
    /// <summary>
    /// All plan building and saving is delegated to this service.
    /// </summary>
    private readonly IAcademicPlanningService _academicPlanning;

    public AcademicPlanningController(ISchoolScopeResolver schoolScope, IAcademicPlanningService academicPlanning)
        : base(schoolScope) =>
        _academicPlanning = academicPlanning;

    [HttpGet]
    [HasPermission(RbacPermissions.StudentsRead)]
    [ProducesResponseType(typeof(AcademicPlanningResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Get(
        Guid schoolId,
        Guid studentId,
        [FromQuery] decimal? totalCredits,
        [FromQuery] int? requirementSemesterOffset)
    {
        if (await this.ResolveSchoolAsync(schoolId) is not { } school)
        {
            return this.SchoolNotFound(schoolId);
        }

        try
        {
            AcademicPlanningResult result = await _academicPlanning.BuildAsync(school.Id, studentId, new AcademicPlanningOptions(
                TotalCredits: totalCredits,
                RequirementSemesterOffset: requirementSemesterOffset ?? 0));
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Saving a manual plan needs config-edit permission rather than the student-read permission
    /// used by GET.
    /// </summary>
    [HttpPut]
    [HasPermission(RbacPermissions.ConfigEdit)]
    [ProducesResponseType(typeof(AcademicPlanningResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> UpdateManual(
        Guid schoolId,
        Guid studentId,
        [FromBody] AcademicPlanningRequest request)
    {
        if (await this.ResolveSchoolAsync(schoolId) is not { } school)
        {
            return this.SchoolNotFound(schoolId);
        }

        try
        {
            // Copies each term's semester and course ids into service entries, keeping the
            // request's term order.
            AcademicPlanningRequestEntry[] entries = request.Terms
                .Select(t => new AcademicPlanningRequestEntry(t.Semester, t.CourseIds))
                .ToArray();
            AcademicPlanningResult result = await _academicPlanning.UpdateManualPlanAsync(
                school.Id,
                studentId,
                new AcademicPlanningUpdateRequest(entries));
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is mapped to 400; other exceptions propagate.
            return BadRequest(new { error = ex.Message });
        }
    }
}

public sealed record AcademicPlanningRequest(
    IReadOnlyCollection<AcademicPlanningTermRequest> Terms);

public sealed record AcademicPlanningTermRequest(
    [Range(1, 30)] int Semester,
    IReadOnlyCollection<Guid> CourseIds);
