/*
 * A change request against one grade record, tracked by its own status.
 */
namespace Jiaowu.Api.Domain.Academic;

public sealed class GradeModification
{
    public Guid Id { get; set; }
    public Guid GradeRecordId { get; set; }
    public GradeRecord GradeRecord { get; set; } = null!;
    public GradeModificationStatus Status { get; set; }
}
