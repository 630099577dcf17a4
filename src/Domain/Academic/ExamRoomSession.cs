/*
 * Links an exam room to an exam session; only the room side has a navigation.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ExamRoomSession
{
    public Guid Id { get; set; }
    public Guid ExamRoomId { get; set; }
    public ExamRoom ExamRoom { get; set; } = null!;
    public Guid ExamSessionId { get; set; }
}
