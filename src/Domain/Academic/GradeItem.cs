namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// One scored item of a course grade sheet besides its regular and final scores, weighted in
/// percent of the total like them.
/// </summary>
public sealed class GradeItem
{
    public Guid Id { get; set; }
    public Guid GradeSheetId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Weight { get; set; }
    public int SortOrder { get; set; }
    public GradeItemSourceType SourceType { get; set; } = GradeItemSourceType.Manual;
    public DateTimeOffset? SourceSnapshotAt { get; set; }
}
