/*
 * Student-facing course selection endpoints on a partial controller. Every action first looks up
 * the current student and returns 204 No Content when there is none. Otherwise it hands the
 * student's id to a shared helper or service. The actions cover listing a term's offerings,
 * reading history, submitting, confirming and finishing selections, and applying scheme imports.
 * They also cover planned-course workbook import sessions, which are created, read, downloaded,
 * continued and cancelled. Every session call takes the student id as well as the session id.
 */
using Jiaowu.Api.Security;
using Jiaowu.Api.Services.Academic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Controllers;

public sealed partial class CourseSelectionsController : ControllerBase
{
    /// <summary>
    /// Lists offerings for one academic term along with a flag for whether a selection round is
    /// open in that term; the term id from the query string is optional.
    /// </summary>
    [HttpGet("courses")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult> GetCourseOfferings(
        Guid? academicTermId,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        // No student record for the caller yields an empty 204 rather than an error; the same
        // guard opens every action here.
        if (student is null)
        {
            return NoContent();
        }

        // The set of terms this student may select in is loaded first, because both the term
        // resolver and the membership check below depend on it.
        var authorizedAcademicTermIds = await ResolveSelectableAcademicTermIdsAsync(student, cancellationToken);
        var resolvedAcademicTermId = await ResolveRequestedOrActiveAcademicTermIdAsync(
            academicTermId,
            authorizedAcademicTermIds,
            cancellationToken);
        // The resolved term is kept only if it is in the student's selectable set; for example, if
        // the request names a term missing from that set, the value becomes null and that null is
        // passed to both the round check and the offering loader.
        var currentAcademicTermId = resolvedAcademicTermId is null || !authorizedAcademicTermIds.Contains(resolvedAcademicTermId.Value)
            ? null
            : resolvedAcademicTermId;
        // The two awaits inside the anonymous object run one after the other; the round check is
        // not given the cancellation token.
        return Ok(
            new
            {
                isCourseSelectionInProgress = await courseSelectionInProgressService.IsRoundInProgressAsync(currentAcademicTermId),
                offerings = await LoadAvailableCourseOfferingsForStudentAsync(student.Id, currentAcademicTermId, cancellationToken),
            });
    }

    [HttpGet("history")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<IReadOnlyList<StudentCourseSelectionHistoryItemDto>>> GetSelectionHistory(
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        // History is read by student id only, with no term filter applied here.
        return Ok(await LoadStudentCourseSelectionHistoryAsync(student.Id, cancellationToken));
    }

    [HttpPost]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<StudentCourseSelectionMutationResultDto>> Submit(
        [FromBody] StudentCourseSelectionMutationRequest request,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        // The request body is passed through unchanged, so any validation of it happens in the
        // helper.
        return Ok(await ApplyStudentSelectionMutationAsync(student.Id, request, cancellationToken));
    }

    [HttpPost("promoted-candidate-confirmations")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<PromotedCandidateConfirmationResultDto>> Confirm(
        [FromBody] PromotedCandidateConfirmationRequest request,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        // Confirmation of a promoted candidate is applied for the calling student's id, not an id
        // taken from the request.
        return Ok(await ApplyStudentPromotedCandidateConfirmationAsync(student.Id, request, cancellationToken));
    }

    [HttpPost("finish")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<StudentCourseSelectionMutationResultDto>> Finish(CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        return Ok(await FinishStudentCourseSelectionAsync(student.Id, cancellationToken));
    }

    [HttpPost("scheme-import-sessions")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<StudentPlannedCourseImportSessionDto>> CreateSchemeImportSession(
        [FromForm] CreateStudentPlannedCourseImportSessionRequest request,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        // The uploaded form file is checked and resolved before any session exists; on failure the
        // service's error message is returned as a 400.
        var plannedCourseWorkbookFile = await plannedCourseImportWorkbookService.ResolveUploadedWorkbookAsync(
            request.PlannedCourseWorkbookFile,
            cancellationToken);
        if (!plannedCourseWorkbookFile.IsSuccess)
        {
            return BadRequest(plannedCourseWorkbookFile.ErrorMessage);
        }

        // Value is asserted non-null because it is read only after IsSuccess was true.
        var session = await plannedCourseImportSessionService.CreateSessionAsync(
            plannedCourseWorkbookFile.Value!,
            student.Id,
            cancellationToken);
        return Ok(session);
    }

    [HttpGet("scheme-import-sessions/{sessionId:guid}")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<StudentPlannedCourseImportSessionDto>> GetSchemeImportSession(
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        // A null result becomes 404, so a missing session and one that does not match this student
        // id give the same response.
        var session = await plannedCourseImportSessionService.GetSessionAsync(sessionId, student.Id, cancellationToken);
        return session is null ? NotFound() : Ok(session);
    }

    [HttpGet("scheme-import-sessions/{sessionId:guid}/download")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<IActionResult> DownloadSchemeImportSession(
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        var workbook = await plannedCourseImportSessionService.TryLoadSessionFileAsync(
            sessionId,
            student.Id,
            cancellationToken);
        if (workbook is null)
        {
            return NotFound();
        }

        // A blank stored name falls back to the session id in "N" format, which is 32 hex digits
        // with no hyphens, plus ".xlsx".
        var fileName = string.IsNullOrWhiteSpace(workbook.FileName) ? $"{sessionId:N}.xlsx" : workbook.FileName;
        var encodedFileName = Uri.EscapeDataString(fileName);
        // The filename* form sends the percent-encoded UTF-8 name, so names outside ASCII survive
        // the header.
        Response.Headers.ContentDisposition = $"attachment; filename*=UTF-8''{encodedFileName}";
        return File(workbook.FileContent, workbook.ContentType, fileName);
    }

    [HttpPost("scheme-import-sessions/{sessionId:guid}/continue")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<StudentCourseSelectionMutationResultDto>> ContinueSchemeImportSession(
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        var result = await plannedCourseImportSessionService.ContinueSessionAsync(
            sessionId,
            student.Id,
            cancellationToken: cancellationToken);
        // Unlike the other actions, the HTTP status here comes from the service result through
        // ToActionResult instead of always being 200.
        return result.ToActionResult(ControllerContext);
    }

    [HttpPost("scheme-import-sessions/{sessionId:guid}/cancel")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<StudentPlannedCourseImportSessionDto>> CancelSchemeImportSession(
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        var session = await plannedCourseImportSessionService.CancelSessionAsync(
            sessionId,
            student.Id,
            cancellationToken);
        // Cancelling returns the updated session on success, or 404 when the service finds no
        // session for this id and student.
        return session is null ? NotFound() : Ok(session);
    }

    [HttpPost("scheme-imports")]
    [Authorize(Policy = AppAuthorization.StudentPolicy)]
    public async Task<ActionResult<CourseSchemeImportAppliedResultDto>> ImportScheme(
        [FromBody] CourseSchemeImportAppliedRequest request,
        CancellationToken cancellationToken)
    {
        var student = await CurrentStudentAsync(cancellationToken);
        if (student is null)
        {
            return NoContent();
        }

        // Applies a scheme import from the JSON body for the calling student. It is separate from
        // the workbook session flow above.
        return Ok(await ApplyStudentCourseSchemeImportAsync(student.Id, request, cancellationToken));
    }
}
