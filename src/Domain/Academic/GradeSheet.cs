namespace Jiaowu.Api.Domain.Academic;

public sealed class GradeSheet
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public GradeSheetStatus Status { get; set; }
}
