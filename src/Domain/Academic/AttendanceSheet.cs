namespace Jiaowu.Api.Domain.Academic;

public sealed class AttendanceSheet
{
    public Guid Id { get; set; }
}
