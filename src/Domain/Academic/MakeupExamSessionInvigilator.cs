/*
 * Assigns one teacher to invigilate a makeup exam session, which is referenced by id.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class MakeupExamSessionInvigilator
{
    public Guid Id { get; set; }
    public Guid MakeupExamSessionId { get; set; }
    public Guid TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
}
