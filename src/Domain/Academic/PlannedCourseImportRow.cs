namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// One planned course of an import session's workbook, stored in the session as JSON. A blank term
/// or task number matches any. OfferingId, Status and Message are the outcome of continuing.
/// </summary>
public sealed class PlannedCourseImportRow
{
    public string CourseCode { get; set; } = string.Empty;
    public string? AcademicTermName { get; set; }
    public string? TaskNumber { get; set; }
    public Guid? OfferingId { get; set; }
    public CourseEnrollmentStatus? Status { get; set; }
    public string? Message { get; set; }
}
