namespace Jiaowu.Api.Domain.Academic;

/// <summary>
/// A student has finished selecting in a round (CreatedAt is when); the round refuses the
/// student's later selections and withdrawals.
/// </summary>
public sealed class CourseSelectionCompletion
{
    public Guid Id { get; set; }
    public Guid CourseSelectionRoundId { get; set; }
    public Guid StudentId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
