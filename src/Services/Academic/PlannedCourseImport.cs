using ClosedXML.Excel;
using Jiaowu.Api.Application.Common;
using Jiaowu.Api.Domain.Academic;
using Jiaowu.Api.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jiaowu.Api.Services.Academic;

public sealed class CreateStudentPlannedCourseImportSessionRequest
{
    public IFormFile? PlannedCourseWorkbookFile { get; set; }
}

public sealed record StudentPlannedCourseImportSessionDto(
    Guid Id,
    string FileName,
    PlannedCourseImportSessionStatus Status,
    IReadOnlyList<PlannedCourseImportRow> Rows,
    DateTimeOffset CreatedAt);

/// <summary>
/// A planned-course workbook as uploaded, with the rows read from it.
/// </summary>
public sealed record PlannedCourseWorkbookFile(string FileName, string ContentType, byte[] FileContent, List<PlannedCourseImportRow> Rows);

/// <summary>
/// The value on success; otherwise the message and the HTTP status that refuses the request.
/// </summary>
public sealed record PlannedCourseImportResult<T>(bool IsSuccess, string? ErrorMessage, T? Value, int StatusCode = StatusCodes.Status200OK)
{
    /// <summary>
    /// 200 with the value, or ProblemDetails with the status and the message as its detail.
    /// </summary>
    public ActionResult ToActionResult(ControllerContext controllerContext) => IsSuccess
        ? new OkObjectResult(Value)
        : new ObjectResult(controllerContext.HttpContext.RequestServices.GetRequiredService<ProblemDetailsFactory>()
            .CreateProblemDetails(controllerContext.HttpContext, StatusCode, detail: ErrorMessage)) { StatusCode = StatusCode };
}

/// <summary>
/// Checks an uploaded planned-course workbook: an .xlsx of at most MaxFileSize bytes whose first
/// sheet has the Columns as headers in A1:C1 and one planned course a row below them.
/// </summary>
public sealed class PlannedCourseImportWorkbookService
{
    public const long MaxFileSize = 2 * 1024 * 1024;

    /// <summary>
    /// Course code (required), term name and teaching task number (blank matches any).
    /// </summary>
    public static readonly string[] Columns = ["课程代码", "学期", "教学任务编号"];

