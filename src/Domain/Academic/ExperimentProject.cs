namespace Jiaowu.Api.Domain.Academic;

public sealed class ExperimentProject
{
    public Guid Id { get; set; }
    public Guid TeachingTaskId { get; set; }
    public TeachingTask TeachingTask { get; set; } = null!;
    public ExperimentProjectStatus Status { get; set; }
}
