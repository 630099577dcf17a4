/*
 * Assigns one teacher to invigilate an exam session, which is referenced by id.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ExamSessionInvigilator
{
    public Guid Id { get; set; }
    public Guid ExamSessionId { get; set; }
    public Guid TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
}
