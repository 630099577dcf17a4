using Microsoft.AspNetCore.Mvc;

namespace Jiaowu.Api.Services.Academic;

// Declarations only: the five scheme-import-sessions actions of CourseSelectionsController.2.cs
// compile against these members, and issue 15 writes them (the workbook check, the session entity
// and its storage, continuing through StudentCourseSelectionService.ApplyAsync). Until then every
// member throws, and those five actions answer 500.

public sealed class CreateStudentPlannedCourseImportSessionRequest
{
    public IFormFile? PlannedCourseWorkbookFile { get; set; }
}

public sealed record StudentPlannedCourseImportSessionDto(Guid Id);

public sealed record PlannedCourseWorkbookFile(string FileName, string ContentType, byte[] FileContent);

public sealed record PlannedCourseImportResult<T>(bool IsSuccess, string? ErrorMessage, T? Value)
{
    public ActionResult ToActionResult(ControllerContext controllerContext) => throw new NotImplementedException();
}

public sealed class PlannedCourseImportWorkbookService
{
    public Task<PlannedCourseImportResult<PlannedCourseWorkbookFile>> ResolveUploadedWorkbookAsync(
        IFormFile? file, CancellationToken cancellationToken) => throw new NotImplementedException();
}

public sealed class PlannedCourseImportSessionService
{
    public Task<StudentPlannedCourseImportSessionDto> CreateSessionAsync(
        PlannedCourseWorkbookFile workbook, Guid studentId, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<StudentPlannedCourseImportSessionDto?> GetSessionAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<PlannedCourseWorkbookFile?> TryLoadSessionFileAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<PlannedCourseImportResult<StudentCourseSelectionMutationResultDto>> ContinueSessionAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<StudentPlannedCourseImportSessionDto?> CancelSessionAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken) => throw new NotImplementedException();
}
