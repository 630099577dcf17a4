namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A student's uploaded planned-course workbook: the file as it came and the rows read from it,
/// pending until the student continues (the rows are selected, each row keeping its outcome) or
/// cancels.
/// </summary>
public sealed class PlannedCourseImportSession
{
    public Guid Id { get; set; }
    public Guid StudentId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public byte[] FileContent { get; set; } = [];
    public PlannedCourseImportSessionStatus Status { get; set; }
    public List<PlannedCourseImportRow> Rows { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
