/*
 * Ties an exam room, held by id only, to one exam session through its navigation.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ExamRoomSeat
{
    public Guid Id { get; set; }
    public Guid ExamRoomId { get; set; }
    public Guid ExamSessionId { get; set; }
    public ExamSession ExamSession { get; set; } = null!;
}
