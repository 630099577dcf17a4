/*
 * Assigns one teacher to an exam room; the room is held as a bare id.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class ExamRoomInvigilator
{
    public Guid Id { get; set; }
    public Guid ExamRoomId { get; set; }
    public Guid TeacherId { get; set; }
    public Teacher Teacher { get; set; } = null!;
}