    public async Task<PlannedCourseImportResult<PlannedCourseWorkbookFile>> ResolveUploadedWorkbookAsync(
        IFormFile? file, CancellationToken cancellationToken)
    {
        if (file is null || file.Length == 0)
            return Failure("请上传选课方案工作簿。");
        if (!string.Equals(Path.GetExtension(file.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
            return Failure("选课方案工作簿须为 .xlsx 文件。");
        if (file.Length > MaxFileSize)
            return Failure($"选课方案工作簿不能超过 {MaxFileSize / 1024 / 1024} MB。");

        using var content = new MemoryStream();
        await file.CopyToAsync(content, cancellationToken);
        List<PlannedCourseImportRow>? rows;
        try
        {
            rows = ReadRows(content);
        }
        catch (Exception)
        {
            return Failure("无法读取该工作簿。");
        }

        if (rows is null)
            return Failure($"工作簿第一行应依次为：{string.Join("、", Columns)}。");
        if (rows.Count == 0)
            return Failure("工作簿中没有计划课程。");
        var contentType = string.IsNullOrWhiteSpace(file.ContentType)
            ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            : file.ContentType;
        return new(true, null, new PlannedCourseWorkbookFile(file.FileName, contentType, content.ToArray(), rows));
    }

    /// <summary>
    /// The rows below the headers that hold a course code; null when the headers are not the Columns.
    /// </summary>
    private static List<PlannedCourseImportRow>? ReadRows(Stream content)
    {
        using var workbook = new XLWorkbook(content);
        var sheet = workbook.Worksheet(1);
        if (Columns.Where((name, index) => sheet.Cell(1, index + 1).GetFormattedString().Trim() != name).Any())
            return null;

        return sheet.RowsUsed()
            .Where(row => row.RowNumber() > 1)
            .Select(row => new PlannedCourseImportRow
            {
                CourseCode = row.Cell(1).GetFormattedString().Trim(),
                AcademicTermName = Text(row.Cell(2)),
                TaskNumber = Text(row.Cell(3))
            })
            .Where(row => row.CourseCode.Length > 0)
            .ToList();
    }

    private static string? Text(IXLCell cell) => cell.GetFormattedString().Trim() is { Length: > 0 } text ? text : null;

    private static PlannedCourseImportResult<PlannedCourseWorkbookFile> Failure(string message) =>
        new(false, message, null, StatusCodes.Status400BadRequest);
}

/// <summary>
/// A student's planned-course import sessions. Every lookup is by session and student, so another
/// student's session is as unknown as a missing one.
/// </summary>
public sealed class PlannedCourseImportSessionService(
    AppDbContext dbContext,
    StudentCourseSelectionService studentCourseSelectionService)
{
    public async Task<StudentPlannedCourseImportSessionDto> CreateSessionAsync(
        PlannedCourseWorkbookFile workbook, Guid studentId, CancellationToken cancellationToken)
    {
        var session = new PlannedCourseImportSession
        {
            StudentId = studentId,
            FileName = workbook.FileName,
            ContentType = workbook.ContentType,
            FileContent = workbook.FileContent,
            Rows = workbook.Rows,
            Status = PlannedCourseImportSessionStatus.Pending
        };
        dbContext.PlannedCourseImportSessions.Add(session);
        await dbContext.SaveChangesAsync(cancellationToken);
        return ToDto(session);
    }

    public async Task<StudentPlannedCourseImportSessionDto?> GetSessionAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken) =>
        await Sessions(sessionId, studentId).AsNoTracking().FirstOrDefaultAsync(cancellationToken) is { } session
            ? ToDto(session)
            : null;

    public async Task<PlannedCourseWorkbookFile?> TryLoadSessionFileAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken) =>
        await Sessions(sessionId, studentId).AsNoTracking().FirstOrDefaultAsync(cancellationToken) is { } session
            ? new PlannedCourseWorkbookFile(session.FileName, session.ContentType, session.FileContent, session.Rows)
            : null;

    /// <summary>
    /// Selects for each row the first offering of its course (earliest term, then task number) that
    /// the student may select now, in the row's term and task where given, through the same mutation
    /// as POST /api/course-selections. Each row keeps its outcome, and the result lists them in row
    /// order (OfferingId empty where no offering was found). 404 for no such session of the
    /// student, 409 once it is cancelled or applied.
    /// </summary>
    public async Task<PlannedCourseImportResult<StudentCourseSelectionMutationResultDto>> ContinueSessionAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken = default)
    {
        var session = await Sessions(sessionId, studentId).AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (session is null)
            return new(false, "选课方案导入记录不存在。", null, StatusCodes.Status404NotFound);
        if (session.Status != PlannedCourseImportSessionStatus.Pending)
        {
            var message = session.Status == PlannedCourseImportSessionStatus.Cancelled ? "该选课方案已取消。" : "该选课方案已导入。";
            return new(false, message, null, StatusCodes.Status409Conflict);
        }

        var offerings = await studentCourseSelectionService.SelectableOfferings(studentId)
            .OrderBy(x => x.CourseSelectionRound.AcademicTerm.StartDate)
            .ThenBy(x => x.TeachingTask.TaskNumber)
            .Select(x => new { x.Id, x.TeachingTask.Course.Code, x.TeachingTask.TaskNumber, Term = x.CourseSelectionRound.AcademicTerm.Name })
            .ToListAsync(cancellationToken);
        foreach (var row in session.Rows)
        {
            row.OfferingId = offerings.FirstOrDefault(x =>
                x.Code == row.CourseCode &&
                (row.AcademicTermName ?? x.Term) == x.Term &&
                (row.TaskNumber ?? x.TaskNumber) == x.TaskNumber)?.Id;
        }

        var mutation = await studentCourseSelectionService.ApplyAsync(
            studentId,
            new StudentCourseSelectionMutationRequest([.. session.Rows.Where(x => x.OfferingId is not null).Select(x => x.OfferingId!.Value)], null),
            cancellationToken);
        foreach (var row in session.Rows)
        {
            var outcome = mutation.Items.FirstOrDefault(x => x.OfferingId == row.OfferingId);
            (row.Status, row.Message) = outcome is null ? (null, "本学期没有可选的教学班。") : (outcome.Status, outcome.Message);
        }

        // The mutation clears the change tracker, so the session is written as a whole.
        dbContext.ChangeTracker.Clear();
        session.Status = PlannedCourseImportSessionStatus.Applied;
        dbContext.PlannedCourseImportSessions.Update(session);
        await dbContext.SaveChangesAsync(cancellationToken);
        return new(true, null, new StudentCourseSelectionMutationResultDto(
            [.. session.Rows.Select(x => new StudentCourseSelectionOutcomeDto(x.OfferingId ?? Guid.Empty, x.Status, x.Message))],
            null));
    }

    /// <summary>
    /// Cancels a session that is not yet applied (409 once it is); null for no such session.
    /// </summary>
    public async Task<StudentPlannedCourseImportSessionDto?> CancelSessionAsync(
        Guid sessionId, Guid studentId, CancellationToken cancellationToken)
    {
        var session = await Sessions(sessionId, studentId).FirstOrDefaultAsync(cancellationToken);
        if (session is null)
            return null;
        if (session.Status == PlannedCourseImportSessionStatus.Applied)
            throw new ProblemException(StatusCodes.Status409Conflict, "该选课方案已导入，不能取消。");

        session.Status = PlannedCourseImportSessionStatus.Cancelled;
        await dbContext.SaveChangesAsync(cancellationToken);
        return ToDto(session);
    }

    private IQueryable<PlannedCourseImportSession> Sessions(Guid sessionId, Guid studentId) =>
        dbContext.PlannedCourseImportSessions.Where(x => x.Id == sessionId && x.StudentId == studentId);

    private static StudentPlannedCourseImportSessionDto ToDto(PlannedCourseImportSession session) =>
        new(session.Id, session.FileName, session.Status, session.Rows, session.CreatedAt);
}
